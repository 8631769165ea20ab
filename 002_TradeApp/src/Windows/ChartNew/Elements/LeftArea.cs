/*
 * Draws a fixed-width strip on the left edge of the chart, filled with a paint that UpdateSettings
 * builds from the chart's view model and the background pass then reuses.
 */
using System.Collections.Generic;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class LeftArea : VisualArea
{
    private readonly ChartWindowNew _chart;
    private SKPaint _background;


    public LeftArea(ChartWindowNew chart, VisualArea parent)
        : base(parent, "LeftArea")
    {
        IsAbsoluteWidth = true;
        // Equal minimum and maximum pin the width at 10.
        MinAbsoluteWidth = MaxAbsoluteWidth = 10;
        _chart = chart;
    }

    internal void UpdateSettings()
    {
        // Without a view model the previous paint is kept.
        if (_chart.ViewModel == null)
        {
            return;
        }

        _background = RenderInfo.GetFillPaint(_chart.ViewModel, SKColors.DarkOrchid, false);
    }

    protected override void InternalBuildBackground(ref List<IRenderCommand> res, IRenderOptions options)
    {
        DrawRectCommand.Add(res, GetFullBounds(), _background);
    }
}

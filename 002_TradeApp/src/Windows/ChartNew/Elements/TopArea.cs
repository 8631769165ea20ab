/*
 * A chart sub-area that fills its full bounds with a single fill paint, which UpdateSettings
 * builds from the chart's view model with dark orange as the color argument.
 */
using System.Collections.Generic;
using SkiaSharp;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class TopArea : VisualArea
{
    private readonly ChartWindowNew _chart;

    private SKPaint _backgroundPaint;

    internal TopArea(ChartWindowNew chart, VisualArea parent) : base(parent, nameof(TopArea))
    {
        _chart = chart;
    }

    internal void UpdateSettings()
    {
        // With no view model the previous paint is kept, so the background shows whatever paint
        // was last built.
        if (_chart.ViewModel is null)
        {
            return;
        }

        _backgroundPaint = RenderInfo.GetFillPaint(_chart.ViewModel, SKColors.DarkOrange);
    }

    protected override void InternalBuildBackground(ref List<IRenderCommand> res, IRenderOptions options)
    {
        DrawRectCommand.Add(
            res,
            GetFullBounds(),
            _backgroundPaint);
    }
}

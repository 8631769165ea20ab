/*
 * Fills this area's whole bounds with one background rectangle. The fill paint comes from the
 * chart's view model, with dark red passed as the colour argument.
 */
using System.Collections.Generic;
using Avalonia;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Windows.DOM.Elements;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class BottomArea : VisualArea
{
    private readonly ChartWindowNew chart;

    /// <summary>
    /// Stays null until UpdateSettings runs with a non-null view model. Without a view model the
    /// previous paint is kept.
    /// </summary>
    private SkiaSharp.SKPaint fill = null!;

    internal BottomArea(ChartWindowNew chart, VisualArea? parent = null) : base(parent, "BottomArea")
    {
        this.chart = chart;
    }

    internal void UpdateSettings()
    {
        if (chart.ViewModel is null)
        {
            return;
        }

        fill = RenderInfo.GetFillPaint(chart.ViewModel, SkiaSharp.SKColors.DarkRed);
    }

    protected override void InternalBuildBackground(
        ref List<IRenderCommand> res,
        IRenderOptions options)
    {
        DrawRectCommand.Add(
            res: res,
            rect: GetFullBounds(),
            paint: fill);
    }
}

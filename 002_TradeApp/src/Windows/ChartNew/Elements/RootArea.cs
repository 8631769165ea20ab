using Avalonia;
using SkiaSharp;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Windows.Chart.Drawings;

namespace TradeApp.Windows.ChartNew.Elements;

/// <summary>
/// The chart view's root area: the chart area (panes and time bar) over the whole view, and the
/// entry of the view's layer builders and of the view model's requests to the panes.
/// </summary>
internal sealed class RootArea : VisualArea
{
    /// <summary>Builds one of the chart's special layers into res.</summary>
    internal delegate void RenderLayer(ref List<IRenderCommand> res, ChartRenderOptions options);

    public RootArea(ChartWindowNew chart) : base(null, nameof(RootArea))
    {
        Chart = chart;
        ChartArea = new ChartArea(chart, this);
        SubAreas.Add(ChartArea);
    }

    internal ChartWindowNew Chart { get; }
    internal ChartArea ChartArea { get; }

    private PlotArea? MainPlot => ChartArea.Plots.Find(x => x.PlotSettings.IsMain);

    public override void UpdateBounds()
    {
        Rect = new SKRect(0, 0, (float)Math.Ceiling(Chart.Bounds.Width), (float)Math.Ceiling(Chart.Bounds.Height));
        ChartArea.SetRect(Rect);
        ChartArea.UpdateBounds();
        base.UpdateBounds();
    }

    internal void UpdatePlots() => ChartArea.UpdatePlots();
    internal void UpdateSettings() => ChartArea.UpdateSettings();
    internal void ResetScale() => ChartArea.ResetScale();
    internal void ReCalculateValueAAxis() => ChartArea.ReCalculateAxis();

    internal void ShowCross(SKCanvas canvas, Point lastPosition) => ChartArea.ShowCross(canvas, lastPosition);

    internal void ShowSyncCross(SKCanvas canvas, long time, decimal price, decimal volume)
        => ChartArea.ShowSyncCross(canvas, time, price, volume);

    internal void BuildButtonsLayer(ref List<IRenderCommand> res, ChartRenderOptions options) => ChartArea.BuildButtonsLayer(ref res, options);
    internal void BuildIndicatorsLayer(ref List<IRenderCommand> res, ChartRenderOptions options) => ChartArea.BuildIndicatorsLayer(ref res, options);
    internal void BuildLevelsLayer(ref List<IRenderCommand> res, ChartRenderOptions options) => ChartArea.BuildLevelsLayer(ref res, options);
    internal void BuildTradesLayer(ref List<IRenderCommand> res, ChartRenderOptions options) => ChartArea.BuildTradesLayer(ref res, options);
    internal void BuildDrawingsLayer(ref List<IRenderCommand> res, ChartRenderOptions options) => ChartArea.BuildDrawingsLayer(ref res, options);

    /// <summary>
    /// Lets every indicator recalculate its extra data; tells whether labels (a range changed) and
    /// indicators (a redraw is needed) must be rebuilt.
    /// </summary>
    internal (bool UpdateLabels, bool UpdateIndicators) CalculateAdditionalData(ChartRenderOptions options)
    {
        bool updateLabels = false, updateIndicators = false;
        foreach (var plot in ChartArea.Plots)
        {
            foreach (var indicator in plot.Indicators)
            {
                var (needCalculateRange, needRedraw) = indicator.CalculateAdditionalData(options);
                updateLabels |= needCalculateRange;
                updateIndicators |= needRedraw;
            }
        }

        return (updateLabels, updateIndicators);
    }

    internal void ChangePointWidth(int direction, int? anchorX = null) => MainPlot?.ChangePointWidth(direction, anchorX);

    internal void StartDraw(VDrawingObjectType type, bool toggle = false) => MainPlot?.StartDraw(type, toggle);
    internal void StartDrawLevel(bool toggle = false) => MainPlot?.StartDrawLevel(toggle);

    internal void RefreshDrawings()
    {
        foreach (var plot in ChartArea.Plots)
            plot.RefreshDrawings();
    }

    internal void RefreshPriceLevels()
    {
        foreach (var plot in ChartArea.Plots)
            plot.RefreshPriceLevels();
    }

    internal void UpdateDrawing(VDrawingObject drawing) => MainPlot?.UpdateDrawing(drawing);
    internal void UpdateLevel(PriceLevel level) => MainPlot?.UpdateLevel(level);
}

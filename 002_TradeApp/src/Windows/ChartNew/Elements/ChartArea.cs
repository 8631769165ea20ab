/*
 * Holds the chart's stack of plot panes, the time bar and the button panel, and lays them out
 * vertically. UpdatePlots rebuilds the PlotArea list from the view model's layout and normalises
 * the height percentages. OnUpdateBounds then splits the height left above the time bar among the
 * plots by those percentages and fits the time bar beneath them. Each Build*Layer method clears
 * the area, lets the plots emit render commands for one layer, and resets the chart's matching
 * NeedUpdate flag. ReCalculateAxis computes one shared value-axis width, CalcWidth, across all
 * plots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Models.Configuration.App;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Indicators;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM.Elements;
using TradeApp.Windows.DOM.Enums;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class ChartArea : VisualArea
{
    /// <summary>
    /// Built in UpdateSettings and used for the separator lines between plots in
    /// InternalBuildMiddle; it stays null until UpdateSettings runs with a view model.
    /// </summary>
    private SkiaSharp.SKPaint borderPaint = null!;
    /// <summary>
    /// Combined hash of symbol, timeframe and font size from the previous ReCalculateAxis call;
    /// together with lastSubAreas it decides whether CalcWidth may shrink.
    /// </summary>
    private int last;
    private List<PlotArea>? lastSubAreas;

    public ChartArea(ChartWindowNew chart, VisualArea? parent = null) : base(parent, "ChartArea")
    {
        Chart = chart;
        Plots = new List<PlotArea>(4);
        // The Button list must exist before the next line indexes the dictionary to add MainPanel.
        InteractiveElements.Add(OrderInteractions.Button, new List<IMouseInteractionObject>());
        MainPanel = new MainPanelElement(this);
        InteractiveElements[OrderInteractions.Button].Add(MainPanel);
        TimeBar = new TimeBarArea(chart, this);
        // The time bar is a sub-area from construction on; plots are added later by UpdatePlots,
        // which keeps every non-plot sub-area.
        SubAreas.Add(TimeBar);
    }

    internal MainPanelElement MainPanel { get; set; }

    internal List<PlotArea> Plots { get; private set; }

    /// <summary>
    /// True only when the chart reports the pointer inside it and the last cursor point lies within
    /// some plot's rectangle.
    /// </summary>
    internal bool IsPointerInPlot
    {
        get
        {
            if (!Chart.InArea)
            {
                return false;
            }

            var point = Chart.LastCursorPoint;

            foreach (var plot in Plots)
            {
                if (plot.Rect.Contains((float)point.X, (float)point.Y))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Value axis of the first plot flagged IsMain, or null when no plot is main.
    /// </summary>
    internal ValueAxisArea? MainValueAxis
    {
        get
        {
            for (var i = 0; i < Plots.Count; i++)
            {
                if (Plots[i].PlotSettings.IsMain)
                {
                    return Plots[i].ValueAxis;
                }
            }

            return null;
        }
    }

    internal ChartWindowNew Chart { get; init; }

    internal float CalcWidth { get; set; }

    internal TimeBarArea TimeBar { get; }

    public void ReCalculateAxis()
    {
        // Every plot recalculates its own axis first, so the maximum below reads fresh CalcWidth
        // values.
        var subAreas = Plots;
        foreach (var plot in subAreas)
        {
            plot.ReCalculateAxis();
        }

        var maxWidth = 0;
        for (var i = 0; i < subAreas.Count; i++)
        {
            var calcWidth = subAreas[i].ValueAxis.CalcWidth;

            if (calcWidth > maxWidth)
            {
                maxWidth = calcWidth;
            }
        }

        var vm = Chart.ViewModel;
#pragma warning disable CA1508
        var hash = HashCode.Combine(
            vm?.Symbol?.GetHashCode() ?? 0,
            vm?.TimeFrame,
            ConfigManager.General.AppFontSize);
#pragma warning restore CA1508

        // The shared width may only grow while the symbol, timeframe, font size and the same Plots
        // list instance stay unchanged. For example, CalcWidth 60 with a new maximum of 52 stays
        // 60, but after a timeframe change it becomes 52. UpdatePlots assigns a new list, so a
        // rebuild also lets the width shrink.
        if (maxWidth < CalcWidth && hash == last && subAreas == lastSubAreas)
        {
            maxWidth = (int)CalcWidth;
        }

        last = hash;
        lastSubAreas = subAreas;
        CalcWidth = maxWidth;

        // The time bar is recalculated after CalcWidth is settled.
        TimeBar.ReCalculateAxis();
    }

    public void ShowCross(SkiaSharp.SKCanvas skCanvas, Point lastPosition)
    {
        // Checks run in this order: a pointer on the time bar turns the synced cross off; a
        // selected order in any plot suppresses everything; a pointer on any value axis turns the
        // synced cross off. Only otherwise is the cross drawn in every plot and broadcast.
        if (TimeBar.Rect.Contains((float)lastPosition.X, (float)lastPosition.Y))
        {
            Chart.ViewModel?.SendDisableSyncCross();
            return;
        }

        if (Plots.Exists(x => x.OrderSelected()))
        {
            return;
        }

        if (Plots.Exists(x => x.ValueAxis.Rect.Contains((float)lastPosition.X, (float)lastPosition.Y)))
        {
            Chart.ViewModel?.SendDisableSyncCross();
            return;
        }

        foreach (var plot in Plots)
        {
            plot.ShowCross(skCanvas, lastPosition);
        }

        Chart.ViewModel?.SendSyncCross();
    }

    public void ShowSyncCross(SkiaSharp.SKCanvas canvas, long time, decimal price, decimal volume)
    {
        foreach (var plot in Plots)
        {
            // The scale type of each plot's first indicator picks which synced value that plot
            // receives; plots of any other scale type get decimal.MinValue.
            if (plot.Indicators[0].ScaleType == IndicatorScaleType.Price)
            {
                plot.ShowSyncCross(canvas, time, price);
            }
            else if (plot.Indicators[0].ScaleType == IndicatorScaleType.Volume)
            {
                plot.ShowSyncCross(canvas, time, volume);
            }
            else
            {
                plot.ShowSyncCross(canvas, time, decimal.MinValue);
            }
        }
    }

    internal void UpdateSettings()
    {
        var vm = Chart.ViewModel;

        if (vm is null)
        {
            return;
        }

        TimeBar.UpdateSettings();
        MainPanel.UpdateSettings();

        foreach (var plot in Plots)
        {
            plot.UpdateSettings();
        }

        borderPaint = RenderInfo.GetDrawSkPaint(
            model: vm,
            ThemeSettings.Instance.Global.BorderColor,
            1.0f / Chart.Scale,
            0f,
            true,
            dashStyle: null);
    }

    internal void BuildIndicatorsLayer(
        ref List<IRenderCommand> res,
        IRenderOptions options)
    {
        // Non-key frames first clear the area to transparent; key frames skip the clear.
        if (!options.IsKeyFrame)
        {
            ClearRectCommand.Add(
                res: res,
                bounds: new SkiaSharp.SKRect(Rect.Left, Rect.Top, Rect.Right, Rect.Bottom),
                clearColor: SkiaSharp.SKColors.Transparent);
        }

        foreach (var plot in Plots)
        {
            foreach (var indicator in plot.Indicators)
            {
                indicator.BuildSpecialLayer(ref res, options);
            }
        }

        Chart.NeedUpdateIndicators = false;
    }

    internal void BuildLevelsLayer(ref List<IRenderCommand> res, IRenderOptions options)
    {
        // Unlike the other layers, this flag is reset before the commands are built.
        Chart.NeedUpdateLevels = false;

        ClearRectCommand.Add(
            res: res,
            bounds: new SkiaSharp.SKRect(Rect.Left, Rect.Top, Rect.Right, Rect.Bottom),
            clearColor: SkiaSharp.SKColors.Transparent);

        foreach (var plot in Plots)
        {
            // Only plots holding a PriceIndicator draw levels. Each plot is wrapped in Save, Clip
            // and Restore so its levels stay inside its own rectangle and the clip does not carry
            // over to the next plot.
            if (plot.Indicators.Exists(x => x is PriceIndicator))
            {
                var state = SaveCommand.Add(res);
                ClipRectCommand.Add(res, plot.Rect);
                plot.BuildLevelsLayer(ref res, options);
                RestoreCommand.Add(res, state);
            }
        }
    }

    internal void BuildTradesLayer(ref List<IRenderCommand> res, IRenderOptions options)
    {
        if (Chart.ViewModel is null)
        {
            return;
        }

        ClearRectCommand.Add(
            res: res,
            bounds: new SkiaSharp.SKRect(Rect.Left, Rect.Top, Rect.Right, Rect.Bottom),
            clearColor: SkiaSharp.SKColors.Transparent);

        var need = false;
        foreach (var plot in Plots)
        {
            if (plot.Indicators.Exists(x => x is PriceIndicator))
            {
                // need becomes true if any plot reports that it built trades; otherwise
                // NeedUpdateTrades keeps its current value.
                need |= plot.BuildTradesLayer(ref res, options);
            }
        }

        if (need)
        {
            Chart.NeedUpdateTrades = false;
        }
    }

    internal void BuildDrawingsLayer(
        ref List<IRenderCommand> res,
        IRenderOptions options)
    {
        ClearRectCommand.Add(
            res: res,
            bounds: new SkiaSharp.SKRect(Rect.Left, Rect.Top, Rect.Right, Rect.Bottom),
            clearColor: SkiaSharp.SKColors.Transparent);

        foreach (var plot in Plots)
        {
            // Chart drawings are built only for plots flagged as main.
            if (plot.PlotSettings.IsMain)
            {
                plot.BuildChartDrawings(ref res, options);
            }
        }

        Chart.NeedUpdateDrawings = false;
    }

    internal void BuildButtonsLayer(
        ref List<IRenderCommand> res,
        IRenderOptions options)
    {
        ClearRectCommand.Add(
            res: res,
            bounds: new SkiaSharp.SKRect(Rect.Left, Rect.Top, Rect.Right, Rect.Bottom),
            clearColor: SkiaSharp.SKColors.Transparent);

        foreach (var plot in Plots)
        {
            plot.DrawLabels(ref res, options);
        }

        if (ConfigManager.Chart.ShowButtons)
        {
            MainPanel.BuildFrame(ref res);
        }

        // This layer draws both the plot labels and the button panel, so both flags are cleared.
        Chart.NeedUpdateLabels = false;
        Chart.NeedUpdateButtons = false;
    }

    internal void UpdateButtonsVisible()
    {
        MainPanel.Visible = ConfigManager.Chart.ShowButtons;

        // A scroll is added when the panel is taller than the area.
        if (MainPanel.Rect.Height > Rect.Height)
        {
            MainPanel.AddScroll();
        }
        else
        {
            MainPanel.RenoveScroll();
        }

        // Centres the panel vertically; with an area 400 high and a panel 300 high, the top
        // becomes 50. The top goes negative when the panel is taller than the area.
        MainPanel.SetTop((int)((Rect.Height - MainPanel.Rect.Height) / 2));

        Chart.NeedUpdateButtons = Chart.NeedUpdateLabels = true;
    }

    internal void ResetScale()
    {
        foreach (var plot in Plots)
        {
            plot.ValueAxis.IsManual = false;
        }
    }

    /// <summary>
    /// True when the plots match the layout plot for plot, by reference, and each plot's non-null
    /// indicator sources equal the layout's custom indicators in order. That order puts indicators
    /// that are not label-only first and label-only ones last; indicators with null Settings count
    /// as not label-only.
    /// </summary>
    internal bool IsBuiltFrom(ChartLayout layout)
    {
        var plots = Plots;
        if (plots.Count != layout.Plots.Count)
        {
            return false;
        }

        for (var plotIdx = 0; plotIdx < plots.Count; plotIdx++)
        {
            var plot = plots[plotIdx];
            var layoutPlot = layout.Plots[plotIdx];
            if (!ReferenceEquals(plot.PlotSettings, layoutPlot))
            {
                return false;
            }

            var alist1 = layoutPlot
                .CustomIndicators
                .Where(indicator => !(indicator.Settings?.OnlyLabel ?? false))
                .Concat(layoutPlot
                    .CustomIndicators
                    .Where(indicator => indicator.Settings?.OnlyLabel ?? false));

            var alist2 = plot
                .Indicators
                .Where(indicator => indicator.Source is not null)
                .Select(indicator => indicator.Source);

            if (!alist1.SequenceEqual(alist2))
            {
                return false;
            }
        }

        return true;
    }

    internal void UpdatePlots()
    {
        // Old indicators unsubscribe before their plots are discarded.
        foreach (var plot in Plots)
        {
            foreach (var ind in plot.Indicators)
            {
                ind.UnSubscribe();
            }
        }

        var lst = new List<PlotArea>(4);
        Chart.SelectedDrawing = null;
        var list = new List<VisualArea>(SubAreas.Count);

        // Non-plot sub-areas, such as the time bar, are carried into the new list; plots are
        // rebuilt from scratch.
        foreach (var a in SubAreas)
        {
            if (a is not PlotArea)
            {
                list.Add(a);
            }
        }

        var model = Chart.ViewModel;
        if (model is null)
        {
            // Without a view model, the area is left with no plots at all.
            SubAreas = list;
            Plots = lst;
            return;
        }

        // Drops non-main plots that have no custom indicators, writing the filtered list back into
        // the model's layout.
        model.Layout.Plots = model.Layout.Plots.Where(x => x.IsMain || x.CustomIndicators.Count > 0).ToList();

        var sumWeight = model.Layout.Plots.Sum(x => x.HeightPercent);

        // A zero or infinite total falls back to equal integer shares, so three plots get 33 each.
        // Setting sumWeight to 100 then makes the scale factor 1.
        if (sumWeight == 0 || double.IsInfinity(sumWeight))
        {
            var val = 100 / (model.Layout.Plots.Count == 0 ? 1 : model.Layout.Plots.Count);
            foreach (var plot in model.Layout.Plots)
            {
                plot.HeightPercent = val;
            }

            sumWeight = 100;
        }

        // The factor rescales the percentages to total 100; heights of 50 and 150 (total 200) give
        // a factor of 0.5, which yields 25 and 75. The new percentages are written back into the
        // layout settings.
        sumWeight = sumWeight == 100 ? 1 : 100 / sumWeight;

        foreach (var plot in model.Layout.Plots)
        {
            plot.HeightPercent *= sumWeight;
            ProcessPlot(plot, lst, list);
        }

        SubAreas = list;
        Plots = lst;

        // Once the plots exist, the chart refreshes its subscriptions and requests a size update,
        // which leads to OnUpdateBounds.
        Chart.UpdateAdditionalSubscribe();
        Chart.UpdateOISubscribes();
        Chart.NeedUpdateSize = true;
    }

    protected override void InternalBuildMiddle(
        ref List<IRenderCommand> res,
        IRenderOptions options)
    {
        base.InternalBuildMiddle(ref res, options);

        // Starts at 1, so the first plot's border objects are never drawn; only PlotBorder entries
        // in the Border interaction list become lines.
        for (var i = 1; i < Plots.Count; i++)
        {
            if (!Plots[i].InteractiveElements.TryGetValue(OrderInteractions.Border, out var interactive))
            {
                continue;
            }

            foreach (var border in interactive)
            {
                if (border is not PlotBorder pb)
                {
                    continue;
                }

                // The position is scaled, rounded with FastRound, and converted back to logical
                // units; at Scale 1.5, position 100.5 gives 150.75, then 151, then about 100.67.
                var top = FastRound(pb.Position * Chart.Scale) / Chart.Scale;

                DrawLineCommand.Add(
                    res: res,
                    point1: new SkiaSharp.SKPoint(Rect.Left, top),
                    point2: new SkiaSharp.SKPoint(Rect.Right, top),
                    paint: borderPaint,
                    useSmooth: true);
            }
        }
    }

    protected override void OnUpdateBounds()
    {
        var plots = Plots;

        if (plots.Count < 1)
        {
            return;
        }

        // Despite its name, this holds the area height minus the time bar's height, which is the
        // space shared among the plots.
        var timeBarHeight = Rect.Height - TimeBar.Rect.Height;

        var topPoint = Rect.Top;

        for (var plotIdx = 0; plotIdx < plots.Count; plotIdx++)
        {
            var sub = plots[plotIdx];
            var subDimensionY =
                sub.PlotSettings.HeightPercent * timeBarHeight / 100;
            var bottomPoint = topPoint + subDimensionY;

            // Clamps a plot that would extend past the area's bottom.
            if (bottomPoint > Rect.Bottom)
            {
                subDimensionY = Rect.Bottom - topPoint;
            }

            // Inner boundaries are rounded away from zero, so neighbouring plots share whole-unit
            // edges; for example, 33.3% of 300 starting at 0 gives a bottom of 100 instead of
            // 99.9. The last plot keeps its exact bottom.
            var targetBottom = plotIdx < plots.Count - 1
                ? MathF.Round(topPoint + subDimensionY, MidpointRounding.AwayFromZero)
                : topPoint + subDimensionY;

            sub.SetRect(new SkiaSharp.SKRect(Rect.Left, topPoint, Rect.Right, targetBottom));

            sub.UpdateBounds();

            topPoint = targetBottom;
        }

        foreach (var area in SubAreas)
        {
            if (area is PlotArea)
            {
                continue;
            }

            if (area == TimeBar)
            {
                // The time bar sits at the bottom with its own height, and its right edge stops at
                // the leftmost plot value axis. The early return above guarantees that Min has at
                // least one plot.
                area.SetRect(
                    new SkiaSharp.SKRect(
                        left: Rect.Left,
                        top: Rect.Bottom - TimeBar.GetHeight(),
                        right: plots.Min(x => x.ValueAxis.Rect.Left),
                        bottom: Rect.Bottom));
                area.UpdateBounds();
                TimeBar.ReCalculateAxis();
            }
            else
            {
                area.UpdateBounds();
            }
        }

        // Runs after the layout is done, so the panel's centring uses the new rectangle.
        UpdateButtonsVisible();
    }

    private void ProcessPlot(
        ChartPlot settings,
        List<PlotArea> lst,
        List<VisualArea> subAreas)
    {
        // Each new plot loads its settings, drawings and price levels before it joins both the
        // plot list and the sub-area list.
        var plot = new PlotArea(Chart, this, settings);
        plot.UpdateSettings();
        plot.RefreshDrawings();
        plot.RefreshPriceLevels();
        lst.Add(plot);
        subAreas.Add(plot);
    }
}

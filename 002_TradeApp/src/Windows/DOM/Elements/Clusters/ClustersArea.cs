/*
 * Draws the footprint (cluster) strip of a DOM window. Each time bucket is one column, with the
 * newest at the right edge. Each column shows per-price cells by volume, by bid/ask or by delta,
 * and has time, delta and total-volume rows stacked at its bottom. InternalBuildBackground takes a
 * cluster snapshot lease from the view model and emits render commands, repainting every visible
 * column or, when nothing else changed, only the newest one. Position picks the rightmost shown
 * bucket, where -1 means follow the latest; a left-button drag hooks pointer events on the owning
 * window to move both MiddlePrice and Position until release. Paints are cached from settings and
 * rebuilt by OnUpdateSettingsColors and OnUpdateSettingsFont, and a symbol change requests a full
 * clear on the next build.
 */
#region

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Skia;
using EnumsNET;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TradeApp.Controls;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.Windows.DOM.Elements.General;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Utils;
using static TradeApp.Core.ProgramCore;

#endregion

namespace TradeApp.Windows.DOM.Elements.Clusters;

/// <summary>
/// Область бакетов в DOM
/// </summary>
internal sealed class ClustersArea : VisualArea
{
    /// <summary>
    /// Ширина области сделок по умолчанию
    /// </summary>
    internal const int DefaultClustersArea = 30;

    /// <summary>
    /// Количество уровней для отображения градиента кластера
    /// </summary>
    internal const int ClustersGradientLevelCount = 8;

    /// <summary>
    /// Lower bound for the first bucket index on a full redraw, so the start index never goes
    /// negative.
    /// </summary>
    private const int ZeroRenderToRender = 0;
    /// <summary>
    /// Fraction passed to ApplyTransparency to make the pale inner ends of the bid and ask gradient
    /// halves.
    /// </summary>
    private const float TransparentRenderToRender = 0.7f;

    /// <summary>
    /// Cursor shown while a drag is in progress; it is set in OnDragPointerMoved.
    /// </summary>
    private static readonly Cursor MoveCursor = new(StandardCursorType.SizeAll);

    /// <summary>
    /// View model captured at construction; the symbol-changed subscription is added and removed on
    /// this same reference.
    /// </summary>
    private readonly DomViewModel? domViewModel;

    /// <summary>
    /// Ladder of visible level prices, cleared and refilled on each background build instead of
    /// allocating a new list.
    /// </summary>
    private readonly List<long> levelPricesBuffer = new();

    /// <summary>
    /// Последняя позиция
    /// </summary>
    private Point? dragStartPoint;

    /// <summary>
    /// MiddlePrice when the drag began; vertical drag offsets are added to this value, not to the
    /// current price.
    /// </summary>
    private long dragStartMiddlePrice;

    /// <summary>
    /// Absolute bucket index shown when the drag began, with -1 already resolved to the last index.
    /// </summary>
    private long dragStartIndex;

    /// <summary>
    /// Backing field for Width; changes are written through to the view model.
    /// </summary>
    private decimal areaWidth;
    private bool isExpandedArea;
    private float rowPadding;
    /// <summary>
    /// Last time frame and clusters mode seen by the background build; a difference forces a full
    /// redraw, and ResetUserSettings nulls both to force one.
    /// </summary>
    private TimeFrame? lastTimeFrame;
    private ClustersType? lastClustersType;
    /// <summary>
    /// Config for the current clusters mode, reloaded whenever the mode changes.
    /// </summary>
    private ClustersConfig? clustersConfig;
    private SKPaint? backgroundPaint;
    private SKPaint? timeBackgroundPaint;
    private SKPaint? borderPaint;
    private SKPaint? sumPaint;
    private SKPaint? textPaint;
    /// <summary>
    /// Eight fill paints from BuildGradientColors: index 0 is the full ask color fading to pale ask
    /// at 3, then pale bid at 4 rising to the full bid color at 7. Null until
    /// OnUpdateSettingsColors runs with a view model.
    /// </summary>
    private SKPaint?[]? gradientPaints;
    private SKPaint? volumePaint;
    private SKPaint? boldTextPaint;
    /// <summary>
    /// Element width and bucket index used by the previous drawn frame; a change in either forces a
    /// full redraw.
    /// </summary>
    private int lastElementWidth;
    private long lastIndexPosition;
    /// <summary>
    /// Set by Reset; the next background build paints the whole Rect with the background once and
    /// then clears the flag.
    /// </summary>
    private bool isResetRequested;
    /// <summary>
    /// Clone of the clusters config taken at the last detected change, compared field by field in
    /// IsConfigChanged.
    /// </summary>
    private ClustersConfig? lastConfig;
    /// <summary>
    /// Element width and drag threshold frozen at mouse down, so width changes mid-drag do not
    /// alter the step size.
    /// </summary>
    private int dragElementWidth;
    private double dragThreshold;
    /// <summary>
    /// ShowGrid value last seen by IsConfigChanged.
    /// </summary>
    private bool lastShowGrid;
    private DOMWindow domParent;
    /// <summary>
    /// Backing field for Position.
    /// </summary>
    private long position;

    /// <summary>
    /// Reads the saved position, width, expanded flag and mode config from the view model,
    /// registers itself on the DOM window, subscribes to symbol changes and builds its paints.
    /// </summary>
    public ClustersArea(DOMWindow dom, VisualArea? parent) : base(parent, "Clusters")
    {
        // DomParent must be set first because the Width and IsExpandedArea setters below read
        // DomParent.ViewModel.
        DomParent = dom;
        domViewModel = dom.ViewModel;
        // Without a view model the area starts at -1, following the latest bucket.
        Position = domViewModel?.ClustersAreaPosition ?? -1;
        IsAbsoluteWidth = false;
        if (domViewModel != null)
        {
            Width = domViewModel.ClustersAreaWidth;
            IsExpandedArea = domViewModel.IsClustersAreaExpanded;
            clustersConfig = domViewModel.UserSettings.GetConfigByMode();
        }

        MinAbsoluteWidth = 15;
        DomParent.ClustersArea = this;
        if (domViewModel != null)
        {
            domViewModel.OnSymbolChanged += ViewModelOnSymbolChanged;
        }

        // Both calls return early when there is no view model, leaving the paints null;
        // InternalBuildBackground then draws no clusters because textPaint is null.
        OnUpdateSettingsFont();
        OnUpdateSettingsColors();
    }

    /// <summary>
    /// Владелец
    /// </summary>
    public DOMWindow DomParent
    {
        get => domParent;
        set => domParent = value;
    }

    /// <summary>
    /// Индекс отображаемого бакета, -1 - последний
    /// </summary>
    public long Position
    {
        get => position;
        private set => position = value;
    }

    /// <summary>
    /// Ширина
    /// </summary>
    public override decimal Width
    {
        get => areaWidth;
        set
        {
            // Equal values are ignored, so the view model is written only on a real change.
            if (areaWidth == value)
            {
                return;
            }

            areaWidth = value;
            if (DomParent.ViewModel != null)
            {
                DomParent.ViewModel.ClustersAreaWidth = Width;
            }
        }
    }

    /// <summary>
    /// Если истина, то область раскрыта.
    /// </summary>
    public override bool IsExpandedArea
    {
        // Reports false whenever the view model is missing or in pre-trading mode, whatever the
        // stored flag says.
        get => isExpandedArea && DomParent.ViewModel is { IsPreTradingMode: false };
        set
        {
            // Compares the raw field, not the getter, so a flag stored during pre-trading mode
            // still counts as set.
            if (isExpandedArea == value)
            {
                return;
            }

            isExpandedArea = value;
            if (DomParent.ViewModel != null)
            {
                // Writes the getter's value back, so in pre-trading mode the view model receives
                // false even though the field becomes true.
                DomParent.ViewModel.IsClustersAreaExpanded = IsExpandedArea;
            }
        }
    }

    /// <summary>
    /// Adds direction to the element width with no bounds applied here; the next background build
    /// sees the width differ from lastElementWidth and redraws every column.
    /// </summary>
    public void ChangeElementWidth(int direction)
    {
        if (DomParent.ViewModel != null)
        {
            DomParent.ViewModel.ClusterElementWidth += direction;
        }
    }

    public override bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        var viewModel = DomParent.ViewModel;
        if (viewModel != null)
        {
            // In preview mode the area takes no mouse interaction.
            if (viewModel.IsPreviewMode)
            {
                return false;
            }
            // During a drag the event is claimed and the cursor is left to OnDragPointerMoved.
            if (dragStartPoint.HasValue)
            {
                return true;
            }
        }

        var area = Rect;
        var _ = area.Contains((float)pos.Position.X, (float)pos.Position.Y);
        // Outside a drag the cursor is reset to the default and the event is not claimed.
        InteractionCursor = Cursor.Default;
        DomParent.UpdateCursor();
        return false;
    }

    /// <summary>
    /// Unsubscribes through the view model reference captured in the constructor.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        if (domViewModel != null)
        {
            domViewModel.OnSymbolChanged -= ViewModelOnSymbolChanged;
        }
    }

    /// <summary>
    /// Bucket index for a footprint cell delta colorization gradient.
    /// </summary>
    /// <remarks>
    /// Returns a value in [0..7].
    /// If elementBuy is greater than elementSell, the result is in [4..7]:
    /// 4 when maxBuyByColumn is &lt;= 0 (no scale to measure against), otherwise
    /// 4 + floor((elementBuy / maxBuyByColumn) * 3), capped at 7.
    /// Otherwise the result is 4 when maxSellByColumn is &lt;= 0,
    /// otherwise 3 - floor((elementSell / maxSellByColumn) * 3), with the floor capped at 3.
    /// Which axis is normalized (buy vs sell) matches the predominant side of the cell.
    /// </remarks>
    internal static int GetDeltaGradientBucket(long elementBuy, long elementSell,
        long maxBuyByColumn, long maxSellByColumn)
    {
        // Worked example: buy 30, sell 10 and maxBuy 40 give 30 / 40 * 3 = 2.25, floored to 2, so
        // bucket 6. Equal buy and sell take the sell branch: 10 and 10 with maxSell 20 give 3 -
        // floor(1.5) = 2.
        if (elementBuy > elementSell)
        {
            return maxBuyByColumn <= 0
                ? 4
                : Math.Min(4 + (int)((float)elementBuy / maxBuyByColumn * 3f), 7);
        }

        return maxSellByColumn <= 0
            ? 4
            : 3 - Math.Min((int)((float)elementSell / maxSellByColumn * 3f), 3);
    }

    internal void OnUpdateSettingsFont()
    {
        var viewModel = DomParent.ViewModel;
        if (viewModel == null)
        {
            return;
        }

        // Row padding is how far text baselines sit above the bottom of their row in every cell
        // drawn here.
        rowPadding = ConfigManager.DOM.RowPadding;
        UpdateTextPaints(viewModel);
    }

    internal void OnUpdateSettingsColors()
    {
        var viewModel = DomParent.ViewModel;
        if (viewModel == null)
        {
            return;
        }

        // Background and time-row paints both use ClustersBackground; borderPaint is a stroke
        // paint in that same color.
        backgroundPaint = RenderInfo.GetFillPaint(viewModel,
            viewModel.RenderSettings.ClustersBackground);

        timeBackgroundPaint = RenderInfo.GetFillPaint(viewModel,
            viewModel.RenderSettings.ClustersBackground);

        borderPaint = RenderInfo.GetDrawSkPaint(viewModel,
            viewModel.RenderSettings.ClustersBackground);

        sumPaint = RenderInfo.GetFillPaint(viewModel,
            viewModel.RenderSettings.ClustersSumColor);

        // Gradient colors run from the ask color to the bid color; see gradientPaints for the
        // index layout.
        var colors = BuildGradientColors(ColorsUtility.ToSKColor(viewModel.RenderSettings.ClusterBidBackColor),
            ColorsUtility.ToSKColor(viewModel.RenderSettings.ClusterAskBackColor));

        gradientPaints = colors.Select(x =>
            RenderInfo.GetFillPaint(viewModel, x)).ToArray();

        // The plain volume bar uses the same color as the sum row.
        volumePaint = RenderInfo.GetFillPaint(viewModel,
            viewModel.RenderSettings.ClustersSumColor);
        // Text paints are rebuilt here too, so a color change also refreshes the font color.
        UpdateTextPaints(viewModel);
    }

    /// <summary>
    /// Nulling both forces the next background build to reload the mode config and redraw
    /// everything.
    /// </summary>
    internal void ResetUserSettings()
    {
        lastTimeFrame = null;
        lastClustersType = null;
    }

    /// <summary>
    /// Cluster height follows the font settings, so this only reruns the font update.
    /// </summary>
    internal void UpdateClusterHeight()
    {
        OnUpdateSettingsFont();
    }

    internal void ResetPosition()
    {
        // -1 makes the view follow the newest bucket; SetPosition also persists it to the view
        // model.
        SetPosition(-1);
    }

    protected override bool InternalEnter(KeyModifiers modifiers,
        PointerPoint pos)
    {
        // A pointer entering without the left button clears any leftover drag state, so a stale
        // drag start is not reused.
        if (!pos.Properties.IsLeftButtonPressed)
        {
            InInteraction = false;
            dragStartPoint = null;
        }

        // In the mouse-wheel volume mode the middle price is recomputed on entry.
        if (DomViewModel.AdjustVolumesByMouseWheelMode)
        {
            domViewModel?.UpdateMiddle();
        }

        return base.InternalEnter(modifiers, pos);
    }

    protected override bool InternalMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        // Any previous drag start is dropped before the click is evaluated.
        dragStartPoint = null;
        var viewModel = DomParent.ViewModel;
        if (viewModel == null)
        {
            return false;
        }

        // When any popup call returns true the click ends here unclaimed; because of the
        // short-circuit, the later popups are not asked once one returns true.
        if (viewModel.ChangeTimeFramePopupVisibility(false) ||
            viewModel.ChangeScalePopupVisibility(false) ||
            viewModel.ChangeLeveragesPopupVisibility(false))
        {
            return false;
        }

        // Base handlers get the first chance; after that the click must fall inside the full
        // bounds.
        if (base.InternalMouseDown(modifiers, pos))
        {
            return true;
        }

        var area = GetFullBounds();
        if (!area.Contains((float)pos.Position.X, (float)pos.Position.Y))
        {
            return false;
        }

        // A right click opens the clusters context menu at the pointer.
        if (pos.IsRightButtonClicked(modifiers))
        {
            var contextMenuWindow = CreateContextMenu();
            viewModel.ShowContextMenu(contextMenuWindow, pos.Position);
            return true;
        }

        if (pos.Properties.IsLeftButtonPressed)
        {
            // Price-level interactions take precedence over starting a drag.
            if (PriceLevelVisualProcessor.ProcessMouseDown(viewModel, pos))
            {
                return true;
            }

            // The lease is released when the method returns; a drag starts only when at least one
            // bucket exists.
            using var clusterLease = viewModel.ClustersElements.AcquireClusters(
                viewModel.TimeFrame, viewModel.DomScalePrice);
            var snapshot = clusterLease.Snapshot;
            if (snapshot.Count > 0)
            {
                InInteraction = true;
                // The window is told that its moving is handled by the global hook for the
                // duration of the drag.
                DomParent.IsMovingHandledByGlobalHook = true;
                dragElementWidth = viewModel.ClusterElementWidth;
                // The threshold is half an element width but at least 10 px: width 30 gives 15,
                // and width 12 gives 6, raised to 10.
                dragThreshold = viewModel.ClusterElementWidth * .5;
                dragThreshold = Math.Max(dragThreshold, 10);
                dragStartPoint = pos.Position;
                dragStartMiddlePrice = viewModel.MiddlePrice;
                // -1 is resolved to the last index so the drag arithmetic works in absolute
                // indices.
                dragStartIndex = Position == -1
                    ? snapshot.Count - 1
                    : Position;
                // Включаем обработчик блокирования движения мышки по экрану
                AttachDragHandlers();
            }
        }

        // Any left or other non-right click inside the bounds is claimed, whether or not a drag
        // started.
        return true;
    }

    protected override IMouseInteractionObject? InternalHover(Point cursorLocation)
    {
        // Hover always resolves to this area.
        return this;
    }

    protected override bool InternalDouble(KeyModifiers modifiers, PointerPoint pos)
    {
        // Toggling is refused without a parent or view model, in pre-trading mode, while double
        // clicks are blocked, or for buttons other than the left one.
        if (Parent == null || DomParent.ViewModel is null ||
            DomParent.ViewModel.IsPreTradingMode || DomViewModel.IsBlockedDoubleClick ||
            !pos.Properties.IsLeftButtonPressed)
        {
            return false;
        }

        // Sibling areas are collapsed so that among the parent's sub-areas only this one can be
        // expanded, then the parent recomputes the layout.
        foreach (var subArea in Parent.SubAreas)
        {
            if (subArea != this)
            {
                subArea.IsExpandedArea = false;
            }
        }

        IsExpandedArea = !IsExpandedArea;
        Parent.UpdateBounds();
        return true;
    }

    /// <summary>
    /// Works in stages. It checks readiness, picks a full or incremental redraw and computes the
    /// bucket range, then builds the price ladder. Then, for each column, it gathers maxima and
    /// totals, draws the price cells and draws the time, delta and sum rows.
    /// </summary>
    protected override void InternalBuildBackground(ref List<IRenderCommand> res, IRenderOptions? options)
    {
        // The clear runs before any early return, so the previous symbol's columns are wiped even
        // when nothing else is drawn this frame.
        if (isResetRequested)
        {
            DrawRectCommand.Add(res, Rect, backgroundPaint);
            isResetRequested = false;
        }

        // No text paint means OnUpdateSettingsColors has not yet run with a view model.
        if (textPaint == null)
        {
            return;
        }

        if (options is not DomRenderOptions domRenderOptions)
        {
            return;
        }

        // When unsubscribed, pre-trading shows an empty background and grid, and otherwise nothing
        // is drawn; a subscribed area falls through.
        switch (domRenderOptions.IsSubscribed)
        {
            case false when domRenderOptions.IsPreTrading:
                DrawEmpty(ref res, domRenderOptions);
                return;
            case false:
                return;
        }

        var viewModel = DomParent.ViewModel;
        // A missing view model, quotes area, uninitialized clusters or missing symbol all fall
        // back to the empty state.
        if (viewModel == null || DomParent.QuotesArea == null || !viewModel.ClustersElements.IsInit)
        {
            DrawEmpty(ref res, domRenderOptions);
            return;
        }

        if (domRenderOptions.Symbol == null)
        {
            DrawEmpty(ref res, domRenderOptions);
            return;
        }

        var scalePrice = domRenderOptions.ScalePrice;
        using var clusterLease = viewModel.ClustersElements.AcquireClusters(viewModel.TimeFrame, scalePrice);
        var snapshot = clusterLease.Snapshot;
        var list = snapshot.Items;
        // The count is bounded by the array length: a count of 12 with 10 items gives 10.
        var count = Math.Min(snapshot.Count, list.Length);
        if (count == 0)
        {
            DrawEmpty(ref res, domRenderOptions);
            return;
        }

        var symbol = domRenderOptions.Symbol;
        var isSettingsChanged = false;
        // A mode change reloads that mode's config and forces a full redraw.
        if (lastClustersType != viewModel.UserSettings.Mode)
        {
            lastClustersType = viewModel.UserSettings.Mode;
            clustersConfig = viewModel.UserSettings.GetConfigByMode();
            isSettingsChanged = true;
        }

        if (lastTimeFrame != viewModel.TimeFrame)
        {
            lastTimeFrame = viewModel.TimeFrame;
            isSettingsChanged = true;
        }

        // -1 maps to the newest bucket, then the index is clamped into [0, count - 1]: Position 50
        // with 20 buckets gives 19.
        var indexPosition = Position == -1
            ? count - 1
            : Position;
        if (indexPosition < 0)
        {
            indexPosition = 0;
        }

        if (indexPosition >= count)
        {
            indexPosition = count - 1;
        }

        // Any change in settings, key frame, middle price, element width or shown position
        // requires repainting every column.
        var isRedraw = isSettingsChanged || domRenderOptions.IsKeyFrame ||
                       domRenderOptions.IsMiddlePriceChanged ||
                       viewModel.ClusterElementWidth != lastElementWidth ||
                       indexPosition != lastIndexPosition;
        // Called every frame even when isRedraw is already true, since IsConfigChanged also
        // refreshes its stored snapshot.
        if (IsConfigChanged(clustersConfig))
        {
            isRedraw = true;
        }

        var area = GetFullBounds();
        // Full redraw: background over Rect, then the grid and the levels for the non-middle pass.
        if (isRedraw)
        {
            DrawRectCommand.Add(res, Rect, backgroundPaint);
            DomParent.ClusterDealsArea?.DrawGrid(ref res, domRenderOptions, area);
            DomParent.ClusterDealsArea?.DrawLevels(ref res, domRenderOptions, area, false, IsExpandedArea);
        }
        else if (Position == -1)
        {
            // Подрисовываем только новый бакет - остальная область игнорируется
            var newBucketArea = new SKRect(
                left: Rect.Right - viewModel.ClusterElementWidth,
                top: Rect.Top,
                right: Rect.Right,
                bottom: Rect.Bottom
            );
            // The strip is exactly one element wide at the right edge of Rect, where the newest
            // column lands when Position is -1.
            DrawRectCommand.Add(res, newBucketArea, backgroundPaint);
            DomParent.ClusterDealsArea?.DrawGrid(ref res, domRenderOptions, newBucketArea);
            DomParent.ClusterDealsArea?.DrawLevels(ref res, domRenderOptions, newBucketArea, false, IsExpandedArea);
        }
        else
        {
            // When scrolled back with nothing changed, the previous frame stays: no commands are
            // added and the base background is skipped.
            return;
        }

        // Stored only when something is drawn, so the next frame compares against the last drawn
        // state.
        lastElementWidth = viewModel.ClusterElementWidth;
        lastIndexPosition = indexPosition;
        int stopIndex;
        int startIndex;
        if (isRedraw)
        {
            // A full redraw covers the columns that fit in the area plus one: area width 300 and
            // element width 30 give 11, so index 50 draws buckets 39 through 50.
            stopIndex = (int)indexPosition;
            var startRedraw = stopIndex - ((int)(area.Width / viewModel.ClusterElementWidth) + 1);
            startIndex = Math.Max(ZeroRenderToRender, startRedraw);
        }
        else
        {
            // An incremental redraw draws only the newest bucket, which equals indexPosition when
            // Position is -1.
            stopIndex = count - 1;
            startIndex = count - 1;
        }

        var priceCount = DomParent.QuotesArea.PriceCount;
        // Exchange-level switch that chooses the graded palette over two plain colors; it is
        // separate from the mode config's IsDeltaColorizing used in the volume mode.
        var isDeltaColorizing = TradingCore.ExchangeStorage.GetDOMConfig(symbol.Exchange)
            .IsClustersGradientEnabled;

        // Room kept under the columns for the bottom trade-stats panel while a position is open.
        var positionReserve = domRenderOptions.DisplayBottomTradeStats
                              && viewModel.HasPosition
            ? DomViewModel.PositionHeight
            : 0;
        // Cells reaching this line are skipped, leaving three rows for sum, delta and time: bottom
        // 600, no reserve and row height 20 give 540.
        var bucketStopY = Rect.Bottom
                          - positionReserve
                          - 3 * viewModel.QuoteElementHeight;

        var levelPrices = levelPricesBuffer;
        levelPrices.Clear();
        // The ladder runs priceCount steps either side of the middle and skips negative prices:
        // middle 1000, scale 5 and priceCount 3 give 985 through 1015, seven prices.
        for (var priceIndex = -priceCount; priceIndex <= priceCount; priceIndex++)
        {
            var levelPrice = domRenderOptions.MiddlePrice + priceIndex * scalePrice;
            if (levelPrice < 0)
            {
                continue;
            }

            levelPrices.Add(levelPrice);
        }

        // Goes from newest to oldest, right to left, so the loop can stop at the first column
        // lying wholly left of the area.
        for (var i = stopIndex; i >= startIndex; i--)
        {
            var clusterElements = list[i];
            if (clusterElements == null)
            {
                continue;
            }

            // The shown index ends at area.Right: right edge 500 and width 30 put that column at
            // 470 and the one two buckets older at 410.
            var startPosX = (int)area.Right - (indexPosition - i + 1) * viewModel.ClusterElementWidth;
            if (startPosX + viewModel.ClusterElementWidth < area.Left)
            {
                break;
            }

            Rect rectArea = new(startPosX, Rect.Top, viewModel.ClusterElementWidth, Rect.Height);
            // Each column is clipped to its own rectangle, and every path that leaves the column
            // restores the saved state.
            var saveState = SaveCommand.Add(res);
            ClipRectCommand.Add(res, rectArea.ToSKRect());

            var levels = clusterElements.ScaledElements;
            if (levels.Count == 0)
            {
                RestoreCommand.Add(res, saveState);
                continue;
            }

            // The first pass over all levels of the column collects the maxima and totals used for
            // scaling and highlighting; in dollar mode volumes are multiplied by the level price.
            // maxDelta holds the largest absolute sell minus buy.
            long maxBuy = 0, maxSell = 0, maxSum = 0;
            long maxDelta = 0;
            long totalBuy = 0, totalSell = 0;
            foreach (var level in levels.Values)
            {
                var buy = level.BuyVolume;
                var sell = level.SellVolume;
                if (viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars)
                {
                    buy *= level.Price;
                    sell *= level.Price;
                }

                totalBuy += buy;
                totalSell += sell;
                if (buy > maxBuy)
                {
                    maxBuy = buy;
                }

                if (sell > maxSell)
                {
                    maxSell = sell;
                }

                var elementSum = buy + sell;
                if (elementSum > maxSum)
                {
                    maxSum = elementSum;
                }

                var delta = sell - buy;
                if (Math.Abs(delta) > maxDelta)
                {
                    maxDelta = Math.Abs(delta);
                }
            }

            // The second pass draws only the prices on the visible ladder that exist in this
            // column.
            for (var index3 = 0; index3 < levelPrices.Count; index3++)
            {
                if (!levels.TryGetValue(levelPrices[index3], out var priceLevel))
                {
                    continue;
                }

                var posY = viewModel.PriceToY(domRenderOptions.MiddlePrice, domRenderOptions.ScalePrice,
                    levelPrices[index3], domRenderOptions.MiddleY);
                var width = viewModel.RenderSettings.AreaBorderWidth;
                // The cell rectangle starts one border width in from the column's left edge and is
                // centered vertically on the price's y.
                var showRect = new Rect(
                    x: rectArea.Left + width,
                    y: posY - viewModel.QuoteElementHalfHeight,
                    width: rectArea.Width - width,
                    height: viewModel.QuoteElementHeight
                );
                if (showRect.Bottom >= bucketStopY)
                {
                    continue;
                }

                // In dollar mode the cell volumes are scaled by the level's ladder price.
                var bid = viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars
                    ? priceLevel.BuyVolume * levelPrices[index3]
                    : priceLevel.BuyVolume;
                var ask = viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars
                    ? priceLevel.SellVolume * levelPrices[index3]
                    : priceLevel.SellVolume;
                switch (viewModel.UserSettings.Mode)
                {
                    // A continue inside these cases moves on to the next price level, not just out
                    // of the switch.
                    case ClustersType.ByVolume:
                        {
                            var volumeInBucket = bid + ask;
                            if (volumeInBucket <= 0)
                            {
                                continue;
                            }

                            // Equality with the column maximum marks the largest level for bold
                            // text and a highlight frame.
                            var fill = volumeInBucket == maxSum;
                            // With the mode config's delta colorizing on, the bar takes a delta
                            // color; otherwise it takes the plain volume paint.
                            var deltaPaint =
                                clustersConfig.IsDeltaColorizing
                                    ? GetDeltaPaint(isDeltaColorizing, bid, ask, maxBuy, maxSell)
                                    : volumePaint;
                            DrawVolumeCell(ref res, volumeInBucket, showRect,
                                deltaPaint, clustersConfig, fill,
                                viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars, maxSum);
                            break;
                        }
                    case ClustersType.ByBidAsk:
                        {
                            if (bid <= 0 && ask <= 0)
                            {
                                continue;
                            }

                            // Buy and sell are each flagged when equal to their own column
                            // maximum.
                            DrawBidAskCell(ref res, bid, ask, showRect, bid == maxBuy, ask == maxSell,
                                viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars, maxBuy, maxSell);
                            break;
                        }
                    case ClustersType.ByDelta:
                        {
                            // The signed ask minus bid is drawn; its magnitude sets the bar width,
                            // and the largest magnitude gets the highlight.
                            var share = ask - bid;
                            var deltaVolume = Math.Abs(share);
                            if (deltaVolume <= 0)
                            {
                                continue;
                            }

                            var fill = deltaVolume == maxDelta;
                            var deltaPaint = GetDeltaPaint(isDeltaColorizing, bid, ask, maxBuy, maxSell);

                            DrawVolumeCell(ref res, share, showRect,
                                deltaPaint, clustersConfig, fill,
                                viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars, maxDelta);
                            break;
                        }
                }
            }

            // Время - дно кластера
            var bucketTimeRect = new SKRect(
                left: (int)rectArea.Left,
                top: (int)rectArea.Bottom - viewModel.QuoteElementHeight - positionReserve,
                right: (int)rectArea.Right,
                bottom: (int)rectArea.Bottom - positionReserve
            );
            // The bucket start time is converted to the display time zone and formatted with the
            // time frame's pattern in the current culture.
            var bucketTime = DateTimeUtility.ConvertToUTCTimeZone(
                    clusterElements.StartTime, domRenderOptions.TimeZone)
                .ToString(viewModel.TimeFrameStr, CultureInfo.CurrentCulture);
            DrawRectCommand.Add(res, bucketTimeRect, timeBackgroundPaint);
            if (!string.IsNullOrEmpty(bucketTime))
            {
                // Text is centered horizontally and sits rowPadding above the row bottom; the
                // delta and sum rows use the same placement.
                DrawTextCommand.Add(res, bucketTime,
                    x: bucketTimeRect.Left + (bucketTimeRect.Width -
                                              TextBlobCache.MeasureText(bucketTime, textPaint)) / 2,
                    y: bucketTimeRect.Bottom - rowPadding, textPaint);
            }

            // Дельта
            bucketTimeRect = new SKRect(
                left: (int)bucketTimeRect.Left,
                top: bucketTimeRect.Top - viewModel.QuoteElementHeight,
                right: bucketTimeRect.Left + viewModel.ClusterElementWidth,
                bottom: bucketTimeRect.Top
            );
            // Column delta is total sell minus total buy; accuracy uses money digits in dollar
            // mode and step-size digits otherwise.
            var difference = totalSell - totalBuy;
            var accuracy = viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars
                ? symbol.MoneySizeCount
                : symbol.StepSizeCount;
            var deltaText = TextUtility.ValueToText(
                difference,
                accuracy,
                viewModel.UserSettings.GeneralConfig.MinimizeVolume,
                viewModel.UserSettings.GeneralConfig.GetAccuracy(
                    viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars),
                false);
            var paints = gradientPaints;
            if (paints != null)
            {
                SKPaint clusterSumDeltaColor;
                if (isDeltaColorizing)
                {
                    // Totals are normalized against per-level maxima, so ratios often exceed one
                    // and the bucket lands at an end of the gradient: buy 300 over sell 100 with
                    // maxBuy 80 gives min(4 + 11, 7) = 7.
                    var colorIndex = GetDeltaGradientBucket(totalBuy, totalSell, maxBuy, maxSell);
                    // An index beyond the paint array falls back to an end paint chosen by the
                    // sign of the delta.
                    clusterSumDeltaColor = paints.Length <= colorIndex
                        ? difference < 0L
                            ? paints[^1]
                            : paints[0]
                        : paints[colorIndex];
                }
                else
                {
                    // Without graded colors, a negative delta (more buying) takes the bid-end
                    // paint and anything else takes the ask-end paint.
                    clusterSumDeltaColor =
                        difference < 0L
                            ? paints[^1]
                            : paints[0];
                }

                DrawRectCommand.Add(res, bucketTimeRect, clusterSumDeltaColor);
            }

            if (!string.IsNullOrEmpty(deltaText))
            {
                DrawTextCommand.Add(res, deltaText,
                    x: bucketTimeRect.Left + (bucketTimeRect.Width -
                                              TextBlobCache.MeasureText(deltaText, textPaint)) / 2,
                    y: bucketTimeRect.Bottom - rowPadding, textPaint);
            }

            // The border stroke is drawn last so it sits over the fill and the text.
            DrawRectCommand.Add(res, bucketTimeRect, borderPaint);

            // Суммарный объём
            bucketTimeRect = new SKRect(
                left: (int)bucketTimeRect.Left,
                top: bucketTimeRect.Top - viewModel.QuoteElementHeight,
                right: bucketTimeRect.Right,
                bottom: bucketTimeRect.Top
            );
            // The sum row shows total buy plus sell for the column, with the same formatting as
            // the delta row.
            var elementText = TextUtility.ValueToText(
                totalBuy + totalSell,
                accuracy,
                viewModel.UserSettings.GeneralConfig.MinimizeVolume,
                viewModel.UserSettings.GeneralConfig.GetAccuracy(
                    viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars),
                false);
            DrawRectCommand.Add(res, bucketTimeRect, sumPaint);
            if (!string.IsNullOrEmpty(elementText))
            {
                DrawTextCommand.Add(res, elementText,
                    x: bucketTimeRect.Left + (bucketTimeRect.Width -
                                              TextBlobCache.MeasureText(elementText, textPaint)) / 2,
                    y: bucketTimeRect.Bottom - rowPadding, textPaint);
            }

            DrawRectCommand.Add(res, bucketTimeRect, borderPaint);
            // Restores the state saved before clipping to this column.
            RestoreCommand.Add(res, saveState);
        }

        // Reached only after columns are drawn; the early returns above skip the base background.
        base.InternalBuildBackground(ref res, domRenderOptions);
    }

    /// <summary>
    /// The middle layer draws the level being created and the level lines for the middle pass; any
    /// exception is logged as a render error rather than propagated.
    /// </summary>
    protected override void InternalBuildMiddle(ref List<IRenderCommand> res, IRenderOptions? options)
    {
        try
        {
            var viewModel = DomParent.ViewModel;
            if (options is not DomRenderOptions domRenderOptions)
            {
                return;
            }

            if (viewModel == null || !domRenderOptions.IsSubscribed || DomParent.ClusterDealsArea == null)
            {
                return;
            }

            var area = GetFullBounds();
            ClusterDealsArea.DrawCreatingSubLevel(ref res, domRenderOptions, viewModel, area);
            DomParent.ClusterDealsArea.DrawLevels(ref res, domRenderOptions, area, true, IsExpandedArea);
            base.InternalBuildMiddle(ref res, domRenderOptions);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.RenderError, exception);
        }
    }

    /// <summary>
    /// With eight levels, halfRange is 4 and choppedRange is 0; an odd count would give the bid
    /// half the extra entry. The first loop uses t = 0, 1/3, 2/3, 1 from full ask to pale ask at
    /// index 3, and the second goes from pale bid at 4 to full bid at 7.
    /// </summary>
    private static SKColor[] BuildGradientColors(SKColor bidColor, SKColor askColor)
    {
        var countColors = ClustersGradientLevelCount;
        var colors = new SKColor[countColors];

        var halfRange = countColors / 2;
        var choppedRange = countColors - 2 * halfRange;
        var savedColor = ApplyTransparency(askColor, TransparentRenderToRender);
        var deltaColor = ApplyTransparency(bidColor, TransparentRenderToRender);

        for (var index = 0; index < halfRange; index++)
        {
            var t = (float)index / (halfRange - 1);
            colors[index] = ColorsUtility.LerpColor(askColor, savedColor, t);
        }

        for (var index2 = 0; index2 < halfRange + choppedRange; index2++)
        {
            var t = (float)index2 / (halfRange + choppedRange - 1);
            colors[halfRange + index2] = ColorsUtility.LerpColor(deltaColor, bidColor, t);
        }

        return colors;
    }

    /// <summary>
    /// The light theme blends each channel toward white by the given fraction: with 0.7, red 100
    /// becomes 100 + 155 × 0.7 = 208.5, truncated to 208. Other themes keep the color and scale
    /// alpha: 255 × 0.3 = 76.5, truncated to 76.
    /// </summary>
    private static SKColor ApplyTransparency(SKColor color, float transparent)
    {
        return ConfigManager.General.DOMTheme == DOMThemeType.Light
            ? new SKColor(
                (byte)(color.Red + ((255 - color.Red) * transparent)),
                (byte)(color.Green + ((255 - color.Green) * transparent)),
                (byte)(color.Blue + ((255 - color.Blue) * transparent)),
                color.Alpha
            )
            : new SKColor(
                color.Red,
                color.Green,
                color.Blue,
                (byte)(color.Alpha * (1f - transparent))
            );
    }

    /// <summary>
    /// Returns null until gradient paints exist. With grading on, the bucket index picks the paint;
    /// otherwise buy not above sell gives the ask end, and buy above sell gives the bid end.
    /// </summary>
    private SKPaint? GetDeltaPaint(bool isDelta, long elementBuy, long elementSell, long maxBuyByColumn, long maxSellByColumn)
    {
        var paints = gradientPaints;
        if (paints == null) return null;
        if (isDelta)
        {
            var colorIndex = GetDeltaGradientBucket(elementBuy, elementSell, maxBuyByColumn, maxSellByColumn);
            return paints[colorIndex];
        }

        return elementBuy - elementSell <= 0L
            ? paints[0]
            : paints[^1];
    }

    /// <summary>
    /// Empty state: background over Rect and the grid over the full bounds, with no columns.
    /// </summary>
    private void DrawEmpty(ref List<IRenderCommand> res, DomRenderOptions domRenderOptions)
    {
        DrawRectCommand.Add(res, Rect, backgroundPaint);
        DomParent.ClusterDealsArea?.DrawGrid(ref res, domRenderOptions, GetFullBounds());
    }

    /// <summary>
    /// Splits the cell at its center: the buy bar grows left from the center and the sell bar grows
    /// right. Each bar is scaled to the configured full scale or, when that is zero, to the larger
    /// of the two column maxima. It reads the bid/ask mode config directly rather than the
    /// clustersConfig field.
    /// </summary>
    private void DrawBidAskCell(ref List<IRenderCommand> res, long elementBuy, long elementSell, Rect rectArea,
        bool isLargeBuyVolume, bool isLargeSellVolume, bool isSetVolumeByRub, long maxBuyByColumn, long maxSellByColumn)
    {
        var viewModel = DomParent.ViewModel;
        var paints = gradientPaints;
        if (viewModel == null || paints == null) return;

        var symbol = viewModel.Symbol;
        var centerX = (int)rectArea.Center.X;
        // The half width leaves a one-pixel gap on each side of the center.
        var halfWidth = centerX - rectArea.Left - 1.0;
        var clustersConfig = viewModel.UserSettings.ClustersByBidAskConfig;
        var autoScale = Math.Max(maxBuyByColumn, maxSellByColumn);

        if (elementBuy > 0)
        {
            var buyScale = isSetVolumeByRub
                ? clustersConfig.FullScaleVolumeInUsdLong
                : clustersConfig.FullScaleVolumeLong;
            // 0 means auto: real max of the bucket.
            if (buyScale == 0)
            {
                buyScale = autoScale;
            }

            // A scale still zero means both maxima were zero; one is used to avoid dividing by
            // zero.
            if (buyScale == 0)
            {
                buyScale = 1;
            }

            var detectRatio = Math.Abs((double)elementBuy / buyScale);
            // The percentage of full scale is capped at 100, and bars are at least 3 px wide. Half
            // width 40, buy 50 and scale 200 give 25% and 10 px. Buy 1 against 1000 gives 0.04 px,
            // raised to 3.
            detectRatio = Math.Min(100.0, 100.0 * detectRatio);
            var startPosX =
                new Rect(
                    x: centerX - halfWidth,
                    y: rectArea.Top,
                    width: halfWidth,
                    height: rectArea.Height
                );

            // Marking applies only when a positive threshold is set and the value reaches it;
            // marked values get bold text and a highlight.
            var isMarked = clustersConfig.MarkValuesFromLong > 0 &&
                           elementBuy >= clustersConfig.MarkValuesFromLong;

            var rectWidth = Math.Max(3, (int)(startPosX.Width * detectRatio / 100));
            // The bar is right-aligned against the center so it grows leftward.
            var posX = (int)startPosX.Right - rectWidth;
            var clusterRect = new SKRect((int)posX, (int)startPosX.Top,
                (int)startPosX.Right, (int)startPosX.Top + (int)startPosX.Height - 1
            );
            DrawRectCommand.Add(res, clusterRect, paints[^1]);

            if (elementBuy >= clustersConfig.ShowValuesFromLong &&
                symbol != null)
            {
                var acc = isSetVolumeByRub
                    ? symbol.MoneySizeCount
                    : symbol.StepSizeCount;
                var clusterBuyText = TextUtility.ValueToText(elementBuy, acc,
                    viewModel.UserSettings.GeneralConfig.MinimizeVolume,
                    viewModel.UserSettings.GeneralConfig.GetAccuracy(isSetVolumeByRub));
                if (!string.IsNullOrEmpty(clusterBuyText))
                {
                    // The text clip stops two border widths short of the center, and the text is
                    // right-aligned within it.
                    var clipRect = new SKRect(
                        (float)startPosX.Left, (float)startPosX.Top,
                        (float)startPosX.Right - viewModel.RenderSettings.AreaBorderWidth * 2,
                        (float)startPosX.Bottom
                    );
                    var paintText = isMarked || isLargeBuyVolume ? boldTextPaint : textPaint;
                    var saveState = SaveCommand.Add(res);
                    ClipRectCommand.Add(res, clipRect);
                    DrawTextCommand.Add(res, clusterBuyText,
                        x: clipRect.Right - TextBlobCache.MeasureText(clusterBuyText, paintText),
                        y: clipRect.Bottom - rowPadding, paintText
                    );
                    RestoreCommand.Add(res, saveState);
                }
            }

            if (isMarked || isLargeBuyVolume)
            {
                DrawHighlightMinMax(ref res, startPosX, viewModel);
            }
        }

        // The sell side mirrors the buy side: it is anchored one pixel right of the center,
        // left-aligned and drawn with the ask-end paint.
        if (elementSell > 0)
        {
            var sellScale = isSetVolumeByRub
                ? clustersConfig.FullScaleVolumeInUsdLong
                : clustersConfig.FullScaleVolumeLong;
            if (sellScale == 0)
            {
                sellScale = autoScale;
            }

            if (sellScale == 0)
            {
                sellScale = 1;
            }

            var detectRatio = Math.Abs((double)elementSell / sellScale);
            detectRatio = Math.Min(100.0, 100.0 * detectRatio);
            var startPosX =
                new Rect(
                    x: centerX + 1,
                    y: rectArea.Top,
                    width: halfWidth,
                    height: rectArea.Height
                );

            var isMarked = clustersConfig.MarkValuesFromLong > 0 &&
                           elementSell >= clustersConfig.MarkValuesFromLong;
            var rectWidth = Math.Max(3, (int)(startPosX.Width * detectRatio / 100));
            var clusterRect = new SKRect((int)startPosX.Left, (int)startPosX.Top,
                (int)startPosX.Left + rectWidth, (int)startPosX.Top + (int)startPosX.Height - 1
            );
            DrawRectCommand.Add(res, clusterRect, paints[0]);

            if (elementSell >= clustersConfig.ShowValuesFromLong &&
                symbol != null)
            {
                var acc = isSetVolumeByRub
                    ? symbol.MoneySizeCount
                    : symbol.StepSizeCount;
                var clusterSellText = TextUtility.ValueToText(elementSell, acc,
                    viewModel.UserSettings.GeneralConfig.MinimizeVolume,
                    viewModel.UserSettings.GeneralConfig.GetAccuracy(isSetVolumeByRub));
                if (!string.IsNullOrEmpty(clusterSellText))
                {
                    var paintText = isMarked || isLargeSellVolume ? boldTextPaint : textPaint;
                    // Sell text starts two border widths to the right of the sell half's left
                    // edge.
                    var left = startPosX.Left + viewModel.RenderSettings.AreaBorderWidth * 2;
                    var clipRect =
                        new SKRect((float)left, (float)startPosX.Top, (float)startPosX.Right, (float)startPosX.Bottom);
                    var saveState = SaveCommand.Add(res);
                    ClipRectCommand.Add(res, clipRect);
                    DrawTextCommand.Add(res, clusterSellText,
                        x: clipRect.Left,
                        y: clipRect.Bottom - rowPadding,
                        paintText
                    );
                    RestoreCommand.Add(res, saveState);
                }
            }

            if (isMarked || isLargeSellVolume)
            {
                DrawHighlightMinMax(ref res, startPosX, viewModel);
            }
        }
    }

    /// <summary>
    /// Draws a bar from the cell's left edge proportional to the absolute value, with no minimum
    /// width, then the signed value as text and an optional highlight. The text has no clip of its
    /// own beyond the caller's column clip.
    /// </summary>
    private void DrawVolumeCell(ref List<IRenderCommand> res, long value, Rect rectArea,
        SKPaint? paint, ClustersConfig? settings, bool isLargeVolume,
        bool isSetVolumeByRub, long maxVolume)
    {
        var viewModel = DomParent.ViewModel;
        if (viewModel == null || settings == null)
        {
            return;
        }

        var symbol = viewModel.Symbol;

        var volumeScale = isSetVolumeByRub
            ? settings.FullScaleVolumeInUsdLong
            : settings.FullScaleVolumeLong;
        // 0 means auto: real max of the bucket.
        if (volumeScale == 0)
        {
            volumeScale = maxVolume;
        }

        if (volumeScale == 0)
        {
            volumeScale = 1;
        }

        // The absolute ratio lets negative deltas size bars like positive ones: value -30 against
        // scale 60 is 50%, so 40 px in an 80 px cell.
        var detectRatio = Math.Abs(value / (double)volumeScale);

        var isMarked = settings.MarkValuesFromLong > 0 &&
                       Math.Abs(value) >= settings.MarkValuesFromLong;
        detectRatio = Math.Min(100.0, 100.0 * detectRatio);
        var clusterRect = new SKRect((int)rectArea.Left, (int)rectArea.Top,
            (int)rectArea.Left + (int)(rectArea.Width * detectRatio / 100.0),
            (int)rectArea.Top + (int)rectArea.Height - 1
        );
        DrawRectCommand.Add(res, clusterRect, paint);

        // Show and mark thresholds also compare absolute values, while the text keeps the sign.
        if (Math.Abs(value) >= settings.ShowValuesFromLong &&
            symbol != null)
        {
            var accuracy = isSetVolumeByRub
                ? symbol.MoneySizeCount
                : symbol.StepSizeCount;
            var text = TextUtility.ValueToText(value, accuracy,
                viewModel.UserSettings.GeneralConfig.MinimizeVolume,
                viewModel.UserSettings.GeneralConfig.GetAccuracy(isSetVolumeByRub));
            if (!string.IsNullOrEmpty(text))
            {
                var paintText = isMarked || isLargeVolume ? boldTextPaint : textPaint;
                var left = rectArea.Left + viewModel.RenderSettings.AreaBorderWidth * 2;
                var clipRect = new SKRect((float)left, (float)rectArea.Top,
                    (float)rectArea.Right, (float)rectArea.Bottom);
                DrawTextCommand.Add(res, text,
                    x: clipRect.Left,
                    y: clipRect.Bottom - rowPadding,
                    paintText
                );
            }
        }

        if (isMarked || isLargeVolume)
        {
            DrawHighlightMinMax(ref res, rectArea, viewModel);
        }
    }

    private void DrawHighlightMinMax(ref List<IRenderCommand> res,
        Rect rectArea, DomViewModel viewModel)
    {
        // The frame is inset one pixel on each side and stroked in the highlight color at the area
        // border width.
        var exceed = new SKRect((int)rectArea.Left + 1,
            (int)rectArea.Top + 1,
            (int)rectArea.Right - 1,
            (int)rectArea.Top + (int)rectArea.Height - 1
        );
        SKPaint? paint = RenderInfo.GetDrawSkPaint(
            viewModel, viewModel.RenderSettings.ClusterHighlightColor,
            viewModel.RenderSettings.AreaBorderWidth);
        DrawRectCommand.Add(res, exceed, paint);
    }

    /// <summary>
    /// Контекстное меню
    /// </summary>
    private ContextMenuWindow CreateContextMenu()
    {
        var styleName = DomViewModel.DefaultSettings.InterfaceTheme
            .GetDescription();
        // The root header holds the time-frame items; one top-level item per clusters mode follows
        // it, and the current time frame and mode each get a check icon.
        var mainMenu = new ContextMenuRoot
        {
            RootText =
            {
                Text = ProgramCore.Localizer["ClusterAreaContextMenuHeader"]
            }
        };
        mainMenu.Classes.Add(styleName);
        var miTimeFrame = mainMenu;

        // Without a view model, Hour is shown as current; the mode falls back to ByDelta further
        // down.
        var timeFrame = DomParent.ViewModel?.TimeFrame ?? TimeFrame.Hour;
        var controls = new List<Control>
        {
            miTimeFrame
        };
        // Each enum value becomes an item tagged with its boxed value, which the click handlers
        // read back.
        var timeFrameValues = EnumsNET.Enums.GetValues(typeof(TimeFrame)).Cast<object>();
        var items = timeFrameValues.Select(value =>
        {
            ContextMenuItem contextMenuItem1 = new()
            {
                ItemText =
                        {
                            Text = ProgramCore.Localizer[((TimeFrame)value).GetDescription()]
                        }
            };
            contextMenuItem1.Classes.Add(styleName);
            contextMenuItem1.Tag = value;
            // Unboxing with as yields null for a mismatched type, which compares unequal and
            // leaves no icon.
            contextMenuItem1.IconPath.Data = ((value as TimeFrame?) == timeFrame ? PathsProvider.GetPath("check") : null) as Geometry;
            return contextMenuItem1;
        }).ToList();

        foreach (var item in items)
        {
            // Only the time-frame items get the time-frame handler.
            item.OnClick += TimeFrameItemOnClick;
        }

        miTimeFrame.Controls.AddRange(items);

        var clustersType = DomParent.ViewModel?.UserSettings.Mode ?? ClustersType.ByDelta;
        var clustersTypeValues = EnumsNET.Enums.GetValues(typeof(ClustersType)).Cast<object>();
        controls.AddRange(clustersTypeValues.Select(value =>
        {
            ContextMenuItem contextMenuItem2 = new()
            {
                ItemText =
                        {
                            Text = ProgramCore.Localizer[((ClustersType)value).GetDescription()]
                        }
            };
            contextMenuItem2.Classes.Add(styleName);
            contextMenuItem2.Tag = value;
            contextMenuItem2.IconPath.Data = ((value as ClustersType?) == clustersType ? PathsProvider.GetPath("check") : null) as Geometry;
            return contextMenuItem2;
        }));

        // The tag check attaches the mode handler only to entries tagged with a mode, which skips
        // the root at the head of the list.
        foreach (var control in controls)
        {
            if (control is ContextMenuItem menuItem && control.Tag is ClustersType)
            {
                menuItem.OnClick += ClustersTypeItemOnClick;
            }
        }

        // The menu stays open when deactivated and is positioned manually.
        return new ContextMenuWindow(controls, null, DomParent.ViewModel)
        {
            HideOnDeactivating = false,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
    }

    private void ClustersTypeItemOnClick(object? sender, RoutedEventArgs e)
    {
        var tag = (sender as ContextMenuItem)?.Tag as ClustersType?;
        // A missing tag falls back to ByVolume.
        DomParent.ViewModel?.ChangeViewMode(tag ?? ClustersType.ByVolume);
    }

    private void TimeFrameItemOnClick(object? sender, RoutedEventArgs e)
    {
        var tag = (sender as ContextMenuItem)?.Tag as TimeFrame?;
        // A missing tag falls back to Minute.
        DomParent.ViewModel?.ChangeTimeFrame(tag ?? TimeFrame.Minute);
    }

    /// <summary>
    /// The normal and semi-bold paints share the color and the app font size; the bold one is used
    /// for marked or largest values.
    /// </summary>
    private void UpdateTextPaints(DomViewModel viewModel)
    {
        textPaint = RenderInfo.GetTextSkPaint(viewModel,
            viewModel.RenderSettings.ClusterFontColor,
            (float)ConfigManager.General.AppFontSize.Value,
            viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
        boldTextPaint = RenderInfo.GetTextSkPaint(viewModel,
            viewModel.RenderSettings.ClusterFontColor,
            (float)ConfigManager.General.AppFontSize.Value,
            viewModel.SemiBoldTypeFace, viewModel.SemiBoldTypeFaceFamilyName);
    }

    /// <summary>
    /// Symbol changed
    /// </summary>
    private void ViewModelOnSymbolChanged(object? sender, Symbol symbol)
    {
        // Returns to the newest bucket and requests a full clear on the next background build.
        Reset();
    }

    /// <summary>
    /// Reset
    /// </summary>
    private void Reset()
    {
        ResetPosition();
        isResetRequested = true;
    }

    private bool IsConfigChanged(ClustersConfig? settings)
    {
        // A null config reports a change on every call, so every frame redraws fully.
        if (settings == null)
        {
            return true;
        }

        // The first call takes a baseline clone; each detected difference replaces it and returns
        // at once, so only the first differing field is noticed per call.
        lastConfig ??= settings.Clone();
        if (settings.IsDeltaColorizing != lastConfig.IsDeltaColorizing)
        {
            lastConfig = settings.Clone();
            return true;
        }

        if (settings.FullScaleVolumeLong != lastConfig.FullScaleVolumeLong)
        {
            lastConfig = settings.Clone();
            return true;
        }

        if (settings.ShowValuesFromLong != lastConfig.ShowValuesFromLong)
        {
            lastConfig = settings.Clone();
            return true;
        }

        if (settings.MarkValuesFromLong != lastConfig.MarkValuesFromLong)
        {
            lastConfig = settings.Clone();
            return true;
        }

        // The grid flag is checked only when the config fields match, so a grid change arriving
        // together with a config change is recorded on a later call. lastShowGrid starts false, so
        // with the grid enabled the first matching call reports a change.
        if (ConfigManager.DOM.ShowGrid != lastShowGrid)
        {
            lastShowGrid = ConfigManager.DOM.ShowGrid;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handlers go on the full-screen owner when there is one, otherwise on the active docking
    /// window's main window. The final true also delivers events already marked handled, so the
    /// drag keeps tracking over other controls.
    /// </summary>
    private void AttachDragHandlers()
    {
        var viewModel = DomParent.ViewModel;
        if (viewModel != null && viewModel.FullScreenWindowOwner != null)
        {
            viewModel.FullScreenWindowOwner.AddHandler(InputElement.PointerMovedEvent, OnDragPointerMoved,
                RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            viewModel.FullScreenWindowOwner.AddHandler(InputElement.PointerReleasedEvent, OnDragPointerReleased,
                RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            return;
        }

        var mainWindow = ProgramCore.DockingManager.ActiveWindow?.MainWindow;
        if (mainWindow != null)
        {
            mainWindow.AddHandler(InputElement.PointerMovedEvent, OnDragPointerMoved,
                RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            mainWindow.AddHandler(InputElement.PointerReleasedEvent, OnDragPointerReleased,
                RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        }
    }

    /// <summary>
    /// Detaches from the window chosen by the same rule as AttachDragHandlers.
    /// </summary>
    private void DetachDragHandlers()
    {
        var viewModel = DomParent.ViewModel;
        if (viewModel != null && viewModel.FullScreenWindowOwner != null)
        {
            viewModel.FullScreenWindowOwner.RemoveHandler(InputElement.PointerReleasedEvent, OnDragPointerReleased);
            viewModel.FullScreenWindowOwner.RemoveHandler(InputElement.PointerMovedEvent, OnDragPointerMoved);
            return;
        }

        var mainWindow = ProgramCore.DockingManager.ActiveWindow?.MainWindow;
        if (mainWindow != null)
        {
            mainWindow.RemoveHandler(InputElement.PointerReleasedEvent, OnDragPointerReleased);
            mainWindow.RemoveHandler(InputElement.PointerMovedEvent, OnDragPointerMoved);
        }
    }

    private void OnDragPointerMoved(object? sender, PointerEventArgs e)
    {
        var viewModel = DomParent.ViewModel;
        if (viewModel == null || !dragStartPoint.HasValue)
        {
            return;
        }

        // The pointer position is taken relative to the DOM window, matching how dragStartPoint
        // was recorded on mouse down.
        var pos = e.GetPosition(DomParent);
        InteractionCursor = MoveCursor;
        DomParent.UpdateCursor();
        // Перемещение цены по вертикали
        if (viewModel.Symbol != null)
        {
            // Vertical movement is converted to price units: 45 px down with row height 15 and
            // scale 5 gives floor(45 × 5 / 15) = 15, so the middle price becomes 15 above its
            // value at drag start.
            var deltaY = (long)Math.Floor((pos.Y - dragStartPoint.Value.Y) * viewModel.RenderScalePrice / viewModel.QuoteElementHeight);
            var newPrice = dragStartMiddlePrice + deltaY;
            if (viewModel.MiddlePrice != newPrice)
            {
                viewModel.MiddlePrice = newPrice;
                viewModel.OwnerWindow?.UpdateBackground();
            }
        }

        using var clusterLease = viewModel.ClustersElements.AcquireClusters(viewModel.TimeFrame,
            viewModel.DomScalePrice);
        var snapshot = clusterLease.Snapshot;
        // Horizontal scrolling needs at least two buckets.
        if (snapshot.Count <= 1)
        {
            return;
        }

        // Dragging left gives a positive delta and moves toward newer buckets; movement within the
        // threshold changes nothing horizontally.
        var deltaX = dragStartPoint.Value.X - pos.X;
        if (Math.Abs(deltaX) <= dragThreshold)
        {
            return;
        }

        // Counts the whole elements moved: delta 65 with width 30 gives 2, and delta -20 gives
        // floor(-0.67) = -1.
        var clusterCount = (int)Math.Floor(deltaX / dragElementWidth);
        var indexPosition = dragStartIndex + clusterCount;
        var oldValue = Position == -1
            ? snapshot.Count - 1
            : Position;
        // Clamped into [0, count - 1].
        if (indexPosition > snapshot.Count - 1)
        {
            indexPosition = snapshot.Count - 1;
        }
        else if (indexPosition < 0)
        {
            indexPosition = 0;
        }

        if (oldValue == indexPosition)
        {
            return;
        }

        // The newest index is stored as -1 so the view keeps following buckets that arrive later;
        // the owner window then redraws its background.
        Position = indexPosition == snapshot.Count - 1
            ? -1
            : indexPosition;
        viewModel.OwnerWindow?.UpdateBackground();
    }

    private void OnDragPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Ends the drag, clears the global-hook flag and the interaction state, then removes the
        // pointer handlers.
        dragStartPoint = null;
        DomParent.IsMovingHandledByGlobalHook = false;
        InInteraction = false;
        // Отключаем обработчик блокирования движения мышки по экрану
        DetachDragHandlers();
    }

    private void SetPosition(long value)
    {
        // The view model is written even when the value is unchanged.
        if (Position != value)
        {
            Position = value;
        }

        if (DomParent.ViewModel != null)
        {
            DomParent.ViewModel.ClustersAreaPosition = value;
        }
    }
}

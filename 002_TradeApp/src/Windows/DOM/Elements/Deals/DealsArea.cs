/*
 * Renders the deals column of a DOM window and handles its input. The column shows a feed of
 * recent trades with the newest at the right edge, order markers with cancel crosses, and SL/TP
 * markers with projected P&L rows. It also draws balance bars, the ping, the mark price delta, the
 * ADL and funding overlays, and the volume and control buttons. The background is rebuilt only
 * when deals, orders, settings or frame state change, and a feed-shift animation moves newly
 * arrived deals into place. DrawVisualOrders and DrawSlTpPnl record hit rectangles that hover,
 * drag and cancel handling read back under one lock; the SL/TP set is double-buffered and swapped
 * after each draw. OnUpdateBounds stacks the volume buttons upward from the bottom and the control
 * buttons downward from the top.
 */
#nullable disable
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Skia;
using EnumsNET;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using TradeApp.Controls;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Render;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Configuration.App.Enums.DOM;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Commands;
using TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;
using TradeApp.Windows.DOM.Elements.Deals.Buttons.Prop;
using TradeApp.Windows.DOM.Elements.General;
using TradeApp.Windows.DOM.Elements.Quotes;
using TradeApp.Windows.DOM.Enums;
using Braroro.Enums;
using Braroro.Utils;
using static TradeApp.Core.ProgramCore;
using static TradeApp.Windows.DOM.Elements.Quotes.VisualOrder;

namespace TradeApp.Windows.DOM.Elements.Deals;

internal sealed partial class DealsArea : VisualArea
{
    /// <summary>
    /// DomParent has to be set before Width and IsExpandedArea are assigned, because both setters
    /// write back into DomParent.ViewModel. The fallback values apply when the window has no view
    /// model yet.
    /// </summary>
    public DealsArea(DOMWindow dom, VisualArea parent) : base(parent, "Deals")
    {
        DomParent = dom;
        // Leverage_OnClick reaches other windows' deals areas through this property to run their
        // button layout again.
        dom.DealsArea = this;
        IsAbsoluteWidth = false;
        Width = dom.ViewModel?.DealsAreaWidth ?? 50; // Default width
        IsExpandedArea = dom.ViewModel?.IsDealsAreaExpaned ?? true; // Expanded by default
        MinAbsoluteWidth = 15;

        // The capacity is the fixed button count. If the view model is still null,
        // InitVolumeButtons adds nothing and the list stays empty until UpdateVolumeButtons
        // creates the buttons.
        VolumeButtons = new List<VolumeButton>(VolumeButtonsCount);
        InitVolumeButtons(true);
        // The control buttons must exist before InitInteractiveElementsForButtonType lists them.
        // They must also exist before OnUpdateSettingsFont runs, because its paint setup calls
        // LeverageButton.UpdateTextSKPaints.
        InitControlButtons();
        PropPriceStepButton = new PropPriceStepButton(this);
        PropBuyingPowerIndicator = new PropBuyingPowerIndicator(this);
        InitInteractiveElementsForButtonType();
        // The Area group lists the sub-areas that exist at construction, so mouse routing can
        // reach them.
        InteractiveElements.Add(OrderInteractions.Area, []);

        foreach (var area in SubAreas)
            InteractiveElements[OrderInteractions.Area].Add(area);

        // The Border group holds this area's resize border. Dispose walks this group and disposes
        // any entry that is IDisposable.
        InteractiveElements.Add(OrderInteractions.Border, [new AreaBorder(dom, this, true)]);

        // Fonts are set before colors. Both calls rebuild the text paints and the derived marker
        // widths, and both return without effect when the view model is missing.
        OnUpdateSettingsFont();
        OnUpdateSettingsColors();

        _crossPathData = "M1.5 4.68673L1.49953 4.78673C1.53748 4.78691 1.57508 4.7795 1.61014 4.76495C1.64508 4.75045 1.67679 4.72913 1.70341 4.70224C1.70349 4.70216 1.70357 4.70208 1.70365 4.702L4.70321 1.70244L4.70325 1.70248L4.70566 1.6999C4.75645 1.6454 4.78409 1.57332 4.78278 1.49883C4.78146 1.42435 4.75129 1.35329 4.69862 1.30061C4.64594 1.24794 4.57488 1.21777 4.50039 1.21645C4.42591 1.21514 4.35383 1.24278 4.29933 1.29357L4.29928 1.29352L4.29679 1.29602L1.29679 4.29602L1.29674 4.29606C1.2429 4.34997 1.21266 4.42304 1.21266 4.49923C1.21266 4.57542 1.2429 4.64849 1.29674 4.7024L1.3675 4.63173M1.5 4.68673L1.50047 4.78673C1.46252 4.78691 1.42491 4.7795 1.38986 4.76495C1.35481 4.75041 1.32302 4.729 1.29635 4.702L1.3675 4.63173M1.5 4.68673C1.52463 4.68685 1.54904 4.68204 1.5718 4.6726C1.59455 4.66315 1.61519 4.64926 1.6325 4.63173L1.3675 4.36673C1.33239 4.40189 1.31266 4.44954 1.31266 4.49923C1.31266 4.54892 1.33239 4.59657 1.3675 4.63173M1.5 4.68673C1.47536 4.68685 1.45095 4.68204 1.4282 4.6726C1.40545 4.66315 1.38481 4.64926 1.3675 4.63173 M1.29434 1.6999L1.29429 1.69994L1.29679 1.70244L4.29635 4.702C4.29643 4.70208 4.29652 4.70217 4.2966 4.70226C4.32322 4.72914 4.35492 4.75045 4.38986 4.76495C4.42492 4.7795 4.46252 4.78691 4.50047 4.78673L4.5 4.68673L4.49953 4.78673C4.53748 4.78691 4.57508 4.7795 4.61014 4.76495C4.64509 4.75044 4.67681 4.72912 4.70343 4.70222C4.75716 4.64833 4.78733 4.57533 4.78733 4.49923C4.78733 4.42304 4.75709 4.34997 4.70325 4.29606L4.70321 4.29602L1.70321 1.29602L1.70325 1.29597L1.70067 1.29357C1.64617 1.24278 1.57409 1.21514 1.49961 1.21645C1.42512 1.21777 1.35406 1.24794 1.30138 1.30061C1.24871 1.35329 1.21854 1.42435 1.21722 1.49883C1.21591 1.57332 1.24355 1.6454 1.29434 1.6999Z";
        // The path is parsed once and shared by DrawSlTpMarker and DrawCancelationLevel. Both draw
        // it with its local point (3, 3) moved onto the center of the cross rectangle.
        _crossPath = SKPath.ParseSvgPathData(_crossPathData);

        // A scratch path for the button-exclusion clip in DrawSlTpPnl. It is rewound every frame
        // instead of being allocated again.
        SlTpPnlPath = new SKPath();
    }

    /// <summary>
    /// UpdateVolumeButtons and GetVolumeButtonsRect both rely on the list holding exactly this many
    /// buttons once they are created.
    /// </summary>
    public const int VolumeButtonsCount = 5;
    /// <summary>
    /// _marginBetweenDeals pushes the layout walk past the left edge, so deals that are partly off
    /// screen still get a position. _sideMarginX pads the background of the non-prop volume button
    /// block.
    /// </summary>
    private readonly int _marginBetweenDeals = 100;
    private readonly int _sideMarginX = 10;

    /// <summary>
    /// Hit rectangles of the current frame for markers drawn by DrawVisualOrders, keyed by visual
    /// order. One dictionary holds the cross squares and the other the marker rectangles. Both are
    /// replaced as a whole under _slTpPnlLock.
    /// </summary>
    private readonly Dictionary<VisualOrder, SKRect> _cancelationOrders = new();
    private readonly Dictionary<VisualOrder, SKRect> _markerOrders = new();
    /// <summary>
    /// SL/TP stacks stored as (marker, clipped cross, clipped full stack). The visible and pending
    /// dictionaries swap roles after every DrawSlTpPnl, so a reader holding the lock always sees
    /// one complete frame.
    /// </summary>
    private Dictionary<VisualOrder, (SKRect, SKRect, SKRect)> _slTpPnlStacks = new();
    private Dictionary<VisualOrder, (SKRect, SKRect, SKRect)> _pendingSlTpPnlStacks = new();
    /// <summary>
    /// A reused list of deal-line points. It is cleared on each background rebuild to avoid
    /// allocating every frame.
    /// </summary>
    private readonly List<Point> _points = [];
    /// <summary>
    /// Feed-shift animation state. It is given the width taken by newly added deals and is asked
    /// each frame for the current horizontal offset.
    /// </summary>
    private readonly DealsFeedShift _shiftEngine = new();
    /// <summary>
    /// P&amp;L text cache per order. Keys are held weakly, so an entry goes away when its order is
    /// collected.
    /// </summary>
    private readonly ConditionalWeakTable<Order, SlTpPnlCache> _slTpPnlCache = new();
    /// <summary>
    /// Guards every read and write of the hit-rectangle dictionaries and the swap of the SL/TP
    /// buffers.
    /// </summary>
    private readonly Lock _slTpPnlLock = new();
    /// <summary>
    /// Fractions of an element's width that the layout walk advances by when the element's text is
    /// hidden; see the valueModifier step in InternalBuildBackground.
    /// </summary>
    private readonly float _aggregatedDealTextAnchor = 0.65f;
    private readonly float _notAggregatedDealTextAnchor = 0.5f;
    private readonly string _crossPathData;
    private decimal _width;
    private bool _isExpanded;

    /// <summary>
    /// Paints cached from the render settings and rebuilt by OnUpdateSettingsColors and
    /// InitSlTpPnlTextSKPaints. They stay null until a view model exists, which is why several draw
    /// methods check them before use.
    /// </summary>
    private SKPaint _areaSkPaint;
    private SKPaint _qpvSkPaint;
    private SKPaint _dealTradeBackSKPaint;
    private SKPaint _dealTradeForeSKPaint;
    private SKPaint _marginLineSkPaint;
    private SKPaint _slTpPnlMarkerTextPaint;
    private SKPaint _markerLimOrderTextPaint;
    private SKPaint _lifetimeMarkerPaint;
    private SKPaint _marketDataPingSkPaint;
    private SKPaint _markPriceDeltaSKPaint;
    private SKPaint _adlRisk1SkPaint;
    private SKPaint _adlRisk2SkPaint;
    private SKPaint _adlEmptySkPaint;
    /// <summary>
    /// The ADL fonts, their metrics and the measured 'ADL' widths are set together by
    /// SetAdlTextPaints and cleared by DisposeAdlTextFonts.
    /// </summary>
    private SKFont _adlBaseTextFont;
    private SKFont _adlRisk1TextFont;
    private SKFont _adlRisk2TextFont;
    private SKFontMetrics _adlBaseFontMetrics;
    private SKFontMetrics _adlRisk1FontMetrics;
    private SKFontMetrics _adlRisk2FontMetrics;
    private float _adlRisk1TextWidth;
    private float _adlRisk2TextWidth;
    private SKPaint _foreSkPaint;
    private SKPaint _buyDealBorderSkPaint;
    private SKPaint _sellDealBorderSkPaint;
    private SKPaint _aggressiveBuySkPaint;
    private SKPaint _aggressiveSellSkPaint;
    private SKPaint _quoteMarkerForeSKPaint;
    private SKPaint _fundingLevelSkPaint;
    private SKPaint _fundingTextSkPaint;
    /// <summary>
    /// Block rectangles of the volume and control buttons. InternalBuildMiddle fills them as
    /// backgrounds, and DrawSlTpPnl cuts them out of its clip.
    /// </summary>
    private SKRect _volumeButtonsRect;
    private SKRect _controlButtonsRect;
    /// <summary>
    /// _lastPosition, _minimizeVolume, _accuracy, _endIndex and _contentCheck hold the inputs of
    /// the last full background rebuild. InternalBuildBackground compares the current inputs
    /// against them to skip frames where nothing changed.
    /// </summary>
    private int _lastPosition;
    private bool _minimizeVolume;
    private byte _accuracy;
    private int _endIndex;
    private DealsAreaContent _contentCheck;
    private long _lastAddedCount = -1; // -1 = not initialized

    private SKPath _crossPath;
    private readonly SKPath SlTpPnlPath;

    /// <summary>
    /// Marker widths derived from the quote font in InitSlTpPnlTextSKPaints. _marginLineWidth is
    /// the largest of the normal, stop-loss and take-profit widths.
    /// </summary>
    private float _marginLineWidth;
    private float _normalLevelWidth;
    private float _triggerMarkerLevelWidth;
    private float _stopLossMarkerLevelWidth;
    private float _takeProfitMarkerLevelWidth;
    private float _lifetimeGtdWidth;
    /// <summary>
    /// Vertical space kept free above the settings button for the balance row and a top position
    /// bar.
    /// </summary>
    private float _levelElementsHStackSpacing;
    /// <summary>
    /// Anchors computed in UpdateControlButtons. The ping is centered at _marketDataPingSX; the
    /// mark price delta and the ADL label sit beneath it.
    /// </summary>
    private float _marketDataPingSX;
    private float _marketDataPingSY;
    private float _marketPingTextOrigin;
    private float _alertsTextSY;
    /// <summary>
    /// Rectangle of the title tab that replaces the volume buttons in connection preview mode.
    /// </summary>
    private SKRect _mdTitleRect;
    /// <summary>
    /// The last ping value and its formatted text, so DrawPing formats the text only when the value
    /// changes.
    /// </summary>
    private uint _lastMarketPing;
    private string _pingText = "-";

    private DOMWindow _domParent;

    public DOMWindow DomParent
    {
        get => _domParent;
        set => _domParent = value;
    }

    public List<VolumeButton> VolumeButtons { get; }

    public SettingsButton SettingsButton { get; private set; }

    public TimeFrameButton TimeFrameButton { get; private set; }

    public ScaleButton ScaleButton { get; private set; }

    public PingButton PingButton { get; private set; }

    public RefreshButton RefreshButton { get; private set; }

    public LeverageButton LeverageButton { get; private set; }

    public TeamAlertButton TeamAlertButton { get; private set; }
    public PropPriceStepButton PropPriceStepButton { get; }
    public PropBuyingPowerIndicator PropBuyingPowerIndicator { get; }

    /// <summary>
    /// A new width is also stored on the view model so it is kept there. The equality check skips
    /// redundant writes.
    /// </summary>
    public override decimal Width
    {
        get => _width;
        set
        {
            if (_width == value)
                return;

            _width = value;

            if (DomParent.ViewModel != null)
                DomParent.ViewModel.DealsAreaWidth = Width;
        }
    }

    public override bool IsExpandedArea
    {
        // Expanded during pre-trading mode so that the content is visible.
        get => _isExpanded || (DomParent.ViewModel?.IsPreTradingMode ?? false);
        set
        {
            if (_isExpanded == value)
                return;

            _isExpanded = value;
            // The value written to the view model is the getter's result, which also reads true
            // while pre-trading mode is on.
            if (DomParent.ViewModel != null)
                DomParent.ViewModel.IsDealsAreaExpaned = IsExpandedArea;
        }
    }

    /// <summary>
    /// Static, so one title is shared by every deals area. It is drawn as a tab in connection
    /// preview mode.
    /// </summary>
    internal static string MDTitle { get; set; }

    /// <summary>
    /// Created lazily by InternalHover and then reused. Its Rect holds the order region under the
    /// cursor, or null when there is none.
    /// </summary>
    internal OrderButton OrderButton { get; set; }

    /// <summary>
    /// Computes the width of an SL/TP marker for a given cross width, width required to fit the PnL text and padding.
    /// The marker is at least as wide as the regular order marker, but grows so that long P&amp;L amounts fit into the row.
    /// </summary>
    internal static float GetSlTpMarkerWidth(float originalWidth, float crossWidth, float pnlTextWidth, float padding) =>
        Math.Max(originalWidth, (float)Math.Ceiling(pnlTextWidth + padding * 2f) - crossWidth);

    /// <summary>
    /// Computes the SL/TP marker and its cancel-cross rectangles. Both rectangles have <paramref name="height"/> as
    /// their height; the marker is <paramref name="markerWidth"/> wide and ends at <paramref name="right"/>,
    /// the cross is a square directly to the left of the marker.
    /// </summary>
    internal static void GetSlTpMarkerBounds(float right, int y, int halfHeight, int height, float markerWidth,
        out SKRect marker, out SKRect cancel)
    {
        // The left edge is truncated, and the right edge is one past the truncated right, so the
        // marker covers whole pixels. With right 200.5, width 32, y 100, half height 7 and height
        // 14, the marker is (168, 93, 201, 107).
        marker = new SKRect((int)(right - markerWidth), y - halfHeight, (int)right + 1, y - halfHeight + height);
        // The cross is measured back from the unrounded right using the marker's whole-pixel
        // width. A width of 33 gives crossLeft 167.5 and a cross of (153.5, 93, 167.5, 107).
        var crossLeft = right - (int)marker.Width;
        cancel = new SKRect(crossLeft - height, marker.Top, crossLeft, marker.Bottom);
    }

    /// <summary>
    /// Computes the on-screen hit area of an SL/TP stack. Rows stay within the marker/cross columns and are
    /// clipped to both the viewport and the nearest marker below the stack.
    /// </summary>
    internal static SKRect GetSlTpStackBounds(SKRect marker, SKRect cancel, int rows, int height, float stackBottom,
        SKRect viewport)
    {
        // The stack grows down by one row height per value row, is capped at stackBottom and never
        // ends above the marker's own bottom. With marker bottom 107, two rows of 14 and
        // stackBottom 120, the result is max(107, min(135, 120)) = 120. The intersection is empty
        // when the stack lies outside the viewport.
        var bottom = Math.Max(marker.Bottom, Math.Min(marker.Bottom + rows * height, stackBottom));
        return SKRect.Intersect(new SKRect(cancel.Left, marker.Top, marker.Right, bottom), viewport);
    }

    /// <summary>
    /// Adds a button area to a geometry path used as a clip.
    /// </summary>
    internal static void AddSlTpButtonClip(SKPath path, Rect bounds, Point shift, float radius)
    {
        // Button bounds start at (0, 0), so adding Width and Height to the shift gives the right
        // and bottom edges. The edges are truncated to whole pixels.
        var rect = new SKRect((int)(shift.X + bounds.X), (int)(shift.Y + bounds.Y), (int)(shift.X + bounds.Width),
            (int)(shift.Y + bounds.Height));
        path.AddRoundRect(rect, radius, radius);
    }

    /// <summary>
    /// Overload for callers that need only the rectangle.
    /// </summary>
    internal bool TryGetSlTpDragBounds(VisualOrder order, out SKRect bounds) => TryGetSlTpDragBounds(order, out bounds, out _);

    /// <summary>
    /// Tries to get drag bounds and the vertical center of the primary row (<paramref name="rowY" />) of the SL/TP
    /// stack which contains <paramref name="order" />.
    /// </summary>
    internal bool TryGetSlTpDragBounds(VisualOrder order, out SKRect bounds, out float rowY)
    {
        // Searches the visible SL/TP buffer. An order matches its own stack, or any stack that
        // shares a related order with it.
        using (_slTpPnlLock.EnterScope())
        {
            foreach (var (key, value) in _slTpPnlStacks)
            {
                if (!ReferenceEquals(key, order) && !key.RelatedOrders.Overlaps(order.RelatedOrders))
                    continue;

                // Item3 is the clipped full stack. rowY is the marker row's top plus half of its
                // truncated height.
                bounds = value.Item3;
                rowY = value.Item1.Top + ((int)value.Item1.Height) / 2;
                return true;
            }
        }

        // When no stack matches, both outputs are zeroed and the method returns false.
        bounds = default;
        rowY = 0;
        return false;
    }

    /// <summary>
    /// Draws each visible stop-loss and take-profit as a labelled marker with a cancel cross, plus
    /// optional P&amp;L rows below it, and collects their hit rectangles into the pending buffer.
    /// Every exit path swaps the buffers, so a frame that draws nothing also clears the SL/TP hit
    /// areas that other methods read.
    /// </summary>
    internal void DrawSlTpPnl(SKCanvas canvas, DomRenderOptions options)
    {
        // After the last swap, the pending buffer holds the previous frame's set, so it is emptied
        // before being filled again.
        _pendingSlTpPnlStacks.Clear();

        var mode = ProgramCore.ConfigManager.Trade.SlTpPnlDisplay;

        var domViewModel = DomParent.ViewModel;
        // Without a view model, a subscription or a visible area border, nothing is drawn, and the
        // swap publishes an empty set.
        if (domViewModel == null || !options.IsSubscribed || domViewModel.RenderSettings.AreaBorderWidth < 1)
        {
            SwapSlTpPnlCaches();
            return;
        }

        var state = canvas.Save();
        try
        {
            var drawingRect = Rect;
            // The position bar takes the top or the bottom of the DOM, depending on
            // DisplayBottomTradeStats. The drawing rect is trimmed on that side so markers never
            // cover the bar.
            if (domViewModel.HasPosition)
            {
                if (ProgramCore.ConfigManager.DOM.DisplayBottomTradeStats)
                    drawingRect.Bottom = Math.Min(drawingRect.Bottom, DomParent.RootArea.Rect.Bottom - DomViewModel.PositionHeight);
                else
                    drawingRect.Top = Math.Max(drawingRect.Top, DomParent.RootArea.Rect.Top + DomViewModel.PositionHeight);
            }

            // The canvas is clipped to the trimmed area. Then the control block, the visible ping,
            // team alert and leverage buttons, and (outside connection preview) the volume block
            // are cut out, so markers never paint over buttons.
            canvas.ClipRect(drawingRect, SKClipOperation.Intersect);
            SlTpPnlPath.Rewind();
            SlTpPnlPath.AddRoundRect(_controlButtonsRect, domViewModel.RenderSettings.ControlButtonRound, domViewModel.RenderSettings.ControlButtonRound);
            if (PingButton.IsVisible)
                AddSlTpButtonClip(SlTpPnlPath, PingButton.Bounds, PingButton.Shift, domViewModel.RenderSettings.ControlButtonRound);
            if (TeamAlertButton.IsVisible)
                AddSlTpButtonClip(SlTpPnlPath, TeamAlertButton.Bounds, TeamAlertButton.Shift, domViewModel.RenderSettings.ControlButtonRound);
            if (LeverageButton.IsVisible)
                AddSlTpButtonClip(SlTpPnlPath, LeverageButton.Bounds, LeverageButton.Shift, domViewModel.RenderSettings.ControlButtonRound);
            canvas.ClipPath(SlTpPnlPath, SKClipOperation.Difference);
            if (!domViewModel.IsConnectionPreviewMode && VolumeButtons.Count > 0)
                canvas.ClipRect(_volumeButtonsRect, SKClipOperation.Difference);

            // The order being dragged, if any. A marker whose related orders belong to it uses the
            // current price instead of its own.
            var movedOrder = DomParent.RootArea.MovedOrder;
            foreach (var (_, marker) in options.VisualOrders)
            {
                // Stop markers, including stops that also carry an SL or TP flag, are drawn by
                // DrawVisualOrders. Markers with neither SL nor TP are skipped here.
                if ((marker.Types & VisualOrderType.Stop) != 0)
                    continue;

                var isStopLoss = (marker.Types & VisualOrderType.StopLoss) != 0;
                if (!isStopLoss && (marker.Types & VisualOrderType.TakeProfit) == 0)
                    continue;

                long price = 0;
                var hadRelatedBeingMoved = false;
                Order firstRelated = null;
                // The price comes from the first related order whose StopPrice, or Price when
                // StopPrice is null, is nonzero. If an invisible order is reached before a price
                // is found, the loop ends with price 0 and the marker is skipped. The remaining
                // iterations only check whether any related order belongs to the moved order.
                foreach (var related in marker.RelatedOrders)
                {
                    if (price == 0)
                    {
                        if (!VisualOrder.IsVisible(related))
                            break;

                        firstRelated = related;
                        price = related.StopPrice ?? related.Price ?? 0;
                    }

                    hadRelatedBeingMoved |= movedOrder != null && movedOrder.RelatedOrders.Contains(related);
                }

                if (price <= 0 || firstRelated == null)
                    continue;

                // In-flight SL/TP move: approximate the drop/move with the current price.
                if (hadRelatedBeingMoved)
                    price = options.CurrentPrice;

                SlTpPnlCache cache = null;
                var hasValues = false;
                // When the display mode is None, no cache is looked up and hasValues stays false,
                // so only the marker row is drawn. Otherwise the result of Update becomes
                // hasValues, which decides whether value rows follow.
                if (mode != SlTpPnLDisplayMode.None)
                {
                    cache = _slTpPnlCache.GetValue(firstRelated, static _ => new SlTpPnlCache());
                    hasValues = cache.Update(
                        domViewModel.Position,
                        price,
                        ProgramCore.ConfigManager.Trade.CalculateAveragePrice,
                        mode
                    );
                }

                // Stop-loss and take-profit each take their own back and fore colors from the
                // render settings.
                var (background, foreground) = isStopLoss
                    ? (domViewModel.RenderSettings.QuotesSLMainBackColor, domViewModel.RenderSettings.QuotesSLMainForeColor)
                    : (domViewModel.RenderSettings.QuotesTPMainBackColor, domViewModel.RenderSettings.QuotesTPMainForeColor);
                var markerPaint = GetSlTpPnlTextSKPaint(domViewModel, foreground);
                var backgroundPaint = RenderInfo.GetFillPaint(domViewModel,
                    Color.FromRgb(background.R, background.G, background.B), false);

                // The marker is widened to fit the longer of the money text and the percent text.
                var pnlWidth = cache?.MoneyText != null ? markerPaint.MeasureText(cache.MoneyText) : 0f;
                var percentWidth = cache?.PercentText != null ? markerPaint.MeasureText(cache.PercentText) : 0f;
                var measuredTextWidth = Math.Max(pnlWidth, percentWidth);
                // With a margin width of 20, a row height of 14, a 40-pixel text and padding 3:
                // ceil(40 + 6) - 14 = 32, so the marker grows from 20 to 32.
                var adaptiveMarkerWidth = GetSlTpMarkerWidth(_marginLineWidth, domViewModel.QuoteElementHeight, measuredTextWidth, 3f);

                // While the order is being moved, the current price is placed without rounding.
                // Otherwise the price is first rounded to the display grid.
                var rowY = domViewModel.PriceToY(options.MiddlePrice, options.ScalePrice,
                    hadRelatedBeingMoved ? price : domViewModel.RoundPrice(price), options.MiddleY);
                GetSlTpMarkerBounds(Rect.Right, rowY, domViewModel.QuoteElementHalfHeight, domViewModel.QuoteElementHeight, adaptiveMarkerWidth, out var stopLossRect, out var stopLossCancelRect);

                // The stack must not overlap the nearest marker below it.
                var stackBottom = drawingRect.Bottom;
                // The stack may reach down only to half a row above the nearest other marker below
                // this one. If there is none, it may reach the bottom of the drawing area.
                foreach (var (_, o) in options.VisualOrders)
                {
                    if (ReferenceEquals(o, marker)) continue;

                    var visibleY = domViewModel.PriceToY(options.MiddlePrice, options.ScalePrice, domViewModel.RoundPrice(o.Price), options.MiddleY);
                    if (visibleY <= rowY) continue;

                    stackBottom = Math.Min(stackBottom, visibleY - domViewModel.QuoteElementHalfHeight);
                }

                // One row for each of the money and percent texts that exists, and no rows when
                // there are no values.
                var rows = hasValues
                    ? (cache?.MoneyText != null ? 1 : 0) + (cache?.PercentText != null ? 1 : 0)
                    : 0;
                var clipped = GetSlTpStackBounds(stopLossRect, stopLossCancelRect, rows, domViewModel.QuoteElementHeight, stackBottom, drawingRect);
                // A stack that lies entirely outside the drawing area is neither drawn nor
                // registered for hit testing.
                if (clipped.IsEmpty)
                    continue;

                DrawSlTpMarker(canvas, isStopLoss, stopLossRect, stopLossCancelRect, markerPaint, backgroundPaint);
                // The cross rectangle is stored clipped to the drawing area, so a partly hidden
                // cross responds only where it can be seen.
                _pendingSlTpPnlStacks.Add(marker,
                    (stopLossRect, SKRect.Intersect(stopLossCancelRect, drawingRect), clipped));
                if (hasValues)
                {
                    // The first value row spans the cross and marker columns directly under the
                    // marker. It is clipped at the stack's clipped bottom, so rows that would
                    // overlap a lower marker are cut off.
                    var valuesRow = new SKRect(stopLossCancelRect.Left, stopLossRect.Bottom,
                        stopLossRect.Right, stopLossRect.Bottom + domViewModel.QuoteElementHeight);
                    var valueState = canvas.Save();
                    canvas.ClipRect(new SKRect(valuesRow.Left, valuesRow.Top, valuesRow.Right, Math.Max(valuesRow.Top, clipped.Bottom)), SKClipOperation.Intersect);
                    var moneyText = cache?.MoneyText;
                    if (moneyText != null)
                    {
                        DrawSlTpPnlValue(canvas, valuesRow, moneyText, markerPaint, backgroundPaint);
                        // When a money row was drawn, the percent row moves one row down;
                        // otherwise it takes the first row.
                        valuesRow.Offset(0, domViewModel.QuoteElementHeight);
                    }
                    var percentText = cache?.PercentText;
                    if (percentText != null)
                        DrawSlTpPnlValue(canvas, valuesRow, percentText, markerPaint, backgroundPaint);
                    canvas.RestoreToCount(valueState);
                }
            }
        }
        finally
        {
            // The restore and the swap run even when drawing throws, so the canvas state and the
            // published hit areas stay consistent.
            canvas.RestoreToCount(state);
            SwapSlTpPnlCaches();
        }
    }

    /// <summary>
    /// Fills the row, then draws the text right-aligned 3 pixels from the right edge. The text is
    /// centered vertically by subtracting half the sum of ascent and descent from the row's middle.
    /// </summary>
    private static void DrawSlTpPnlValue(SKCanvas canvas, SKRect rect, string text, SKPaint paint, SKPaint backgroundPaint)
    {
        var state = canvas.Save();
        canvas.ClipRect(rect, SKClipOperation.Intersect);
        canvas.DrawRect(rect, backgroundPaint);
        var width = DrawTextExtraGlyphCommand.MeasureText(text, paint);
        DrawTextExtraGlyphCommand.Draw(canvas, text, rect.Right - 3 - width,
            rect.MidY - ((paint.FontMetrics.Ascent + paint.FontMetrics.Descent) / 2), paint, false);
        canvas.RestoreToCount(state);
    }

    private void DrawSlTpMarker(SKCanvas canvas, bool isStopLoss, SKRect markerRect, SKRect crossRect, SKPaint paint, SKPaint background)
    {
        // One background spans both the cross and the marker. The label is right-aligned 3 pixels
        // in, with its baseline RowPadding above the bottom.
        canvas.DrawRect(new SKRect(crossRect.Left, markerRect.Top, markerRect.Right, markerRect.Bottom), background);
        var text = isStopLoss ? "SL" : "TP";
        var width = paint.MeasureText(text);
        canvas.DrawText(text, markerRect.Right - 3 - width, markerRect.Bottom - ProgramCore.ConfigManager.DOM.RowPadding, paint);
        var state = canvas.Save();
        canvas.Translate(crossRect.MidX, crossRect.MidY);
        // The scale is the text size divided by 6, never below 1, the same as the cross drawn by
        // DrawCancelationLevel. If _foreSkPaint is not built yet, the marker paint's size is used.
        canvas.Scale(Math.Max(1f, (_foreSkPaint?.TextSize ?? paint.TextSize) / 6f));
        canvas.Translate(-3, -3);
        canvas.DrawPath(_crossPath, paint);
        canvas.RestoreToCount(state);
    }

    private void SwapSlTpPnlCaches()
    {
        // Only the references are exchanged. The previously visible dictionary becomes the pending
        // one and is cleared at the start of the next DrawSlTpPnl.
        using (_slTpPnlLock.EnterScope())
        {
            var pending = _pendingSlTpPnlStacks;
            var visible = _slTpPnlStacks;
            _slTpPnlStacks = pending;
            _pendingSlTpPnlStacks = visible;
        }
    }

    /// <summary>
    /// Draws per-frame overlays that are not part of the cached background: ping, mark price delta,
    /// ADL indicator, balance bars and button hover states. All of them are clipped to this area.
    /// </summary>
    internal void DrawForeground(SKCanvas canvas, DomViewModel viewmodel)
    {
        var domViewModel = DomParent.ViewModel;
        if (domViewModel is null)
            return;

        var state = canvas.Save();
        canvas.ClipRect(Rect, SKClipOperation.Intersect);

        try
        {
            // The ping is drawn only in crypto mode and only when it is enabled in the DOM config.
            if (DomViewModel.IsCryptoMode && ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
                DrawPing(canvas, domViewModel);

            DrawMarkPriceDelta(canvas, domViewModel);
            DrawAdlIndicator(canvas, domViewModel);
            DrawBalances(canvas, domViewModel);
            TeamAlertButton.DrawHovered(viewmodel, canvas);
            SettingsButton.DrawHovered(viewmodel, canvas);
            TimeFrameButton.DrawHovered(viewmodel, canvas);
            ScaleButton.DrawHovered(viewmodel, canvas);
            RefreshButton.DrawHovered(viewmodel, canvas);

            // The order button's hover is suppressed while an SL/TP marker is being moved.
            if (!DomParent.RootArea.IsMovingSlTp)
                OrderButton?.DrawHovered(viewmodel, canvas);

            // An active time frame or scale button ends the pass here, before any volume button
            // hover is drawn.
            if (TimeFrameButton.IsActive || ScaleButton.IsActive)
                return;

            // Volume button hover is drawn here only in connection preview mode.
            if (viewmodel.IsConnectionPreviewMode)
            {
                for (var i = 0; i < VolumeButtons.Count; i++)
                    VolumeButtons[i].DrawHovered(viewmodel, canvas);
            }
        }
        finally
        {
            canvas.RestoreToCount(state);
        }
    }

    /// <summary>
    /// With isInit set, the five buttons are created, using the prop variants in prop mode;
    /// otherwise each existing button refreshes its volume, which needs all five buttons to exist.
    /// Without a view model nothing happens, and UpdateVolumeButtons creates the buttons later.
    /// </summary>
    internal void InitVolumeButtons(bool isInit = false)
    {
        if (DomParent.ViewModel == null)
            return;

        for (var i = 0; i < VolumeButtonsCount; i++)
        {
            if (isInit)
                VolumeButtons.Add(DomViewModel.IsPropMode ? new PropVolumeButton(this, i) : new VolumeButton(this, i));
            else
                VolumeButtons[i].UpdateVolume();
        }
    }

    /// <summary>
    /// Creates the prop or regular variant of every control button. Calling it again replaces the
    /// instances, so the Button interaction group built from them has to be rebuilt, as
    /// UpdateVolumeButtons does.
    /// </summary>
    internal void InitControlButtons()
    {
        if (DomViewModel.IsPropMode)
        {
            SettingsButton = new PropSettingsButton(this);
            TimeFrameButton = new PropTimeFrameButton(this);
            ScaleButton = new PropScaleButton(this);
            PingButton = new PropPingButton(this);
            RefreshButton = new PropRefreshButton(this);
            LeverageButton = new PropLeverageButton(this);
            TeamAlertButton = new PropTeamAlertButton(this);
            return;
        }

        SettingsButton = new SettingsButton(this);
        TimeFrameButton = new TimeFrameButton(this);
        ScaleButton = new ScaleButton(this);
        PingButton = new PingButton(this);
        RefreshButton = new RefreshButton(this);
        LeverageButton = new LeverageButton(this);
        TeamAlertButton = new TeamAlertButton(this);
    }

    internal void InitInteractiveElementsForButtonType()
    {
        // Registers the settings, time frame, scale, refresh, leverage and team alert buttons,
        // followed by any volume buttons, as the Button interaction group. Dictionary.Add throws
        // if the key already exists, so the group must be removed before this runs again.
        var buttons = new List<IMouseInteractionObject>(16)
        {
            SettingsButton,
            TimeFrameButton,
            ScaleButton,
            RefreshButton,
            LeverageButton,
            TeamAlertButton
        };

        if (VolumeButtons.Count != 0)
            buttons.AddRange(VolumeButtons);

        InteractiveElements.Add(OrderInteractions.Button, buttons);
    }

    /// <summary>
    /// Rebuilds the font-dependent paints and marker widths; skipped when there is no view model.
    /// </summary>
    internal void OnUpdateSettingsFont()
    {
        if (DomParent.ViewModel is not { } domViewModel)
            return;

        InitSlTpPnlTextSKPaints(domViewModel);
    }

    /// <summary>
    /// Refreshes the fill paints from the current render colors, then rebuilds the text paints,
    /// which also take colors from the settings.
    /// </summary>
    internal void OnUpdateSettingsColors()
    {
        if (DomParent.ViewModel is not { } domViewModel)
            return;

        _areaSkPaint = RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.AreaBackColor);
        _qpvSkPaint = RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.QuotesTPSecondBackColor);
        _dealTradeBackSKPaint = RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.PositiveBalanceBackground);
        _dealTradeForeSKPaint =
            RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.NegativeBalanceBackground);
        _marginLineSkPaint = RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.TradeBackColor);
        _quoteMarkerForeSKPaint =
            RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.QuotesMarkerBackColor);
        InitSlTpPnlTextSKPaints(domViewModel);
    }

    /// <summary>
    /// Lays out the volume buttons from the bottom of the area upward, then places the leverage and
    /// team alert buttons above them. Finally it records the volume block rectangle used for the
    /// background fill and the SL/TP clip.
    /// </summary>
    internal void UpdateVolumeButtons()
    {
        if (DomParent.ViewModel is not { } domViewModel)
            return;
        // A view made before its view model was set (the dock's view locator) makes its buttons now;
        // the control buttons made then hold no view model, so they are made again with it.
        if (VolumeButtons.Count == 0)
        {
            // The buttons are created, the control buttons are replaced, and the Button group is
            // removed and registered again, in that order, because
            // InitInteractiveElementsForButtonType adds the key anew.
            InitVolumeButtons(true);
            InitControlButtons();
            InteractiveElements.Remove(OrderInteractions.Button);
            InitInteractiveElementsForButtonType();
        }

        // The start point is the inner bottom-left corner of the full bounds. Each button's Shift
        // is its top-left corner.
        var dealsFull = GetFullBounds();

        var buttonRect = new Point(
            dealsFull.Left + domViewModel.RenderSettings.AreaPaddingX + domViewModel.RenderSettings.VolumeButtonMarginX,
            dealsFull.Bottom - domViewModel.RenderSettings.AreaPaddingY);

        // Button height is the control font's line spacing plus the vertical padding on both
        // sides, rounded up.
        var height = (int)Math.Ceiling(domViewModel.RenderSettings.VolumeButtonPaddingY * 2 +
                                       domViewModel.ControlElementFontMeasure.FontSpacing);
        var spacingY = DomViewModel.IsPropMode ? 2f : domViewModel.RenderSettings.VolumeButtonMarginY;
        // Regular buttons share one width: the widest text plus padding. Prop buttons are sized
        // one by one in the loop below, while this width is still used for the leverage and team
        // alert buttons.
        var width = DomViewModel.IsPropMode
            ? (int)Math.Ceiling(VolumeButtons.Max(button => PropControlTypography.MeasureText(button.Text)) + 8f)
            : (int)Math.Ceiling(VolumeButtons.Max(button => domViewModel.ControlElementFontMeasure.MeasureText(button.Text)) +
                (domViewModel.RenderSettings.VolumeButtonPaddingX * 2));
        // In crypto mode the buttons are at least 45 pixels wide.
        if (DomViewModel.IsCryptoMode)
            width = Math.Max(width, 45);
        // Height of the balance row: cap height plus equal padding, at least one quote row, or
        // zero when balances are hidden.
        var textPadding = (float)Math.Ceiling((domViewModel.ControlElementFontMeasure.FontSpacing -
                                               domViewModel.ControlElementFontMeasure.FontMetrics.CapHeight) / 2f);
        var textHeight = textPadding * 2f + (_markerLimOrderTextPaint?.FontMetrics.CapHeight ?? 0);
        textHeight = Math.Max(domViewModel.QuoteElementHeight, textHeight);
        textHeight = domViewModel.UserSettings.ShowBalances ? textHeight : 0;
        // Only a bottom position bar pushes these buttons up. A top bar is handled in
        // UpdateControlButtons.
        var tradeBarHeight = ProgramCore.ConfigManager.DOM.DisplayBottomTradeStats && domViewModel.HasPosition ? DomViewModel.PositionHeight : 0;

        var volumeBaseX = dealsFull.Left + domViewModel.RenderSettings.AreaPaddingX + domViewModel.RenderSettings.VolumeButtonMarginX;
        // Top of the connection-preview title tab: one button height plus spacing above the
        // reserved balance row and bar space.
        var volumeBaseY = dealsFull.Bottom - domViewModel.RenderSettings.AreaPaddingY - height - spacingY - textHeight - tradeBarHeight;

        if (!domViewModel.IsConnectionPreviewMode)
        {
            // Index 4 is placed first and lowest, and its step also skips the balance row and the
            // bar; both are then zeroed, so later buttons step only by height plus spacing. Index
            // 0 ends up on top. Starting from 500 with height 20, spacing 4, a 14-pixel balance
            // row and no bar, index 4 gets Y 462 and index 3 gets 438.
            for (var i = VolumeButtonsCount - 1; i >= 0; i--)
            {
                buttonRect = new Point(buttonRect.X, buttonRect.Y - height - spacingY - textHeight - tradeBarHeight);
                textHeight = 0;
                tradeBarHeight = 0;
                VolumeButtons[i].Shift = buttonRect;
                var buttonWidth = DomViewModel.IsPropMode
                    ? Math.Ceiling(PropControlTypography.MeasureText(VolumeButtons[i].Text) + 8f)
                    : width;
                VolumeButtons[i].Bounds = new Rect(0, 0, buttonWidth, height);
            }

            // In prop mode the buying-power indicator sits 8 pixels above the top button and 4
            // pixels to the right. The stacking continues above it.
            if (DomViewModel.IsPropMode && VolumeButtons.Count > 0)
            {
                var indicatorHeight = PropBuyingPowerIndicator.GetRequiredHeight();
                var firstButton = VolumeButtons[0];
                PropBuyingPowerIndicator.Shift = new Point(firstButton.Shift.X + 4, firstButton.Shift.Y - 8 - indicatorHeight);
                buttonRect = PropBuyingPowerIndicator.Shift;
            }
        }
        else
        {
            // Connection preview has no volume buttons. A title tab takes their place, and the
            // stack continues one tab height above the start point.
            _mdTitleRect = new SKRect(
                volumeBaseX,
                volumeBaseY,
                volumeBaseX + domViewModel.ControlElementFontMeasure.MeasureText(MDTitle) +
                (domViewModel.RenderSettings.VolumeButtonPaddingX * 2),
                volumeBaseY + height
            );

            buttonRect = new Point(buttonRect.X, buttonRect.Y - _mdTitleRect.Height);
        }

        // From here the control button height applies. The leverage button is stacked only when it
        // is visible; the team alert button always goes on top.
        height = domViewModel.RenderSettings.ControlButtonHeight;
        if (LeverageButton.IsVisible)
        {
            buttonRect = new Point(buttonRect.X, buttonRect.Y - height - domViewModel.RenderSettings.LeverageButtonMarginY);
            LeverageButton.Shift = buttonRect;
            LeverageButton.Bounds = new Rect(0, 0, width, height);
        }

        buttonRect = new Point(buttonRect.X, buttonRect.Y - height - domViewModel.RenderSettings.TeamAlertsButtonMarginY);
        TeamAlertButton.Shift = buttonRect;
        TeamAlertButton.Bounds = new Rect(0, 0, width, height);

        // GetVolumeButtonsRect reads VolumeButtons[0], which is why the buttons are created at the
        // start when the list is empty.
        _volumeButtonsRect = GetVolumeButtonsRect().ToSKRect();
    }

    /// <summary>
    /// Lays out the settings, time frame and scale buttons downward from the top, followed by the
    /// price step button (prop mode) and the ping button. It then sets the ping, mark price delta
    /// and refresh anchors, and records the control block rectangle.
    /// </summary>
    internal void UpdateControlButtons()
    {
        if (DomParent.ViewModel is not { } domViewModel)
            return;

        var dealsFull = GetFullBounds();

        // Slot count used for the control block rectangle: it stays 4 in connection preview,
        // becomes 3 in regular mode and 5 in prop mode.
        var amountOfControlButtons = 4;
        var buttonRect = new Point(dealsFull.Left + domViewModel.RenderSettings.AreaPaddingX + domViewModel.RenderSettings.ControlButtonMarginX,
            dealsFull.Top + domViewModel.RenderSettings.AreaPaddingY);
        var width = domViewModel.RenderSettings.ControlButtonWidth;
        var height = domViewModel.RenderSettings.ControlButtonHeight;
        // Prop mode uses fixed spacing: rows of 13.3, margins of 4 and an 18-pixel settings icon.
        double spaceY = DomViewModel.IsPropMode ? 13.3 : height;
        double margin = DomViewModel.IsPropMode ? 4 : domViewModel.RenderSettings.ControlButtonMarginY;
        double marginWithIcon = DomViewModel.IsPropMode ? 18 : spaceY;

        var textPadding = (float)Math.Ceiling((domViewModel.ControlElementFontMeasure.FontSpacing -
                                               domViewModel.ControlElementFontMeasure.FontMetrics.CapHeight) / 2f);
        var textHeight = textPadding * 2f + (_markerLimOrderTextPaint?.FontMetrics.CapHeight ?? 0);
        textHeight = Math.Max(domViewModel.QuoteElementHeight, textHeight);
        textHeight = domViewModel.UserSettings.ShowBalances ? textHeight : 0;
        // Only a top position bar pushes the control buttons down, mirroring the bottom-bar case
        // in UpdateVolumeButtons.
        var tradeBarHeight = !ProgramCore.ConfigManager.DOM.DisplayBottomTradeStats && domViewModel.HasPosition ? DomViewModel.PositionHeight : 0;

        // The settings button starts below the balance row and any top bar. This offset is also
        // kept in _levelElementsHStackSpacing.
        _levelElementsHStackSpacing = textHeight + tradeBarHeight;
        buttonRect = new Point(buttonRect.X, buttonRect.Y + margin + _levelElementsHStackSpacing);
        SettingsButton.Shift = buttonRect;
        SettingsButton.Bounds = DomViewModel.IsPropMode ? new Rect(0, 0, 18, 18) : new Rect(0, 0, width, height);

        buttonRect = new Point(buttonRect.X, buttonRect.Y + marginWithIcon + margin);
        TimeFrameButton.Shift = buttonRect;
        TimeFrameButton.Bounds = new Rect(0, 0, width, spaceY);

        buttonRect = new Point(buttonRect.X, buttonRect.Y + spaceY + margin);
        ScaleButton.Shift = buttonRect;
        ScaleButton.Bounds = new Rect(0, 0, width, spaceY);

        // In connection preview, neither the ping button nor the price step button is placed.
        if (!domViewModel.IsConnectionPreviewMode)
        {
            buttonRect = new Point(buttonRect.X, buttonRect.Y + spaceY + margin);
            if (DomViewModel.IsPropMode)
            {
                PropPriceStepButton.Shift = buttonRect;
                PropPriceStepButton.Bounds = new Rect(0, 0, width, spaceY);
                buttonRect = new Point(buttonRect.X, buttonRect.Y + spaceY + margin);
                PingButton.Shift = buttonRect;
                PingButton.Bounds = new Rect(0, 0, width, spaceY);
                amountOfControlButtons++;
            }
            else
            {
                PingButton.Shift = buttonRect;
                PingButton.Bounds = new Rect(0, 0, width, height);
                amountOfControlButtons--;
            }
        }

        // update bounds for highlight
        _controlButtonsRect = GetControlButtonsRect(amountOfControlButtons).ToSKRect();

        // buttonRect moves one more step down, to the slot below the last button, where the ping
        // text goes.
        buttonRect = new Point(buttonRect.X, buttonRect.Y + spaceY + margin);

        var buttonsBottom = (float)(buttonRect.Y - margin);

        // The ping is centered on the button column. Its baseline is set so that 11-pixel text
        // sits vertically centered in that slot.
        _marketDataPingSX = (int)buttonRect.X + (width * 0.5f);
        // A temporary 11-pixel font supplies metrics and is disposed at the end of the using
        // block; the metrics struct is kept.
        var font = new SKFont(domViewModel.ControlButtonTypeFace, 11);
        SKFontMetrics metrics;
        using (font)
        {
            metrics = font.Metrics;
            _marketDataPingSY = (int)(buttonRect.Y + spaceY) - (float)Math.Ceiling((spaceY - 11) * 0.5);
            _marketPingTextOrigin = _marketDataPingSX;
            if (DomViewModel.IsCryptoMode && ProgramCore.ConfigManager.DOM.ShowMarketDataPing &&
                _markPriceDeltaSKPaint != null)
            {
                // When the ping is shown, the mark price delta baseline is placed below the ping's
                // descent by one ascent. It moves further down by however far the ping's top rises
                // above the bottom of the buttons. Otherwise the delta takes the ping's baseline.
                var pingHighestPoint = _marketDataPingSY + metrics.Ascent;
                var pingLowestPoint = _marketDataPingSY + metrics.Descent;
                var diff = Math.Max(0, pingHighestPoint - buttonsBottom);
                _alertsTextSY = pingLowestPoint + diff - metrics.Ascent - 1;
            }
            else
            {
                _alertsTextSY = _marketDataPingSY;
            }

            // The rectangle is computed again with the same inputs. The refresh button is a
            // 32-pixel square centered in the area.
            _controlButtonsRect = GetControlButtonsRect(amountOfControlButtons).ToSKRect();
            RefreshButton.Shift = new Point((Rect.Width - 32) / 2, (Rect.Height - 32) / 2);
            RefreshButton.Bounds = new Rect(0, 0, 32, 32);
        }
    }

    /// <summary>
    /// Draws markers and cancel crosses for stop, trigger and limit orders whose row key lies
    /// inside the area, then publishes their hit rectangles. SL/TP orders without a stop flag are
    /// left to DrawSlTpPnl. Exceptions are logged instead of being thrown.
    /// </summary>
    internal void DrawVisualOrders(ref List<IRenderCommand> res, DomRenderOptions domOptions)
    {
        try
        {
            if (DomParent.ViewModel is not { } domViewModel || DomParent.ClusterDealsArea == null)
                return;

            if (!domOptions.IsSubscribed)
                return;

            var cancelOrders = new Dictionary<VisualOrder, SKRect>();
            var markerOrders = new Dictionary<VisualOrder, SKRect>();

            foreach (var (k, v) in domOptions.VisualOrders)
            {
                // The key is the order's y coordinate, and rows outside the area's top and bottom
                // are skipped.
                if (k < Rect.Top || k > Rect.Bottom)
                    continue;

                // Only the first related order decides whether the whole marker is visible.
                if (!VisualOrder.IsVisible(v.RelatedOrders.First()))
                    continue;

                var isStop = FlagEnums.HasAnyFlags(v.Types, VisualOrderType.Stop);
                if (!isStop && FlagEnums.HasAnyFlags(v.Types, VisualOrderType.StopLoss | VisualOrderType.TakeProfit))
                    continue;

                if (isStop)
                {
                    var stopColor = v.RelatedOrders.First().Side == OrderSide.Buy
                        ? domViewModel.RenderSettings.QuotesBuyStopMainBackColor
                        : domViewModel.RenderSettings.QuotesSellStopMainBackColor;
                    // A stop shows an 'S' label, uses the margin-line width and takes the buy or
                    // sell stop color. Its cross is placed to the left of the marker by the
                    // marker's width.
                    var stopMarkerRect = DrawMarkerLevel(
                        ref res,
                        domViewModel,
                        k,
                        "S",
                        _normalLevelWidth,
                        _marginLineWidth,
                        stopColor
                    );
                    markerOrders.Add(v, stopMarkerRect);

                    var cancelRect = DrawCancelationLevel(
                        ref res, domViewModel,
                        _foreSkPaint,
                        k,
                        -(int)stopMarkerRect.Width,
                        stopColor
                    );
                    cancelOrders.Add(v, cancelRect);
                }
                else if (FlagEnums.HasAnyFlags(v.Types, VisualOrderType.Trigger))
                {
                    var side = v.RelatedOrders.First().Side;
                    var background = side == OrderSide.Buy
                        ? domViewModel.RenderSettings.QuotesBuyTriggerMainBackColor
                        : domViewModel.RenderSettings.QuotesSellTriggerMainBackColor;
                    var text = side == OrderSide.Buy ? "T↑" : "T↓";
                    // A trigger shows an arrow label by side and is drawn with
                    // DrawTextExtraGlyphCommand, the same command that measured
                    // _triggerMarkerLevelWidth.
                    var triggerMarkerRect = DrawMarkerLevel(
                        ref res,
                        domViewModel,
                        k,
                        text,
                        _triggerMarkerLevelWidth,
                        _marginLineWidth,
                        background,
                        useExtraGlyph: true
                    );
                    markerOrders.Add(v, triggerMarkerRect);

                    var cancelRect = DrawCancelationLevel(
                        ref res, domViewModel,
                        _foreSkPaint,
                        k,
                        -(int)triggerMarkerRect.Width,
                        background
                    );
                    cancelOrders.Add(v, cancelRect);
                }
                else if (_quoteMarkerForeSKPaint != null && domViewModel.VisibleLimitsOrders)
                {
                    // A limit is drawn only when limit orders are visible and its paint exists.
                    // The label is the remaining GTD time; empty text gives a one-pixel marker
                    // with the cross just to its left.
                    var limitOrderRect = DrawMarkerLevel(ref res, domViewModel, k,
                        v.GTDRemainingTime,
                        v.Types.HasFlag(VisualOrderType.SimpleGTD) ? _lifetimeGtdWidth : _normalLevelWidth,
                        _lifetimeGtdWidth);
                    markerOrders.Add(v, limitOrderRect);

                    var cancelRect = DrawCancelationLevel(ref res, domViewModel, _foreSkPaint, k,
                        -(int)limitOrderRect.Width,
                        domViewModel.RenderSettings.QuotesLimitOrderBackColor);
                    cancelOrders.Add(v, cancelRect);
                }
            }

            // The dictionaries are built locally first and then copied into the shared ones under
            // the lock, so readers never see a half-filled frame.
            using (_slTpPnlLock.EnterScope())
            {
                _cancelationOrders.Clear();
                _markerOrders.Clear();

                foreach (var (k, v) in cancelOrders)
                    _cancelationOrders[k] = v;

                foreach (var (k, v) in markerOrders)
                    _markerOrders[k] = v;
            }
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.RenderError, ex);
        }
    }

    /// <summary>
    /// Gets the width of the drag area at the right edge of the deals area for the given order types.
    /// </summary>
    internal float GetDragAreaWidth(VisualOrderType types)
    {
        // Without a view model, the drag strip is 1 pixel wide.
        if (DomParent.ViewModel is not { } vm)
            return 1;

        // Stop, SL, TP, GTD and trigger markers give a drag strip covering the cross square plus
        // the margin-line width. Plain limits get only the square.
        if (types.HasFlag(VisualOrderType.Stop)
            || types.HasFlag(VisualOrderType.StopLoss)
            || types.HasFlag(VisualOrderType.TakeProfit)
            || types.HasFlag(VisualOrderType.SimpleGTD)
            || types.HasFlag(VisualOrderType.Trigger)
           )
        {
            return vm.QuoteElementHeight + _marginLineWidth;
        }

        return vm.QuoteElementHeight;
    }

    internal float GetDragAreaWidth(VisualOrder order)
    {
        // SL/TP stacks from the current frame use their actual, possibly widened, marker width
        // minus one pixel. Anything else falls back to the width by type.
        if ((order.Types & (VisualOrderType.StopLoss | VisualOrderType.TakeProfit)) != 0)
        {
            using (_slTpPnlLock.EnterScope())
            {
                foreach (var (visual, bounds) in _slTpPnlStacks)
                {
                    if (ReferenceEquals(visual, order) || visual.RelatedOrders.Overlaps(order.RelatedOrders))
                        return (DomParent.ViewModel?.QuoteElementHeight ?? 0) + bounds.Item1.Width - 1;
                }
            }
        }

        return GetDragAreaWidth(order.Types);
    }

    internal Dictionary<VisualOrder, SKRect> GetCancelationOrders()
    {
        using (_slTpPnlLock.EnterScope())
        {
            // The copy is made under the lock. SL/TP entries overwrite any entry with the same key
            // using their clipped cross rectangle.
            var cancelationOrders = new Dictionary<VisualOrder, SKRect>(_cancelationOrders);

            foreach (var (k, v) in _slTpPnlStacks)
                cancelationOrders[k] = v.Item2;

            return cancelationOrders;
        }
    }

    internal Dictionary<VisualOrder, SKRect> GetMarkerOrders()
    {
        using (_slTpPnlLock.EnterScope())
        {
            // The copy is made under the lock. SL/TP entries use their full clipped stack as the
            // marker area.
            var markerOrders = new Dictionary<VisualOrder, SKRect>(_markerOrders);

            foreach (var (k, v) in _slTpPnlStacks)
                markerOrders[k] = v.Item3;

            return markerOrders;
        }
    }

    /// <summary>
    /// Draw ping below control buttons in the center.
    /// </summary>
    internal void DrawPing(SKCanvas canvas, DomViewModel domViewModel)
    {
        // A missing view model counts as a ping of 0, which is shown as '-'.
        var marketPing = domViewModel?.LastMarketPing ?? 0;
        if (_marketDataPingSkPaint == null)
            return;

        string pingText;
        if (_lastMarketPing == marketPing)
        {
            pingText = _pingText;
        }
        else
        {
            _lastMarketPing = marketPing;
            pingText = _pingText = marketPing == 0 ? "-" : PingHandler.FormatPing(marketPing);
        }

        // Center alignment is set only for this draw and then put back to Left, so other uses of
        // the paint keep left alignment.
        _marketDataPingSkPaint.TextAlign = SKTextAlign.Center;
        TextBlobCache.DrawText(canvas, pingText, _marketDataPingSX, _marketDataPingSY, _marketDataPingSkPaint,
            _marketDataPingSkPaint.TextAlign);
        _marketDataPingSkPaint.TextAlign = SKTextAlign.Left;
    }

    private void DrawMarkPriceDelta(SKCanvas canvas, DomViewModel domViewModel)
    {
        if (!ShouldRenderMarkPriceDelta(domViewModel))
            return;

        if (domViewModel.LastRenderOptions is not { } renderOptions)
            return;

        // The text comes from the last render options. It is centered on the ping's x, at the
        // baseline computed in UpdateControlButtons.
        var text = renderOptions.MarkPriceDeltaText;
        var textWidth = TextBlobCache.MeasureText(text, _markPriceDeltaSKPaint);
        var textX = _marketPingTextOrigin - textWidth * 0.5f;
        TextBlobCache.DrawText(canvas, text, textX, _alertsTextSY,
            _markPriceDeltaSKPaint, _markPriceDeltaSKPaint.TextAlign);
    }

    /// <summary>
    /// Draws the ADL label under the ping (or the mark price delta) with a five-tick risk bar below it.
    /// Levels 4–5 use the emphasized paint.
    /// </summary>
    internal void DrawAdlIndicator(SKCanvas canvas, DomViewModel domViewModel)
    {
        if (_adlRisk1SkPaint is null || _adlRisk2SkPaint is null || _adlEmptySkPaint is null ||
            _marketDataPingSkPaint is null || _adlBaseTextFont is null || _adlRisk1TextFont is null || _adlRisk2TextFont is null ||
            !ShouldRenderAdlIndicator(domViewModel, out var level))
            return;

        // At levels 4 and 5, the paint, font, metrics and measured width switch to the emphasized
        // set together. The label is centered on the ping column.
        var emphasized = level >= 4;
        var paint = emphasized ? _adlRisk2SkPaint : _adlRisk1SkPaint;
        var font = emphasized ? _adlRisk2TextFont : _adlRisk1TextFont;
        var metrics = emphasized ? _adlRisk2FontMetrics : _adlRisk1FontMetrics;
        var textWidth = emphasized ? _adlRisk2TextWidth : _adlRisk1TextWidth;
        // The gap between the label and the risk bar is the control button margin, but at least 3
        // pixels.
        var descent = Math.Max(3f, (float)domViewModel.RenderSettings.ControlButtonMarginY);
        // Baseline: the descent of the line above (the mark price delta when it is shown,
        // otherwise the ping), then one ADL ascent further down, plus the gap and 4 pixels.
        var textBaseline = (ShouldRenderMarkPriceDelta(domViewModel)
            ? _alertsTextSY + _adlBaseFontMetrics.Descent // under mark price delta
            : _marketDataPingSY + _adlBaseFontMetrics.Descent) // under ping
            - metrics.Ascent + descent + 4f;
        var x = _marketDataPingSX - textWidth * 0.5f;

        canvas.DrawText("ADL", x, textBaseline, font, paint);
        DrawAdlRiskBar(canvas, domViewModel, level, textBaseline, metrics, paint, descent);
    }

    /// <summary>
    /// Draws the balances of asks (top) and bids (bottom) as bars proportional to the larger one.
    /// </summary>
    private void DrawBalances(SKCanvas canvas, DomViewModel domViewModel)
    {
        var symbol = domViewModel.Symbol;
        if (domViewModel.IsPreTradingMode || !domViewModel.UserSettings.ShowBalances || symbol == null)
            return;

        // Balances are taken in dollars or in units, following the effective-volume setting. When
        // both are zero, no bars are drawn.
        var asksBalance = symbol.OrderBook.GetAsksBalances(domViewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars);
        var bidsBalance = symbol.OrderBook.GetBidsBalances(domViewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars);
        var maxBalance = Math.Max(asksBalance, bidsBalance);
        if (maxBalance == 0)
            return;

        // The larger balance fills the area width, and the other scales in proportion, rounded up.
        // Asks 300, bids 100 and width 50 give bars of 50 and ceil(16.67) = 17.
        var areaWidth = Rect.Width;
        DrawBalance(canvas, asksBalance, domViewModel, true,
            (int)Math.Ceiling((decimal)asksBalance * (decimal)areaWidth / maxBalance));
        DrawBalance(canvas, bidsBalance, domViewModel, false,
            (int)Math.Ceiling((decimal)bidsBalance * (decimal)areaWidth / maxBalance));
    }

    private void DrawBalance(SKCanvas canvas, long balance, DomViewModel domViewModel, bool isAsks, int width)
    {
        if (balance <= 0)
            return;

        var paint = _markerLimOrderTextPaint;
        if (paint == null)
            return;

        // Row height comes from the cap height plus padding. If a quote row is at least that tall,
        // the quote row height and the configured row padding are used instead.
        var padding = (float)Math.Ceiling((paint.FontSpacing - paint.FontMetrics.CapHeight) / 2f);
        var height = padding * 2f + paint.FontMetrics.CapHeight;
        if (domViewModel.QuoteElementHeight >= height)
        {
            padding = ProgramCore.ConfigManager.DOM.RowPadding;
            height = domViewModel.QuoteElementHeight;
        }

        // Asks use the negative-balance paint and bids the positive-balance paint.
        var backgroundPaint = isAsks ? _dealTradeForeSKPaint : _dealTradeBackSKPaint;
        var topTradeBarHeight = domViewModel.HasPosition && !ProgramCore.ConfigManager.DOM.DisplayBottomTradeStats ? DomViewModel.PositionHeight : 0;
        var bottomTradeBarHeight = domViewModel.HasPosition && ProgramCore.ConfigManager.DOM.DisplayBottomTradeStats ? DomViewModel.PositionHeight : 0;
        // The asks bar sits at the top, below a top position bar, and the bids bar at the bottom,
        // above a bottom bar. Each bar ends 2 pixels before the right edge and grows to the left.
        var top = isAsks ? Rect.Top + topTradeBarHeight : Rect.Bottom - height - bottomTradeBarHeight;
        var rect = new SKRect(Rect.Right - width, top, Rect.Right - 2f, top + height);
        canvas.DrawRect(rect, backgroundPaint);
        rect = new SKRect(rect.Left - 5f, rect.Top, rect.Right, rect.Bottom);

        var symbol = domViewModel.Symbol;
        var textPaint = _lifetimeMarkerPaint;
        if (symbol != null && textPaint != null)
        {
            // The value text is drawn right-aligned at the bar's right end, prefixed with '$ ' in
            // dollar mode.
            var text = TextUtility.ValueToText(balance, symbol.StepSizeCount, domViewModel.UserSettings.GeneralConfig.MinimizeVolume, 0, false, 0);
            if (domViewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars)
                text = "$ " + text;

            var offset = rect.Width - TextBlobCache.MeasureText(text, textPaint);
            TextBlobCache.DrawText(canvas, text, rect.Left + offset, rect.Bottom - padding, textPaint, textPaint.TextAlign);
        }
    }

    /// <summary>
    /// Builds the cached background: the area fill, the position's trade stats, the cluster grid
    /// and levels, the deal feed with its shift animation and deal line, the sub-area backgrounds
    /// and the order markers. When none of its inputs changed, it returns without adding commands.
    /// </summary>
    protected override void InternalBuildBackground(ref List<IRenderCommand> res, IRenderOptions options)
    {
        var viewModel = DomParent.ViewModel;
        if (viewModel is null || DomParent.ClusterDealsArea is null)
            return;
        if (options is not DomRenderOptions domOptions)
            return;
        if (!domOptions.IsSubscribed && !domOptions.IsPreTrading)
            return;

        // The row count and the window position of the deals buffer decide which elements are
        // read, starting from the newest at maxRow.
        var dealsPosition = viewModel.DealElements.Position;
        var maxRow = viewModel.DealElements.Length - 1;
        var symbol = domOptions.Symbol;
        var bounds = GetFullBounds();
        var dealsAreaRight = bounds.Right - 2f;
        var row = maxRow;
        var progressiveRow = maxRow;

        var currentLast = viewModel.DealElements.Last();
        var position = viewModel.Position;
        // A snapshot of what the feed and the markers depend on: the order signature, the newest
        // deal's quantity and price range, and the position with its trade count and quantity.
        var content = new DealsAreaContent(
            domOptions.VisualOrdersSignature,
            currentLast?.Quantity ?? 0,
            currentLast?.MinPrice ?? 0,
            currentLast?.MaxPrice ?? 0,
            position,
            position?.Trades.Count ?? 0,
            position?.Quantity ?? 0);
        var comparisonCondition = _lastPosition == dealsPosition
                                  && content == _contentCheck
                                  && viewModel.UserSettings.GeneralConfig.Accuracy == _accuracy
                                  && viewModel.UserSettings.GeneralConfig.MinimizeVolume == _minimizeVolume
                                  && maxRow == _endIndex;
        // A key frame, a change of middle price or a running animation forces a rebuild even when
        // all compared inputs match.
        if (comparisonCondition && !domOptions.IsKeyFrame && !domOptions.IsMiddlePriceChanged
            && !_shiftEngine.IsActive)
        {
            return; // Nothing has changed, use the previous commands cache
        }

        // The number of deals appended since the previous frame drives the feed shift animation.
        var addedCount = viewModel.DealElements.AddedCount;
        // Only growth from an already stored count counts as new deals. A count that goes from 100
        // to 103 gives 3, and the first frame gives 0. The difference is capped at int.MaxValue.
        var freshAdded = _lastAddedCount >= 0 && addedCount > _lastAddedCount
            ? (int)Math.Min(addedCount - _lastAddedCount, int.MaxValue)
            : 0;
        // A shrinking counter means the deals were reset, so the pending shift is dropped.
        if (addedCount < _lastAddedCount)
            _shiftEngine.Reset();
        _lastAddedCount = addedCount;

        _contentCheck = content;
        // The visual order change is marked as handled by this rebuild, which draws the orders at
        // its end.
        domOptions.IsVisualOrdersChanged = false;
        // When volume minimizing or accuracy changes, every element's cached text is cleared and
        // the element is flagged for refresh, because its text depends on both settings.
        if (viewModel.UserSettings.GeneralConfig.MinimizeVolume != _minimizeVolume
            || viewModel.UserSettings.GeneralConfig.Accuracy != _accuracy)
        {
            viewModel.DealElements.DoActionAll(static element =>
            {
                if (element is not null)
                {
                    element.Text = string.Empty;
                    element.NeedUpdate = true;
                }
            });

            _minimizeVolume = viewModel.UserSettings.GeneralConfig.MinimizeVolume;
            _accuracy = viewModel.UserSettings.GeneralConfig.Accuracy;
        }

        // The area fill comes first, so everything after it draws on top.
        DrawRectCommand.Add(res, Rect, _areaSkPaint);

        // Trade stats are added right after the fill, so they sit below the feed.
        UpdateTradeStats(ref res, domOptions, viewModel);

        _lastPosition = dealsPosition;
        _endIndex = maxRow;
        // An upper bound on how many elements fit across the width at the minimum radius, capped
        // at the row count. Width 200 and radius 10 give 21; with maxRow 15 it becomes 16. It only
        // pre-sizes the point list.
        var maxCount = (int)bounds.Width / viewModel.DealsSettings.MinRadius + 1;
        if (maxCount >= maxRow)
            maxCount = maxRow + 1;

        // Draw static data on bottom layer
        DomParent.ClusterDealsArea?.DrawGrid(ref res, domOptions, bounds);
        // Static layers come before the feed, so the deals draw over the grid and the levels.
        DomParent.ClusterDealsArea?.DrawLevels(ref res, domOptions, DomParent.ClusterDealsArea.GetFullBounds(),
            inInteraction: false, drawIcon: true);

        // Threshold for hiding text: the larger of the volume and deal hide limits, in dollars or
        // in units.
        var textEffectiveForDollars = viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars
            ? Math.Max(viewModel.UserSettings.DealsConfig.MinVolumeToHideVolumesInUSDLong, (decimal)viewModel.UserSettings.DealsConfig.MinVolumeToHideDealsInUSDLong)
            : (decimal)Math.Max(viewModel.UserSettings.DealsConfig.MinVolumeToHideVolumesLong, viewModel.UserSettings.DealsConfig.MinVolumeToHideDealsLong);
        var animationCompensation = 0f;
        if (maxRow >= 0)
        {
            var pointsFull = _points;
            pointsFull.Clear();
            pointsFull.EnsureCapacity(maxCount);

            // Layout stops once the running x passes this left limit. While deals shift in, the
            // limit moves one more area width to the left, so more elements are positioned during
            // the shift.
            var xWidth = bounds.Left - viewModel.DealsSettings.MaxSize - _marginBetweenDeals;
            if (freshAdded > 0 || _shiftEngine.IsActive)
                xWidth -= bounds.Width;

            var shiftWidthMin = maxRow;

            // Rows are walked from the newest toward older ones, each element placed to the left
            // of the previous one, starting 2 pixels inside the right edge.
            var tempShiftX = dealsAreaRight;
            float feedAnimationAnchor = -1;
            for (; tempShiftX >= xWidth && row >= 0; row--)
            {
                var element = viewModel.DealElements[row, dealsPosition];
                if (element == null)
                    break;

                // The first row that is not new records how far from the right edge the new deals
                // reach; that distance becomes the animation shift.
                if (feedAnimationAnchor < 0 && row <= maxRow - freshAdded)
                    feedAnimationAnchor = dealsAreaRight - tempShiftX;

                // The hidden-text state, the refresh and the visibility are updated before
                // element.Bounds is read below.
                element.IsLastDrawingTextHidden = IsQuantityBellowAccuracy(element, textEffectiveForDollars, viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars);
                element.RefreshElement(domOptions, viewModel);
                element.Visible = !IsQuantityBellowThreshold(element, viewModel.UserSettings.DealsConfig, viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars);

                var y = viewModel.PriceToY(domOptions.MiddlePrice, domOptions.ScalePrice, element.MinPrice, domOptions.MiddleY);

                progressiveRow = row;
                var elementRect = element.Bounds;
                var hiddenText = element.IsLastDrawingTextHidden;
                // Aggregated elements span their price range, (MaxPrice - MinPrice) / ScalePrice +
                // 1 rows, at least one row. A range of 30 at scale 10 gives 4 rows, or 56 pixels
                // at a 14-pixel row, with the bottom half a row below the minimum price's y.
                if (element.Aggregated && symbol != null)
                {
                    var bottomEdge = y + viewModel.QuoteElementHalfHeight;
                    var offset = (element.MaxPrice - element.MinPrice) / domOptions.ScalePrice + 1;
                    offset *= viewModel.QuoteElementHeight;
                    elementRect = new SKRect(elementRect.Left, bottomEdge - Math.Max(offset, (long)viewModel.QuoteElementHeight), elementRect.Right, bottomEdge);
                    if (hiddenText)
                    {
                        var r = -viewModel.QuoteTextHiddenElementHeight;
                        elementRect = new SKRect(r, elementRect.Top, 0, elementRect.Bottom);
                    }
                }
                else if (element.IsLastDrawingTextHidden)
                {
                    var r = -viewModel.QuoteElementHeight;
                    elementRect = new SKRect(r, elementRect.MidY - viewModel.QuoteElementHalfHeight, 0,
                        elementRect.MidY - viewModel.QuoteElementHalfHeight + viewModel.QuoteElementHeight);
                    if (hiddenText)
                        elementRect = new SKRect(-viewModel.QuoteTextHiddenElementHeight, elementRect.MidY - viewModel.QuoteTextHiddenElementHalfHeight, 0, elementRect.MidY + viewModel.QuoteTextHiddenElementHalfHeight);
                }

                // From the second element on, x moves right by a fraction of this element's width,
                // so neighbours overlap. With text, the fraction is 0.5 - textWidth / (2 * width):
                // width 20 and text 10 give ceil(5) = 5. With hidden text it is 0.5 for aggregated
                // elements and 0.65 for the others.
                if (pointsFull.Count > 0)
                {
                    var valueModifier = 0f;
                    if (!element.IsLastDrawingTextHidden)
                    {
                        var textWidth = viewModel.SimpleMeasureText(element.Text, true, true);
                        valueModifier = 0.5f - (textWidth / (2f * elementRect.Width));
                    }
                    else if (row != shiftWidthMin)
                    {
                        valueModifier = element.Aggregated ? _notAggregatedDealTextAnchor : _aggregatedDealTextAnchor;
                    }

                    var shift = (int)Math.Ceiling(elementRect.Width * valueModifier);
                    tempShiftX += shift;
                }

                // Shift is the element's anchor. The deal-line point sits to the left of it by the
                // rect's mid x plus its width.
                element.Shift = new SKPoint(tempShiftX, y);
                pointsFull.Add(new Point(element.Shift.X - elementRect.MidX - elementRect.Width, element.Shift.Y));

                // The next, older element starts one full rounded-up width further left.
                tempShiftX -= (int)Math.Ceiling(elementRect.Width);
            }

            // New deals start a shift by the width they occupy, or by the whole laid-out width
            // when every laid-out row was new. Get returns the current offset, which is rounded to
            // whole pixels.
            var nowTicks = Stopwatch.GetTimestamp();
            if (freshAdded > 0)
                _shiftEngine.Add(feedAnimationAnchor < 0 ? dealsAreaRight - tempShiftX : feedAnimationAnchor, bounds.Width, nowTicks);

            animationCompensation = (float)Math.Round(_shiftEngine.Get(nowTicks), MidpointRounding.AwayFromZero);
            // The feed and the deal line are translated together by the animation offset, which is
            // undone after the last element.
            if (animationCompensation != 0)
                TranslateCommand.Add(res, animationCompensation, 0);

            // The deal line joins the points in layout order, newest to oldest, as a 1-pixel
            // stroke in the configured color.
            if (domOptions.ShowDealsLine)
                DrawPathCommand.Add(res, pointsFull, RenderInfo.GetDrawSkPaint(viewModel, viewModel.RenderSettings.LineDealColor, 1, 0, true));

            if (progressiveRow < 0)
                progressiveRow = 0;

            // Elements are drawn from oldest to newest, so newer deals paint over older ones.
            // Elements below the hide threshold are skipped here but still took space in the
            // layout.
            for (row = progressiveRow; row <= maxRow; row++)
            {
                var element = viewModel.DealElements[row, dealsPosition];
                if (element == null)
                    break;
                if (!element.Visible)
                    continue;
                var hiddenText = element.IsLastDrawingTextHidden;

                SKPaint paint;
                SKPaint fill;
                if (element.OrderSide == OrderSide.Buy)
                {
                    paint = _buyDealBorderSkPaint;
                    fill = _aggressiveBuySkPaint;
                }
                else
                {
                    paint = _sellDealBorderSkPaint;
                    fill = _aggressiveSellSkPaint;
                }

                // Each element draws in coordinates relative to its Shift, and the translation is
                // reversed after it.
                TranslateCommand.Add(res, element.Shift.X, element.Shift.Y);
                if (element.Aggregated)
                {
                    var rect = element.Bounds;
                    // The same price-range height as in the layout pass, with the bar's bottom
                    // half a row below the anchor.
                    var offset = (element.MaxPrice - element.MinPrice) / domOptions.ScalePrice + 1;
                    offset *= viewModel.QuoteElementHeight;
                    offset = Math.Max(offset, (long)viewModel.QuoteElementHeight);

                    rect = new SKRect(rect.Left, viewModel.QuoteElementHalfHeight - offset, rect.Right, viewModel.QuoteElementHalfHeight);
                    if (hiddenText)
                    {
                        var r = -viewModel.QuoteTextHiddenElementHeight;
                        rect = new SKRect(r, rect.Top, 0, rect.Bottom);
                    }

                    // Edges are rounded and pushed outward by half a pixel, so the 1-pixel border
                    // strokes fall on pixel centers.
                    rect = new SKRect(
                        (float)Math.Round(rect.Left, MidpointRounding.ToEven) - 0.5f,
                        (float)Math.Round(rect.Top, MidpointRounding.ToEven) - 0.5f,
                        (float)Math.Round(rect.Right, MidpointRounding.ToEven) + 0.5f,
                        (float)Math.Round(rect.Bottom, MidpointRounding.ToEven) + 0.5f
                    );

                    // The oval-print mode draws the bar as a round rectangle with radius 112,
                    // which Skia reduces to fit the rectangle, giving rounded ends. Fill first,
                    // then the border.
                    if (domOptions.ShowOvalPrints)
                    {
                        DrawRoundRectCommand.Add(res, rect, 112f, fill);
                        DrawRoundRectCommand.Add(res, rect, 112f, paint);
                    }
                    else
                    {
                        DrawRectCommand.Add(res, rect, fill);
                        DrawRectCommand.Add(res, rect, paint);
                    }

                    if (!string.IsNullOrEmpty(element.Text) && !hiddenText)
                    {
                        // The text is centered horizontally, and its cap height is centered
                        // vertically inside the bar.
                        var textCenteringHMod = (rect.Width - TextBlobCache.MeasureText(element.Text, _markerLimOrderTextPaint)) / 2;
                        var textCenteringVMod = (float)Math.Ceiling((rect.Height - _markerLimOrderTextPaint.FontMetrics.CapHeight) / 2f);
                        DrawTextCommand.Add(res, element.Text, rect.Left + textCenteringHMod, rect.Bottom - textCenteringVMod, _markerLimOrderTextPaint, false);
                    }
                }
                else
                {
                    var rect2M8 = element.Bounds;
                    // An element with hidden text shrinks to a small oval left of the anchor and
                    // skips the half-pixel alignment.
                    rect2M8 = hiddenText ?
                        new SKRect(-viewModel.QuoteTextHiddenElementHeight, rect2M8.MidY - viewModel.QuoteTextHiddenElementHalfHeight, 0, rect2M8.MidY + viewModel.QuoteTextHiddenElementHalfHeight) :
                        new SKRect(
                            (float)Math.Round(rect2M8.Left, MidpointRounding.ToEven) - 0.5f,
                            (float)Math.Round(rect2M8.Top, MidpointRounding.ToEven) - 0.5f,
                            (float)Math.Round(rect2M8.Right, MidpointRounding.ToEven) + 0.5f,
                            (float)Math.Round(rect2M8.Bottom, MidpointRounding.ToEven) + 0.5f
                    );
                    DrawOvalCommand.Add(res, rect2M8, fill);
                    DrawOvalCommand.Add(res, rect2M8, paint);
                    if (!string.IsNullOrEmpty(element.Text) && !hiddenText)
                    {
                        var textCenteringVMod = (float)Math.Ceiling((rect2M8.Height - _markerLimOrderTextPaint.FontMetrics.CapHeight) / 2f);
                        var textCenteringHMod = (rect2M8.Width - TextBlobCache.MeasureText(element.Text, _markerLimOrderTextPaint)) / 2;
                        DrawTextCommand.Add(res, element.Text, rect2M8.Left + textCenteringHMod, rect2M8.Bottom - textCenteringVMod, _markerLimOrderTextPaint, false);
                    }
                }

                TranslateCommand.Add(res, -element.Shift.X, -element.Shift.Y);
            }

            // The feed translation is undone, so the sub-area and marker commands that follow are
            // not shifted.
            if (animationCompensation != 0)
                TranslateCommand.Add(res, -animationCompensation, 0);
        }

        // Keeps the shift animation running.
        if (_shiftEngine.IsActive)
            DomParent.UpdateBackground();

        // Sub-area backgrounds and order markers come after the feed, so they draw on top of it.
        for (var i = 0; i < SubAreas.Count; i++)
            SubAreas[i].BuildBackground(ref res, domOptions);
        DrawVisualOrders(ref res, domOptions);
    }

    protected override void OnUpdateBounds()
    {
        // The buttons depend on the new bounds, so they are laid out after the base update. Volume
        // buttons go first, because that pass may recreate the control buttons.
        base.OnUpdateBounds();
        UpdateVolumeButtons();
        UpdateControlButtons();
    }

    /// <summary>
    /// Builds the middle layer: sub-areas, the control block background in crypto mode, the funding
    /// line, the volume buttons or the preview title tab, the control button frames and the
    /// interactive cluster levels. Exceptions are logged.
    /// </summary>
    protected override void InternalBuildMiddle(ref List<IRenderCommand> res, IRenderOptions options)
    {
        try
        {
            var domViewModel = DomParent.ViewModel;
            if (options is not DomRenderOptions domOptions)
                return;
            if (domViewModel is null || DomParent.ClusterDealsArea is null)
                return;
            if (!domOptions.IsSubscribed && !domOptions.IsPreTrading)
                return;

            for (var i = 0; i < SubAreas.Count; i++)
                SubAreas[i].BuildMiddle(ref res, domOptions);

            // In crypto mode the control block gets a rounded background in the area color,
            // matching the rectangle cut out of the SL/TP clip.
            if (DomViewModel.IsCryptoMode)
                DrawRoundRectCommand.Add(res, _controlButtonsRect, domViewModel.RenderSettings.ControlButtonRound,
                    _areaSkPaint);

            var fullBounds = GetFullBounds();
            // The funding line spans the full bounds, not just the visible rect.
            DrawFundingLevel(ref res, fullBounds, domOptions);

            if (!domViewModel.IsConnectionPreviewMode)
            {
                // A plain area-colored block under the volume buttons, the same rectangle that
                // DrawSlTpPnl cuts out.
                if (VolumeButtons.Count > 0)
                    DrawRectCommand.Add(res, _volumeButtonsRect, _areaSkPaint);
                for (var i = 0; i < VolumeButtons.Count; i++)
                    VolumeButtons[i].BuildFrame(ref res);
                if (DomViewModel.IsPropMode)
                    PropBuyingPowerIndicator.BuildFrame(ref res);
            }
            else
            {
                // The preview tab uses a fixed light gray background with dark 11-pixel text,
                // independent of the theme colors.
                var tabBackPaint = RenderInfo.GetFillPaint(domViewModel, new SKColor(205, 205, 205), true);
                var tabForegroundSkPaint = RenderInfo.GetTextSkPaint(domViewModel, new SKColor(24, 24, 24), 11,
                    domViewModel.ControlButtonTypeFace, domViewModel.ControlButtonTypeFaceFamilyName);
                DrawRoundRectCommand.Add(res, _mdTitleRect, domViewModel.RenderSettings.VolumeButtonRoundX,
                    domViewModel.RenderSettings.VolumeButtonRoundY, tabBackPaint);
                DrawTextCommand.Add(res, MDTitle, _mdTitleRect.Left + domViewModel.RenderSettings.VolumeButtonPaddingX,
                    _mdTitleRect.Bottom - (float)Math.Ceiling((_mdTitleRect.Height - tabForegroundSkPaint.TextSize) / 2),
                    tabForegroundSkPaint, false);
            }

            TeamAlertButton.BuildFrame(ref res);
            LeverageButton.BuildFrame(ref res);
            SettingsButton.BuildFrame(ref res);
            TimeFrameButton.BuildFrame(ref res);
            ScaleButton.BuildFrame(ref res);
            if (DomViewModel.IsPropMode)
                PropPriceStepButton.BuildFrame(ref res);
            PingButton.BuildFrame(ref res);
            RefreshButton.BuildFrame(ref res);

            // Updates the window's position flag from the latest options; missing options count as
            // no position.
            DomParent.HasPosition = DomParent.Options?.HasPosition == true;

            // Levels are drawn again in this layer with inInteraction set, unlike the background
            // pass, which draws them with it cleared.
            General.ClusterDealsArea.DrawCreatingSubLevel(ref res, domOptions, domViewModel, fullBounds);
            DomParent.ClusterDealsArea.DrawLevels(ref res, domOptions, fullBounds, inInteraction: true, drawIcon: true);

            base.InternalBuildMiddle(ref res, domOptions);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.RenderError, ex);
        }
    }

    protected override IMouseInteractionObject InternalHover(Point cursorLocation)
    {
        // Markers are hit-tested before cancel crosses, so a point inside both resolves to a drag.
        // GetMarkerOrders returns a copy made under the lock, so no lock is held while iterating.
        foreach (var (order, bounds) in GetMarkerOrders())
        {
            SKRect order3;

            // Regions of non-SL/TP orders span the drag strip measured from the area's right edge;
            // SL/TP regions use their stored stack bounds.
            if ((order.Types & (VisualOrderType.StopLoss | VisualOrderType.TakeProfit)) == 0)
            {
                var width = GetDragAreaWidth(order);
                order3 = new SKRect(Rect.Right - width, bounds.Top, Rect.Right, bounds.Bottom);
            }
            else
            {
                order3 = bounds;
            }

            if (order3.Contains((float)cursorLocation.X, (float)cursorLocation.Y))
            {
                OrderButton ??= CreateOrderButton(DomParent.ViewModel);
                OrderButton.IsDrag = true;
                OrderButton.Rect = order3;
                return OrderButton;
            }
        }

        // The cross region uses the same drag-strip width measured from the right edge. IsDrag is
        // false here.
        foreach (var (order, bounds) in GetCancelationOrders())
        {
            var width = GetDragAreaWidth(order);
            var order2 = new SKRect(Rect.Right - width, bounds.Top, Rect.Right, bounds.Bottom);
            if (order2.Contains((float)cursorLocation.X, (float)cursorLocation.Y))
            {
                OrderButton ??= CreateOrderButton(DomParent.ViewModel);
                OrderButton.IsDrag = false;
                OrderButton.Rect = order2;
                return OrderButton;
            }
        }

        // The button exists even when nothing is hit, and its null Rect signals that no order
        // region is under the cursor.
        OrderButton ??= CreateOrderButton(DomParent.ViewModel);
        OrderButton.Rect = null;
        return this;
    }

    protected override bool InternalDouble(KeyModifiers modifiers, PointerPoint pos)
    {
        // A double click is ignored without a view model, in pre-trading mode, when double clicks
        // are blocked, when the left button is not pressed, or when the option is disabled.
        if (DomParent.ViewModel == null || DomParent.ViewModel.IsPreTradingMode || DomViewModel.IsBlockedDoubleClick || !pos.Properties.IsLeftButtonPressed ||
            !ProgramCore.ConfigManager.DOM.EnableDoubleClickClustersHide)
            return false;

        // All other clusters should be closed in order to correctly enlarge the cluster being clicked.
        if (Parent != null)
        {
            foreach (var doubled in Parent.SubAreas)
            {
                if (doubled != this)
                    doubled.IsExpandedArea = false;
            }
        }

        IsExpandedArea = !IsExpandedArea; // Open/close current area
        // The parent runs its layout again, so the new expansion states take effect.
        Parent?.UpdateBounds();
        return true;
    }

    protected override bool InternalMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        var domViewModel = DomParent.ViewModel;
        if (domViewModel == null)
            return false;

        // A press that closes an open popup goes no further and is not consumed.
        if (domViewModel.ChangeTimeFramePopupVisibility(false) ||
            domViewModel.ChangeScalePopupVisibility(false) ||
            domViewModel.ChangeLeveragesPopupVisibility(false))
        {
            return false;
        }

        // Children such as the buttons get the press before order dragging, the context menu and
        // level handling.
        if (base.InternalMouseDown(modifiers, pos))
            return true;

        var mousePoint = pos;
        var fullBounds = GetFullBounds();
        // Presses outside the full bounds are ignored.
        if (!fullBounds.Contains((float)mousePoint.Position.X, (float)mousePoint.Position.Y))
            return false;

        // A press on an order's marker here (an SL/TP label) grabs it, as the quotes area's press
        // grabs its own; elsewhere the press goes on.
        if (DomParent.RootArea.ProcessDragOrder(new Dictionary<int, VisualOrder>(domViewModel.VisualOrders), mousePoint, modifiers, Rect.Right, this))
            return true;

        // A right click opens this area's context menu at the pointer position.
        if (UserControlUtility.IsRightButtonClicked(mousePoint, modifiers))
        {
            var contextMenu = GetContextMenu();
            domViewModel.ShowContextMenu(contextMenu, mousePoint.Position);
            return true;
        }

        // A left press on a price level goes to the level processor, as the last handler.
        if (mousePoint.Properties.IsLeftButtonPressed && PriceLevelVisualProcessor.ProcessMouseDown(domViewModel, mousePoint, false))
            return true;

        return false;
    }

    protected override bool InternalEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        // In wheel volume mode, entering the area asks the view model to refresh its middle layer.
        if (DomViewModel.AdjustVolumesByMouseWheelMode)
            DomParent.ViewModel?.UpdateMiddle();

        return base.InternalEnter(modifiers, pos);
    }

    /// <summary>
    /// Whether the deal volume is too small for its text to be shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsQuantityBellowAccuracy(DealElement dealElement, decimal viewAccuracy, bool isEffectiveForDollars)
    {
        // Uses <=, so a quantity equal to the threshold hides its text. IsQuantityBellowThreshold
        // uses < and hides the whole element.
        return !isEffectiveForDollars
            ? dealElement.Quantity <= viewAccuracy
            : dealElement.QuantityInUSD <= viewAccuracy;
    }

    /// <summary>
    /// Quantity hiding threshold
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsQuantityBellowThreshold(DealElement dealElement, DealsConfig config, bool isEffectiveForDollars)
    {
        return !isEffectiveForDollars
            ? dealElement.Quantity < config.MinVolumeToHideDealsLong
            : dealElement.QuantityInUSD < config.MinVolumeToHideDealsInUSDLong;
    }

    private static bool ShouldRenderAdlIndicator(DomViewModel domViewModel, out byte level)
    {
        level = 0;
        var symbol = domViewModel.Symbol;
        var position = domViewModel.Position;
        // Only futures with a known ADL level qualify, and only when the indicator is enabled in
        // the DOM config.
        if (symbol is not { Type: SymbolType.Future } || position?.AdlRiskLevel is null)
            return false;

        if (!ProgramCore.ConfigManager.DOM.ShowAdlIndicator)
            return false;

        // The level is capped at 5 to match the five ticks of the risk bar.
        level = Math.Min(position.AdlRiskLevel.Value, (byte)5);
        return true;
    }

    private static SKFont CreateControlButtonFont(DomViewModel domViewModel) => new(domViewModel.ControlButtonTypeFace, 11)
    {
        Edging = SKFontEdging.Antialias
    };

    private static SKPaint GetSlTpPnlTextSKPaint(DomViewModel domViewModel, Color color) => RenderInfo.GetTextSkPaint(
        domViewModel, color, domViewModel.QuoteVolumeFontMeasure.TextSize, domViewModel.NormalTypeFace,
        domViewModel.NormalTypeFaceFamilyName);

    /// <summary>
    /// Rebuilds every text paint and the marker widths from the quote font. It must run after the
    /// control buttons exist, because it refreshes LeverageButton's paints.
    /// </summary>
    private void InitSlTpPnlTextSKPaints(DomViewModel domViewModel)
    {
        _markerLimOrderTextPaint = RenderInfo.GetTextSkPaint(domViewModel,
            domViewModel.RenderSettings.DealsFontColor,
            domViewModel.QuoteVolumeFontMeasure.TextSize, domViewModel.SemiBoldTypeFace,
            domViewModel.SemiBoldTypeFaceFamilyName);

        _lifetimeMarkerPaint = RenderInfo.GetTextSkPaint(domViewModel,
            domViewModel.RenderSettings.BalanceForegroundColor,
            domViewModel.QuoteVolumeFontMeasure.TextSize, domViewModel.SemiBoldTypeFace,
            domViewModel.SemiBoldTypeFaceFamilyName);

        _slTpPnlMarkerTextPaint = RenderInfo.GetTextSkPaint(domViewModel,
            domViewModel.RenderSettings.TradeForegroundColor,
            domViewModel.QuoteVolumeFontMeasure.TextSize, domViewModel.NormalTypeFace,
            domViewModel.NormalTypeFaceFamilyName);

        _foreSkPaint = RenderInfo.GetTextSkPaint(domViewModel,
            domViewModel.RenderSettings.QuotesBaseFontColor,
            domViewModel.QuoteVolumeFontMeasure.TextSize, domViewModel.NormalTypeFace,
            domViewModel.NormalTypeFaceFamilyName);

        _marketDataPingSkPaint = RenderInfo.GetTextSkPaint(domViewModel,
            domViewModel.RenderSettings.MarketDataPingForeground, 11, domViewModel.ControlButtonTypeFace, domViewModel.ControlButtonTypeFaceFamilyName);

        _markPriceDeltaSKPaint = RenderInfo.GetTextSkPaint(domViewModel,
            domViewModel.RenderSettings.MarkPriceDeltaTextColor, 11, domViewModel.ControlButtonTypeFace, domViewModel.ControlButtonTypeFaceFamilyName);

        _adlRisk1SkPaint = RenderInfo.GetTextSkPaint(domViewModel,
            domViewModel.RenderSettings.AdlRisk1Color, 11, domViewModel.ControlButtonTypeFace,
            domViewModel.ControlButtonTypeFaceFamilyName);

        _adlRisk2SkPaint = RenderInfo.GetTextSkPaint(domViewModel,
            domViewModel.RenderSettings.AdlRisk2Color, 11, domViewModel.ControlButtonTypeFace,
            domViewModel.ControlButtonTypeFaceFamilyName);

        _adlEmptySkPaint = RenderInfo.GetFillPaint(domViewModel,
            domViewModel.RenderSettings.AdlEmptyScaleColor, false);
        // The ADL fonts depend on the ADL and ping paints created just above.
        SetAdlTextPaints(domViewModel);

        // Each marker width is its label's width plus a tenth of the row height, rounded up. GTD
        // markers use '99:59' as their label for measuring.
        var markerWidth = domViewModel.QuoteElementHeight / 10f;
        _normalLevelWidth = (float)Math.Ceiling(markerWidth + _foreSkPaint.MeasureText("S"));
        _stopLossMarkerLevelWidth = (float)Math.Ceiling(markerWidth +
                                                        _foreSkPaint.MeasureText(EnumExtension.GetDescription(VisualOrderType.StopLoss)));
        _takeProfitMarkerLevelWidth = (float)Math.Ceiling(markerWidth
            + _foreSkPaint.MeasureText(EnumExtension.GetDescription(VisualOrderType.TakeProfit)));
        _lifetimeGtdWidth = (float)Math.Ceiling(markerWidth + _foreSkPaint.MeasureText("99:59"));
        _triggerMarkerLevelWidth = (float)Math.Ceiling(markerWidth +
                                      DrawTextExtraGlyphCommand.MeasureText("T↑", _foreSkPaint));
        _marginLineWidth = Math.Max(_normalLevelWidth, Math.Max(_stopLossMarkerLevelWidth, _takeProfitMarkerLevelWidth));

        _buyDealBorderSkPaint = RenderInfo.GetDrawSkPaint(domViewModel,
            domViewModel.RenderSettings.BuyDealBorderColor, 1, 0, true);

        _sellDealBorderSkPaint = RenderInfo.GetDrawSkPaint(domViewModel,
            domViewModel.RenderSettings.SellDealBorderColor, 1, 0, true);

        _aggressiveBuySkPaint = RenderInfo.GetFillPaint(domViewModel,
            domViewModel.RenderSettings.AggressiveBuyColor);

        _aggressiveSellSkPaint = RenderInfo.GetFillPaint(domViewModel,
            domViewModel.RenderSettings.AggressiveSellColor);

        // The leverage button's text paints follow the same font and color change.
        LeverageButton.UpdateTextSKPaints();

        // The funding line is a solid 1-pixel stroke, and its text uses the quote font size.
        _fundingLevelSkPaint = RenderInfo.GetDrawSkPaint(domViewModel,
         domViewModel.RenderSettings.FundingLevelColor, 1, 0, true, new DashStyleModel(TradeApp.Core.Enums.DashStyle.Solid));
        _fundingTextSkPaint = RenderInfo.GetTextSkPaint(domViewModel,
            domViewModel.RenderSettings.FundingTextColor, domViewModel.QuoteVolumeFontMeasure.TextSize, domViewModel.NormalTypeFace, domViewModel.NormalTypeFaceFamilyName
        );
    }

    /// <summary>
    /// Draws five ticks, each 3 pixels high with 2-pixel gaps, spanning at least 38 pixels and
    /// centered on the ping column. The first `level` ticks use the risk paint and the rest the
    /// empty paint. At a width of 38 each tick is ceil(7.6) - 2 = 6 pixels, for a total of 5 * 6 +
    /// 4 * 2 = 38.
    /// </summary>
    private void DrawAdlRiskBar(SKCanvas canvas, DomViewModel domViewModel, byte level, float textBaseline,
        SKFontMetrics metrics, SKPaint paint, float descent)
    {
        const int ticks = 5;
        const float tickHeight = 3f;

        var scaleWidth = Math.Max(38f, (float)domViewModel.RenderSettings.ControlButtonWidth);
        var tickWidth = Math.Max(1f, (float)Math.Ceiling(scaleWidth / ticks) - 2f);
        var totalWidth = ticks * tickWidth + (ticks - 1) * 2f;
        var startX = (float)Math.Round(_marketDataPingSX - totalWidth * 0.5f, MidpointRounding.ToEven);
        // The bar's top sits below the label's descent by the same gap that separates the label
        // from the line above.
        var y = (float)Math.Round(textBaseline + metrics.Descent + descent, MidpointRounding.ToEven);

        for (var i = 0; i < ticks; i++)
        {
            var x = startX + (i * (tickWidth + 2f));
            var tickPaint = i < level ? paint : _adlEmptySkPaint;
            canvas.DrawRect(new SKRect(x, y, x + tickWidth, y + tickHeight), tickPaint);
        }
    }

    private void SetAdlTextPaints(DomViewModel domViewModel)
    {
        var normalPaint = _adlRisk1SkPaint;
        var emphasizedPaint = _adlRisk2SkPaint;
        // Without the ADL and ping paints, the fonts are set to null, and DrawAdlIndicator then
        // draws nothing.
        if (_marketDataPingSkPaint is null || normalPaint is null || emphasizedPaint is null)
        {
            _adlBaseTextFont = null;
            _adlRisk1TextFont = null;
            _adlRisk2TextFont = null;
            return;
        }

        // Three 11-pixel antialiased fonts are created. Their metrics and the 'ADL' width under
        // each paint are stored before the fields are assigned.
        var adlBaseTextFont = CreateControlButtonFont(domViewModel);
        var adlRisk1TextFont = CreateControlButtonFont(domViewModel);
        var adlRisk2TextFont = CreateControlButtonFont(domViewModel);
        adlBaseTextFont.GetFontMetrics(out _adlBaseFontMetrics);
        adlRisk1TextFont.GetFontMetrics(out _adlRisk1FontMetrics);
        adlRisk2TextFont.GetFontMetrics(out _adlRisk2FontMetrics);
        _adlRisk1TextWidth = normalPaint.MeasureText("ADL");
        _adlRisk2TextWidth = emphasizedPaint.MeasureText("ADL");
        _adlBaseTextFont = adlBaseTextFont;
        _adlRisk1TextFont = adlRisk1TextFont;
        _adlRisk2TextFont = adlRisk2TextFont;
    }

    public override void Dispose()
    {
        // After the base disposal, frees the cross and clip paths, the ADL fonts, three of the
        // control buttons, disposable border elements and the volume buttons.
        base.Dispose();

        _crossPath?.Dispose();
        SlTpPnlPath.Dispose();
        // _crossPath is set to null after disposal; SlTpPnlPath is readonly and is only disposed.
        _crossPath = null;

        DisposeAdlTextFonts();
        TimeFrameButton.Dispose();
        ScaleButton.Dispose();
        SettingsButton.Dispose();

        foreach (var border in InteractiveElements[OrderInteractions.Border])
            (border as IDisposable)?.Dispose();

        foreach (var element in VolumeButtons)
            element.Dispose();
    }

    private void DisposeAdlTextFonts()
    {
        _adlBaseTextFont?.Dispose();
        _adlRisk1TextFont?.Dispose();
        _adlRisk2TextFont?.Dispose();

        _adlBaseTextFont = null;
        _adlRisk1TextFont = null;
        _adlRisk2TextFont = null;
    }

    /// <summary>
    /// Unit volumes are converted to real quantities before the rows are drawn.
    /// </summary>
    private void DrawTradeStats(ref List<IRenderCommand> res, DomViewModel viewmodel, DomRenderOptions options, Dictionary<int, long> volumes)
        => DrawTradeStatsRows(res, viewmodel, volumes.Select(x => (x.Key, viewmodel.Symbol.GetRealQuantity(x.Value))));

    private void DrawTradeStats(ref List<IRenderCommand> res, DomViewModel viewmodel, DomRenderOptions options, Dictionary<int, decimal> volumes)
        => DrawTradeStatsRows(res, viewmodel, volumes.Select(x => (x.Key, x.Value)));

    /// <summary>
    /// The position's net volume (sells negative) of each price row, right-aligned in the deals
    /// area on the row's middle line; rows that net to zero show nothing.
    /// </summary>
    private void DrawTradeStatsRows(List<IRenderCommand> res, DomViewModel viewmodel, IEnumerable<(int MiddleY, decimal Volume)> rows)
    {
        var paint = RenderInfo.GetTextSkPaint(viewmodel, viewmodel.RenderSettings.DealsFontColor, viewmodel.QuoteVolumeFontMeasure.TextSize,
            viewmodel.SemiBoldTypeFace, viewmodel.SemiBoldTypeFaceFamilyName);
        foreach (var (middleY, volume) in rows)
        {
            // Rows whose volume nets to zero are skipped, so offsetting buys and sells on one row
            // show nothing.
            if (volume == 0)
                continue;

            // Up to eight decimals in invariant culture, with trailing zeros dropped. The text is
            // right-aligned 3 pixels from the edge, with its baseline textSize / 2.8 below the
            // row's middle line.
            var text = volume.ToString("0.########", CultureInfo.InvariantCulture);
            var width = paint.MeasureText(text);
            DrawTextCommand.Add(res, text, Rect.Right - 3 - width, middleY + paint.TextSize / 2.8f, paint);
        }
    }

    /// <summary>
    /// Sums the position's trades per screen row, signed by side: in dollars when both dollar
    /// settings are on, otherwise in raw quantities. Two buys of 5 and 3 whose prices map to the
    /// same y show as 8.
    /// </summary>
    private void UpdateTradeStats(ref List<IRenderCommand> res, DomRenderOptions options, DomViewModel viewmodel)
    {
        var position = viewmodel.Position;
        if (position == null)
            return;

        // ToArray takes a snapshot of the trades before the loop.
        var trades = position.Trades.ToArray();
        var calculateInDollars = viewmodel.UserSettings.GeneralConfig.EffectiveVolumeInDollars && viewmodel.UserSettings.GeneralConfig.OrdersInDollars;
        Dictionary<int, long> priceLevelVolumes = null;
        Dictionary<int, decimal> priceLevelVolumesInDollars = null;

        if (calculateInDollars)
            priceLevelVolumesInDollars = new Dictionary<int, decimal>(trades.Length);
        else
            priceLevelVolumes = new Dictionary<int, long>(trades.Length);
        for (var i = 0; i < trades.Length; i++)
        {
            var trade = trades[i];
            // Only trades on the same side as the first trade are counted.
            if (trade.Side != trades[0].Side) continue;
            var middleY = viewmodel.PriceToY(options.MiddlePrice, options.ScalePrice, trade.Price, options.MiddleY);
            if (calculateInDollars)
            {
                // In dollars, each trade adds its real quantity times its real price, negative for
                // sells: selling 2 at 50 adds -100.
                var price = trade.Symbol.GetRealPrice(trade.Price);
                var quantity = trade.Symbol.GetRealQuantity(trade.Quantity) * (trade.Side == OrderSide.Buy ? 1 : -1);
                quantity *= price;
                // TryAdd stores the first trade of a row, and later trades on the same y add to
                // that value.
                if (!priceLevelVolumesInDollars.TryAdd(middleY, quantity))
                    priceLevelVolumesInDollars[middleY] += quantity;
            }
            else
            {
                var quantity = trade.Quantity;
                quantity *= trade.Side == OrderSide.Buy ? 1 : -1;
                if (!priceLevelVolumes.TryAdd(middleY, quantity))
                    priceLevelVolumes[middleY] += quantity;
            }
        }

        if (calculateInDollars)
            DrawTradeStats(ref res, viewmodel, options, priceLevelVolumesInDollars);
        else if (!calculateInDollars)
            DrawTradeStats(ref res, viewmodel, options, priceLevelVolumes);
    }

    /// <summary>
    /// After a true result, callers can use _markPriceDeltaSKPaint without a null check.
    /// </summary>
    [MemberNotNullWhen(true, nameof(_markPriceDeltaSKPaint))]
    private bool ShouldRenderMarkPriceDelta(DomViewModel domViewModel)
    {
        return domViewModel?.LastRenderOptions is { ShouldRenderMarkPriceDelta: true } renderOptions
            && _markPriceDeltaSKPaint is not null
            && !string.IsNullOrEmpty(renderOptions.MarkPriceDeltaText);
    }

    private Rect GetVolumeButtonsRect()
    {
        // Needs at least one volume button. The first one is the topmost, so its shift is the
        // block's top-left.
        var firstButton = VolumeButtons[0];
        var x = firstButton.Shift.X + firstButton.Bounds.X;
        var y = firstButton.Shift.Y + firstButton.Bounds.Y;
        var width = VolumeButtons.Max(button => button.Bounds.Width);
        // Height is five of the first button's heights plus 8 in prop mode, or plus _sideMarginX
        // otherwise. Width is that of the widest button.
        var height = DomViewModel.IsPropMode ? firstButton.Bounds.Height * 5 + 8 : firstButton.Bounds.Height * 5 + _sideMarginX;
        return new Rect(x, y, width, height);
    }

    private Rect GetControlButtonsRect(int amount)
    {
        // The block starts 3 pixels left of and 4 pixels above the settings button and is 5 pixels
        // wider. Each counted button adds its height plus 3, with 3 more at the end: height 20 and
        // 4 buttons give 95.
        var x = SettingsButton.Shift.X - 3;
        var y = SettingsButton.Shift.Y - 4;
        var width = SettingsButton.Bounds.Width + 5;
        var height = SettingsButton.Bounds.Height * amount + (3 * amount) + 3;

        return new Rect(x, y, width, height);
    }

    /// <summary>
    /// Prop mode gets its own order button variant.
    /// </summary>
    private OrderButton CreateOrderButton(DomViewModel domViewModel) => DomViewModel.IsPropMode
        ? new PropOrderButton(domViewModel)
        : new OrderButton(domViewModel);

    /// <summary>
    /// Places a marker of the given width against the area's right edge, centered on y. When draw
    /// is set, it fills the marker together with the cross square to its left, then centers the
    /// label inside using textWidth. When borders are hidden, it returns an empty rect.
    /// </summary>
    private SKRect DrawMarkerLevel(ref List<IRenderCommand> res, DomViewModel domViewModel, int y, string text,
        float textWidth, float width, Color? color = null, bool draw = true, bool useExtraGlyph = false,
        Color? textColor = null)
    {
        if (domViewModel.RenderSettings.AreaBorderWidth < 1)
            return default;

        // Empty text gives a zero-width level, which leaves a one-pixel rect at the edge after
        // truncation.
        var levelWidth = string.IsNullOrEmpty(text) ? 0f : width;
        var left = Rect.Right - levelWidth;
        var rect = new SKRect((int)left, y - domViewModel.QuoteElementHalfHeight, (int)Rect.Right + 1,
            y - domViewModel.QuoteElementHalfHeight + domViewModel.QuoteElementHeight);

        if (draw)
        {
            // The background extends one row height to the left, covering the cross square that
            // DrawCancelationLevel places there.
            var background = new SKRect(rect.Left - domViewModel.QuoteElementHeight, rect.Top, rect.Right, rect.Bottom);
            DrawRectCommand.Add(res, background, color.HasValue
                ? RenderInfo.GetFillPaint(domViewModel, color.Value, 0f, true)
                : RenderInfo.GetFillPaint(domViewModel, domViewModel.RenderSettings.QuotesLimitOrderBackColor, 0f, true));

            if (string.IsNullOrEmpty(text))
                return rect;

            var padding = ProgramCore.ConfigManager.DOM.RowPadding;
            // A custom text color uses the normal-weight SL/TP paint; otherwise the base quote
            // fore paint is used.
            var textPaint = textColor.HasValue ? GetSlTpPnlTextSKPaint(domViewModel, textColor.Value) : _foreSkPaint;
            // The free width inside the marker is halved and rounded to even, which centers the
            // label.
            var textX = rect.Left + (float)Math.Round((rect.Width - textWidth) / 2f, MidpointRounding.ToEven);
            if (useExtraGlyph)
                DrawTextExtraGlyphCommand.Add(res, text, textX, rect.Bottom - padding, textPaint, false);
            else
                DrawTextCommand.Add(res, text, textX, rect.Bottom - padding, textPaint, false);
        }

        return rect;
    }

    private SKRect DrawCancelationLevel(ref List<IRenderCommand> res, DomViewModel domViewModel, SKPaint paint, int y,
        int offset = 0, Color? color = null, bool draw = true)
    {
        // Returns an empty rect when borders are hidden or the fore paint is not built yet.
        if (domViewModel.RenderSettings.AreaBorderWidth < 1)
            return default;

        var markerPaint = _foreSkPaint;
        if (markerPaint == null)
            return default;

        var scale = markerPaint.TextSize / 6f;
        var size = domViewModel.QuoteElementHeight;
        // A square one row high whose right edge sits offset pixels from the area's right edge.
        // Callers pass minus the marker width, so the square lands just left of the marker.
        var left = Rect.Right + offset - size;
        var rect = new SKRect(left, y - domViewModel.QuoteElementHalfHeight, left + size,
            y - domViewModel.QuoteElementHalfHeight + domViewModel.QuoteElementHeight);

        if (draw)
        {
            // The cross is recorded as save, translate, scale, translate, draw and restore
            // commands, so the transform applies only to the path.
            var state = SaveCommand.Add(res);
            TranslateCommand.Add(res, rect.MidX, rect.MidY);
            ScaleCommand.Add(res, Math.Max(1f, scale));
            TranslateCommand.Add(res, -3f, -3f);
            DrawPath2Command.Add(res, _crossPath, paint);
            RestoreCommand.Add(res, state);
        }

        return rect;
    }

    private void DrawFundingLevel(ref List<IRenderCommand> res, SKRect bounds, DomRenderOptions options)
    {
        // Draws a solid line across the bounds at the funding y. The percent text goes 5 pixels
        // above the line and the remaining time one text line plus 2 pixels below it.
        if (!options.ShouldRenderFundingLevel)
            return;

        DrawLineCommand.Add(res, new SKPoint(bounds.Left, options.FundingLevelY),
            new SKPoint(bounds.Right, options.FundingLevelY), _fundingLevelSkPaint, true);
        DrawTextCommand.Add(res, options.FundingPercentText, bounds.Left + 3f, options.FundingLevelY - 5,
            _fundingTextSkPaint, false);
        DrawTextCommand.Add(res, options.FundingRemainingTimeText, bounds.Left + 3f,
            options.FundingLevelY + _fundingTextSkPaint.TextSize + 2f, _fundingTextSkPaint, false);
    }

    #region Context menu

    /// <summary>
    /// Builds the parameters submenu: ping, mark price delta, ADL and balance toggles whose check
    /// icons reflect the current settings, plus an orders-sum group.
    /// </summary>
    private ContextMenuRoot GetLiftTimeContextMenu(string classType)
    {
        var root = new ContextMenuRoot
        {
            RootText =
            {
                Text = ProgramCore.Localizer["ParamsTitle"]
            }
        };
        // Each item gets the theme class for styling.
        root.Classes.Add(classType);

        var marketDataPingCheckbox = new ContextMenuItem()
        {
            ItemText =
            {
                Text = ProgramCore.Localizer["MarketDataPingContextMenuTitle"]
            },
            IconPath =
            {
                Data = ProgramCore.ConfigManager.DOM.ShowMarketDataPing
                    ? PathsProvider.GetPath("check") as Geometry
                    : null
            }
        };
        marketDataPingCheckbox.Classes.Add(classType);
        marketDataPingCheckbox.OnClick += MarketDataPing_OnClick;
        var markPriceDeltaCheckbox = new ContextMenuItem()
        {
            ItemText =
            {
                Text = "Markprice"
            },
            IconPath =
            {
                Data = ProgramCore.ConfigManager.DOM.ShowMarkPriceDelta
                    ? PathsProvider.GetPath("check") as Geometry
                    : null
            }
        };
        markPriceDeltaCheckbox.Classes.Add(classType);
        markPriceDeltaCheckbox.OnClick += MarkPriceDelta_OnClick;
        var adlIndicatorCheckbox = new ContextMenuItem
        {
            ItemText =
            {
                Text = "ADL"
            },
            IconPath =
            {
                Data = ProgramCore.ConfigManager.DOM.ShowAdlIndicator
                    ? PathsProvider.GetPath("check") as Geometry
                    : null
            }
        };
        adlIndicatorCheckbox.Classes.Add(classType);
        adlIndicatorCheckbox.OnClick += ADLIndicator_OnClick;
        // The balance check reflects this DOM's user settings, while the other toggles read the
        // global DOM config.
        var showBalances = DomParent.ViewModel?.UserSettings.ShowBalances ?? false;

        var showBalancesCheckbox = new ContextMenuItem
        {
            ItemText =
            {
                Text = ProgramCore.Localizer["BalanceChangeTitle"]
            },
            IconPath =
            {
                Data = showBalances ? PathsProvider.GetPath("check") as Geometry : null
            }
        };
        showBalancesCheckbox.Classes.Add(classType);
        showBalancesCheckbox.OnClick += ShowBalancesCheckbox_OnClick;

        var orderRoot = new ContextMenuRoot
        {
            RootText = { Text = ProgramCore.Localizer["OrdersSumTitle"] }
        };
        orderRoot.Classes.Add(classType);

        var orderRootCheckBox = orderRoot.Controls;
        // Exactly one of the two order-sum items shows a check.
        var isAllOrders = ProgramCore.ConfigManager.DOM.OrdersSum == OrdersSumType.All;
        var allOrdersItem = new ContextMenuItem
        {
            ItemText =
            {
                Text = ProgramCore.Localizer["All"]
            },
            IconPath =
            {
                Data = isAllOrders ? PathsProvider.GetPath("check") as Geometry : null
            }
        };
        allOrdersItem.Classes.Add(classType);
        allOrdersItem.OnClick += ItemClick;

        var hiddenOrdersItem = new ContextMenuItem
        {
            ItemText =
            {
                Text = ProgramCore.Localizer["HiddenSumOrdersTitle"]
            },
            IconPath =
            {
                Data = !isAllOrders ? PathsProvider.GetPath("check") as Geometry : null
            }
        };
        hiddenOrdersItem.Classes.Add(classType);
        hiddenOrdersItem.OnClick += ItemClick;

        orderRootCheckBox.Add(allOrdersItem);
        orderRootCheckBox.Add(hiddenOrdersItem);

        root.Controls.Add(marketDataPingCheckbox);
        root.Controls.Add(markPriceDeltaCheckbox);
        root.Controls.Add(adlIndicatorCheckbox);
        root.Controls.Add(showBalancesCheckbox);
        root.Controls.Add(orderRoot);

        return root;
    }

    private ContextMenuWindow GetContextMenu()
    {
        // Assembles the menu in a fixed order: the optional link item, parameters, levels editor,
        // leverage (futures only), trade tape (not for groups) and settings.
        var classType = EnumExtension.GetDescription(DomViewModel.DefaultSettings.InterfaceTheme);
        var liftTime = GetLiftTimeContextMenu(classType);
        var openLevelsEditor = new ContextMenuItem
        {
            ItemText =
            {
                Text = ProgramCore.Localizer["OpenPriceLevelEditor"]
            }
        };
        openLevelsEditor.Classes.Add(classType);
        openLevelsEditor.OnClick += openLevelsEditor_OnClick;

        ContextMenuItem leverage = null;
        var domViewModel = DomParent.ViewModel;
        // The leverage toggle is offered only for futures symbols.
        if (domViewModel?.Symbol?.Type == SymbolType.Future)
        {
            var showLeverages = ProgramCore.ConfigManager.DOM.ShowLeverages;
            leverage = new ContextMenuItem
            {
                ItemText =
                {
                    Text = ProgramCore.Localizer["LeverageChangeTitle"]
                },
                IconPath =
                {
                    Data = showLeverages ? PathsProvider.GetPath("check") as Geometry : null
                }
            };
            leverage.Classes.Add(classType);
            leverage.OnClick += Leverage_OnClick;
        }

        ContextMenuItem tapeRadar = null;
        // The trade tape item is offered unless the view model is a group; a null view model also
        // gets it.
        if (domViewModel is not { IsGroup: true })
        {
            tapeRadar = new ContextMenuItem
            {
                ItemText =
                {
                    Text = ProgramCore.Localizer["TradeTapeCaption"]
                }
            };
            tapeRadar.Classes.Add(classType);
            tapeRadar.OnClick += TapeRadar_OnClick;
        }

        var openSettings = new ContextMenuItem
        {
            ItemText =
            {
                Text = ProgramCore.Localizer["OpenSettings"]
            }
        };
        openSettings.Classes.Add(classType);
        openSettings.OnClick += openSettings_OnClick;

        var list = new List<global::Avalonia.Controls.Control>(5);
        // The link item is added only for a non-group view model, and only when GetLinkMenuItem
        // returns one.
        if (DomParent.ViewModel is { IsGroup: false })
        {
            var linkMenu = DomParent.ViewModel?.GetLinkMenuItem(classType);
            if (linkMenu is not null)
                list.Add(linkMenu);
        }

        list.AddRange(new global::Avalonia.Controls.Control[]
        {
            liftTime, openLevelsEditor
        });
        if (leverage is not null)
            list.Add(leverage);
        if (tapeRadar is not null)
            list.Add(tapeRadar);
        list.Add(openSettings);

        // A manual startup location, so the window is placed by its caller instead of being
        // centered.
        return new ContextMenuWindow(list, DomParent.ViewModel)
        {
            WindowStartupLocation = global::Avalonia.Controls.WindowStartupLocation.Manual
        };
    }

    private void openSettings_OnClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Runs the same command as the DOM settings hotkey for this view model.
        if (DomParent.ViewModel is not { } vm)
            return;

        var hotKeyArgs = new HotkeyCommandArgs(vm, true);
        ProgramCore.HotKeysManager[typeof(OpenDOMSettingsCommand)].Command?.Execute(hotKeyArgs);
    }

    private void TapeRadar_OnClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Opens a trade tape in the active window and sets it to this DOM's symbol; it does
        // nothing without an active window.
        if (ProgramCore.DockingManager.ActiveWindow is not { } mainWindowViewModel)
            return;

        var symbol = DomParent.ViewModel?.Symbol;
        ProgramCore.DockingManager.OpenTradeTape(mainWindowViewModel)?.UpdateSymbol(new SelectedSymbolArgs(null, symbol), false);
    }

    private void openLevelsEditor_OnClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        DomParent.ViewModel?.ShowLevelsEditor(PriceLevelType.Simple);
    }

    private void ShowBalancesCheckbox_OnClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Toggles the balances, saves this symbol's settings, then lays out the buttons again,
        // because the balance row changes their positions.
        var viewModel = DomParent.ViewModel;
        if (viewModel is null)
            return;

        viewModel.UserSettings.ShowBalances = !viewModel.UserSettings.ShowBalances;

        if (viewModel.Symbol is not null)
        {
            // Settings are keyed by the symbol's hash code, which is also the clone's name in
            // invariant text.
            var hashCode = viewModel.Symbol.GetHashCode();
            DOMUserConfig.AddOrUpdateSettings(hashCode,
                viewModel.UserSettings.Clone(hashCode.ToString(CultureInfo.InvariantCulture)), true);
        }

        UpdateVolumeButtons();
        UpdateControlButtons();
    }

    private void MarketDataPing_OnClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Global toggles save through SaveGlobalExecutor, and nothing is laid out again here.
        ProgramCore.ConfigManager.DOM.ShowMarketDataPing =
            !ProgramCore.ConfigManager.DOM.ShowMarketDataPing;

        DomViewModel.SaveGlobalExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
    }

    private void MarkPriceDelta_OnClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Applies the new value to every open DOM that has not set it locally and redraws those
        // DOMs, then stores the value globally.
        var showMarkPriceDelta = !ProgramCore.ConfigManager.DOM.ShowMarkPriceDelta;
        foreach (var viewModel in ProgramCore.DockingManager.GetDOMs())
        {
            if (viewModel is not null && !viewModel.UserSettings.GeneralConfig.IsShowMarkPriceDeltaSetLocally)
            {
                viewModel.UserSettings.GeneralConfig.ShowMarkPriceDelta = showMarkPriceDelta;
                viewModel.OwnerWindow?.UpdateBackground();
            }
        }

        ProgramCore.ConfigManager.DOM.ShowMarkPriceDelta = showMarkPriceDelta;
        DomViewModel.SaveGlobalExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
    }

    private void ADLIndicator_OnClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        ProgramCore.ConfigManager.DOM.ShowAdlIndicator = !ProgramCore.ConfigManager.DOM.ShowAdlIndicator;
        DomViewModel.SaveGlobalExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
    }

    private void ItemClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Both order-sum items use this handler, which flips the mode between All and Hidden.
        ProgramCore.ConfigManager.DOM.OrdersSum =
            ProgramCore.ConfigManager.DOM.OrdersSum == OrdersSumType.All
                ? OrdersSumType.Hidden
                : OrdersSumType.All;

        DomViewModel.SaveGlobalExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
    }

    private void Leverage_OnClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Toggles leverage visibility. Every DOM with a symbol then lays out its volume buttons
        // again, because the leverage button's visibility changes the stack above them.
        if (DomParent.ViewModel is null)
            return;

        ProgramCore.ConfigManager.DOM.ShowLeverages = !ProgramCore.ConfigManager.DOM.ShowLeverages;

        // Applies to all groups, so that the group members' buttons also hide/show
        foreach (var x in ProgramCore.DockingManager.GetDOMs().Where(d => d.Symbol is not null))
            x.OwnerWindow?.DealsArea?.UpdateVolumeButtons();

        DomViewModel.SaveGlobalExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
    }

    #endregion
}

/*
 * Renders the quotes column of the depth-of-market window and handles input on it. The column has
 * a volume strip, a price strip and an order space, and it sits against the right edge of its
 * parent. Each background frame walks the visible price rows from DomRenderOptions and keeps a
 * per-price snapshot, so unchanged rows are skipped; it emits draw commands for row colors, volume
 * bars, order and position highlights, labels and the position result. The middle pass adds
 * summary bands for orders outside the visible book. Ruler, team-alert and SL/TP drag overlays are
 * painted straight onto a canvas. The price strip width comes from measuring the highest visible
 * price text, and it fixes the volume strip width and the stored area width, while mouse handlers
 * turn clicks into buy, sell, stop or cancel calls on the view model.
 */
using System.Globalization;
using System.Reactive;
using Avalonia;
using Avalonia.Input;
using Braroro.Enums;
using Avalonia.Media;
using EnumsNET;
using SkiaSharp;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Core.Render.EngineElements;
using TradeApp.Core.Utils;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;

using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Elements.Clusters;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.General;
using TradeApp.Windows.DOM.Enums;
using TradeApp.Windows.DOM.Indicators;
using Braroro.Utils;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.Windows.DOM.Elements.Quotes;

/// <summary>
/// Most paints are cached in fields and rebuilt from the view model's render settings, so colors
/// and fonts change only through OnUpdateSettingsColors and OnUpdateSettingsFont.
/// </summary>
internal sealed class QuotesArea : VisualArea
{
    /// <summary>
    /// Extra pixels added to the minimum absolute width beyond the price strip and the order space;
    /// applied in AdjustWidth.
    /// </summary>
    private static readonly int PriceCountSideMargin = 25;
    /// <summary>
    /// Text color of the position result when it is above zero, used by the paint built in
    /// UpdatePaints.
    /// </summary>
    private static readonly Color CashInColor = Color.FromRgb(11, 209, 138);
    /// <summary>
    /// Text color of the position result when it is zero or below.
    /// </summary>
    private static readonly Color CashOutColor = Color.FromRgb(252, 97, 97);

    /// <summary>
    /// Owning window, used for its view model, deals area, cursor and root area; replaceable
    /// through DomParent.
    /// </summary>
    private DOMWindow _domParent;
    /// <summary>
    /// Root area that tracks the order being dragged, handles drag clicks and exposes the cluster
    /// and deals siblings.
    /// </summary>
    private readonly DOMRootArea _parent;
    /// <summary>
    /// Snapshot of the last drawn QuoteRenderElement per price. A row whose volume, type, side,
    /// auction volumes and auction flag all match is skipped unless something else forces it;
    /// clearing this forces every row to redraw.
    /// </summary>
    private readonly Dictionary<long, QuoteRenderElement> _oldCurrentGroupDictionary = new(256);
    /// <summary>
    /// Volume labels gathered while rows are drawn and emitted together under one clip to the
    /// volume strip; the tuple holds text, x, baseline y and paint.
    /// </summary>
    private readonly List<(string, float, float, SKPaint)> _volumeTexts = new(256);
    #region Кеши
    /// <summary>
    /// Fill paints rebuilt in OnUpdateSettingsColors from the view model's render settings.
    /// </summary>
    private SKPaint _backItemBrush, _bidBrush, _askBrush, _spreadBrush, _auctionBrush, _backItemRulerBrush;
    private SKPaint _bidBackVolBrush, _askBackVolBrush;
    private SKPaint _stopBuyBrush, _stopSellBrush, _triggerBuyBrush, _triggerSellBrush;
    private SKPaint _slBrush, _tpBrush;
    private SKPaint _limitOrderBrush;
    private SKPaint _highestAskBrush, _highestBidBrush;
    private SKPaint _askVolumeBrush, _bidVolumeBrush;
    private SKPaint _askBigVolumeBrush, _bidBigVolumeBrush;
    private SKPaint _askMediumVolumeBrush, _bidMediumVolumeBrush;
    private SKPaint _rulerBrush;
    private SKPaint _itemHoverBrush;
    private SKPaint _rulerRangeHoverBrush;
    private SKPaint _positiveChangesBrush;
    private SKPaint _negativeChangesBrush;
    private SKPaint _moreOrdersBrush, _moreOrdersSellBrush;


    /// <summary>
    /// Text paints rebuilt in UpdatePaints whenever fonts or colors change.
    /// </summary>
    private SKPaint _volumeTextPaint,
        _largeVolumeText1Paint,
        _largeVolumeText2Paint,
        _priceTextPaint,
        _boldPriceTextPaint,
        _orderVolumeTextPaint,
        _rulerTextPaint,
        _boldRulerTextPaint,
        _blueTextPaint,
        _redTextPaint,
        _moreOrdersPaint;

    /// <summary>
    /// One-pixel stroke in the ruler color, used to outline the team alert row.
    /// </summary>
    private SKPaint _rulerLine1Paint;

    #endregion
    #region Данные
    /// <summary>
    /// Last pointer position over the area; InternalLeave resets it to (0,0), which CursorOnQuotes
    /// reads as no cursor.
    /// </summary>
    private Point _lastCursorPoint;
    /// <summary>
    /// Backing value of Width; -1 means no width is stored yet, and AdjustWidth then picks a
    /// default.
    /// </summary>
    private decimal _lastWidth;
    private decimal _cachedBestBid, _cachedBestAsk;
    /// <summary>
    /// Row padding from settings, subtracted from a row's bottom edge to place text baselines.
    /// </summary>
    private float LineSpace;
    /// <summary>
    /// Formatted text of _maxPrice, measured to size the price strip.
    /// </summary>
    private string _maxPriceText = string.Empty;

    /// <summary>
    /// Highest visible price, middle price plus PriceCount steps; when it is not positive the
    /// background pass stops right after the layout checks.
    /// </summary>
    private long _maxPrice;
    /// <summary>
    /// Values seen on the last frame; a change in any of them forces CalcPaintCache and a full row
    /// redraw.
    /// </summary>
    private long _lastMiddlePrice;
    /// <summary>
    /// Set when size or fonts change so the next background frame measures the price strip again.
    /// </summary>
    private bool _resetPaintCache;
    private int _lastOrderSpaceWidth;
    private int _lastCount;
    private long _lastScalePrice;
    private Symbol _lastSymbol;
    private byte _lastMinimalShortSymbolsCount;
    private DOMGridPriceMode _lastGridPriceMode;
    private bool _lastShowGrid;
    /// <summary>
    /// Volume settings last seen by HasVolumeSettingsChanged.
    /// </summary>
    private long _lastFullScaleVolume;
    private long _lastBigVolume1;
    private long _lastBigVolume2;
    private byte _lastAccuracy;
    private bool _lastMinimizeVolume;
    /// <summary>
    /// Price ranges that carried an order or position highlight on the previous frame; rows inside
    /// them are redrawn even when their quote is unchanged, so stale highlights get painted over.
    /// </summary>
    private List<PriceRange> _orderPriceRanges = [];

    #endregion

    /// <summary>
    /// Starts from the width stored in the view model, or -1 when there is none, registers itself
    /// on the window and builds fonts and paints. The border element kept under
    /// OrderInteractions.Border is disposed in Dispose.
    /// </summary>
    public QuotesArea(DOMWindow dom, DOMRootArea parent) : base(parent, "Quotes")
    {
        _domParent = dom;
        _parent = parent;

        // Width is an absolute pixel value, not a share of the parent.
        IsAbsoluteWidth = true;
        Width = dom.ViewModel?.QuotesAreaWidth ?? -1;
        IsExpandedArea = false;
        MinAbsoluteWidth = 100;

        InteractiveElements.Add(OrderInteractions.Border,
            [
                new AreaBorder(dom, this, true)
            ]
        );
        _domParent.QuotesArea = this;
        // Fonts are set up before colors; OnUpdateSettingsColors ends by rebuilding the text
        // paints, so both sets are ready after construction.
        OnUpdateSettingsFont();
        OnUpdateSettingsColors();
    }

    #region Доступ к данным

    public DOMWindow DomParent
    {
        get => _domParent;
        set => _domParent = value;
    }

    /// <summary>
    /// Pixel width of the price strip: the measured highest price text plus 6, set in
    /// CalcPaintCache.
    /// </summary>
    public int PriceWidth { get; private set; }

    /// <summary>
    /// Rows between the middle and one edge, derived from the area height in OnUpdateSettingsFont.
    /// </summary>
    public int PriceCount { get; private set; }

    /// <summary>
    /// Pixel width of the volume strip left of the prices.
    /// </summary>
    public int VolumeWidth { get; private set; }

    /// <summary>
    /// True when both coordinates of the last cursor are non-zero; the (0,0) set on leave and any
    /// point with a zero coordinate both read as no cursor.
    /// </summary>
    public bool CursorOnQuotes => _lastCursorPoint.X * _lastCursorPoint.Y != 0d;

    public override decimal Width
    {
        get => _lastWidth;
        set
        {
            // Equal values are ignored, so the view model is written only on a real change.
            if (_lastWidth == value) return;
            _lastWidth = value;

            if (_domParent.ViewModel != null)
            {
                // The view model keeps the same width as this area.
                _domParent.ViewModel.QuotesAreaWidth = Width;
            }
        }
    }

    #endregion

    public override void UpdateBounds()
    {
        // A width of -1 skips layout until AdjustWidth sets one.
        if (Parent == null || Width == -1) return;

        // Places the area against the parent's right edge at its own width. When the other
        // sub-areas' minimum widths add up to more than the space left, x is pushed right to their
        // total so they keep their minimums, and this rect runs past the parent's edge. Example:
        // parent 500, Width 200, siblings needing 350 gives x = 350 and a rect from 350 to 550.
        var subAreas = Parent.SubAreas.ToList();
        int unbalanceWidth = 0;

        foreach (var area in subAreas)
        {
            if (area == this) continue;
            unbalanceWidth += area.MinAbsoluteWidth;
        }

        float rw = (float)Width;
        float x = Parent.Rect.Width - (float)Width;

        if (unbalanceWidth > x)
        {
            // A zero-width parent keeps the computed x.
            if (Parent.Rect.Width > 0)
            {
                x = unbalanceWidth;
            }
        }

        SetRect(new SKRect(x, 0, x + rw, Parent.Rect.Height));
        base.UpdateBounds();
    }

    /// <summary>
    /// Перерисовка при изменении прямоугольника
    /// </summary>
    public override void SetRect(SKRect rect)
    {
        // A new rect changes the row count and the space left for volumes. PriceCount is therefore
        // recalculated and a paint-cache reset is queued without rebuilding paints. VolumeWidth
        // then follows the new width.
        base.SetRect(rect);
        OnUpdateSettingsFont(false);
        AdjustWidth(false);
    }

    /// <summary>
    /// Выделение уровня цены командного алерта
    /// </summary>
    public void DrawTeamAlertPriceSelection(DomRenderOptions options, SKCanvas frame)
    {
        // Nothing to mark without a view model or a positive alert price.
        if (_domParent.ViewModel is not { } vm || options.TeamAlertPrice <= 0) return;

        int y = vm.PriceToY(options.MiddlePrice,
            options.ScalePrice,
            options.TeamAlertPrice,
            options.MiddleY);

        float hh = vm.QuoteElementHalfHeight;
        float eh = vm.QuoteElementHeight;
        // Row box is QuoteElementHeight tall with the price's y lying HalfHeight below its top,
        // the same geometry quote rows use.
        var bounds = new SKRect(Rect.Left, y - hh, Rect.Left + VolumeWidth + PriceWidth, y + eh - hh);

        frame.DrawRect(bounds, _rulerLine1Paint);
    }

    /// <summary>
    /// Рендер линии из последнего клика до курсора
    /// </summary>
    public bool DrawRuler(DomRenderOptions options, SKCanvas frame)
    {
        // Draws the cursor ruler onto the frame and returns whether it handled this frame. It
        // draws the range highlight in range mode, then labels for percent or ticks, liquidity and
        // PnL.
        if (_domParent.ViewModel is not { } vm || !CanDrawRuler(options, vm))
        {
            return false;
        }

        // Needs a hovered price or a cursor over the area.
        if (options.CurrentPrice <= 0 && !CursorOnQuotes) return false;

        var cursor = _lastCursorPoint;
        var bounds = new Rect(Rect.Left, Rect.Top, VolumeWidth + PriceWidth, Rect.Height);
        // Only when the cursor is over the volume and price strips, not the order space.
        if (!bounds.Contains(cursor)) return false;

        long endPrice = GetRulerEndPrice(vm, options);
        // -1 means no end price; the ruler counts as handled but nothing is drawn.
        if (endPrice == -1) return true;

        // Distance in price units between the hovered price and the end price, used by the percent
        // and PnL labels.
        long diff = Math.Abs(options.CurrentPrice - endPrice);

        // Outside range mode a hovered price inside the spread maps to itself, gives zero distance
        // and draws no ruler.
        if (!vm.IsRangeRulerModeEnabled && diff == 0) return false;

        int fromY = vm.PriceToY(options.MiddlePrice, options.ScalePrice, options.CurrentPrice, options.MiddleY);
        int toY = vm.PriceToY(options.MiddlePrice, options.ScalePrice, endPrice, options.MiddleY);
        // +1 when the hovered row lies below the end row on screen, -1 when above; it picks which
        // half-row offset the range highlight uses.
        int sign = Math.Sign(fromY - toY);

        var (tickCountText, liqText, pnlText) = GetRulerTexts(vm, options, endPrice, diff);

        if (vm.IsRangeRulerModeEnabled)
        {
            DrawRuler(frame, fromY, toY, sign, vm);
        }

        DrawRulerTexts(frame, fromY, tickCountText, liqText, pnlText, vm);

        return true;
    }

    /// <summary>
    /// Обработка позиции курсора мышки
    /// </summary>
    public override bool OnMouseMove(KeyModifiers modifiers, PointerPoint pos)
    {
        // Only records the position for the ruler and CursorOnQuotes, and always returns false.
        _lastCursorPoint = pos.Position;
        return false;
    }

    public override void Dispose()
    {
        // After the base cleanup, disposes the border elements added in the constructor.
        base.Dispose();

        var borders = InteractiveElements[OrderInteractions.Border]
            .Cast<IMouseInteractionObject>();
        foreach (var border in borders)
        {
            (border as IDisposable)?.Dispose();
        }
    }

    #region Отрисовка

    /// <summary>
    /// Обновление шрифтов
    /// </summary>
    internal void OnUpdateSettingsFont(bool updateSkPaints = true)
    {
        // Does nothing without a view model.
        if (_domParent.ViewModel is not { } viewModel) return;

        LineSpace = ConfigManager.DOM.RowPadding;
        // Half the number of rows that fit, plus two, rounded up: height 400 with 20-pixel rows
        // gives 20 + 2 = 22, then 11 rows on each side of the middle.
        PriceCount = (int)Math.Ceiling(Rect.Height / viewModel.QuoteElementHeight) + 2;
        PriceCount /= 2;

        // The next background frame measures the price strip again and redraws every row.
        _resetPaintCache = true;

        // Sends a RefreshQuotesMessage to the view model so it picks up the new row count.
        ProgramCore.BusService.SendMessage(viewModel, viewModel, default(RefreshQuotesMessage));

        // SetRect passes false because a size change alone does not alter font sizes or colors.
        if (updateSkPaints)
        {
            UpdatePaints(viewModel);
        }
    }

    /// <summary>
    /// Обновление цветов в кэше
    /// </summary>
    internal void OnUpdateSettingsColors()
    {
        if (_domParent.ViewModel is not { } viewModel)
        {
            return;
        }

        // Rebuilds every fill paint from the current render settings, then the text paints through
        // UpdatePaints.
        _backItemBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.AreaBackColor);
        _bidBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesBidBackColor);
        _askBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesAskBackColor);
        _spreadBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesSpreadBackColor);
        _auctionBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.AuctionPriceBackColor);
        _askBackVolBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesScaleAskBackColor);
        _bidBackVolBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesScaleBidBackColor);

        _backItemRulerBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuoteBackColor);

        _stopBuyBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesBuyStopMainBackColor);
        _stopSellBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesSellStopMainBackColor);
        _triggerBuyBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesBuyTriggerMainBackColor);
        _triggerSellBrush =
            RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesSellTriggerMainBackColor);
        _slBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesSLMainBackColor);
        _tpBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesTPMainBackColor);

        _limitOrderBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesLimitOrderBackColor);
        _highestAskBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesBestAskBackColor);
        _highestBidBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesBestBidBackColor);

        _askVolumeBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesAskVolumeColor);
        _bidVolumeBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesBidVolumeColor);

        _askBigVolumeBrush =
            RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuoteAskLargeVolumeColor);
        _bidBigVolumeBrush =
            RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesBidLargeVolumeColor);
        _askMediumVolumeBrush =
            RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuoteAskMediumVolumeColor);
        _bidMediumVolumeBrush =
            RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesBidMediumVolumeColor);

        _rulerBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesRulerBackColor);
        _itemHoverBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuoteHoverColor);
        _rulerRangeHoverBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesRulerHoverBackColor);

        _positiveChangesBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesPositiveChangesColor);
        _negativeChangesBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.QuotesNegativeChangesColor);

        _moreOrdersBrush = RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.LongMoreOrdersBackground);
        _moreOrdersSellBrush =
            RenderInfo.GetFillPaint(viewModel, viewModel.RenderSettings.ShortMoreOrdersBackground);

        _rulerLine1Paint = RenderInfo.GetDrawSkPaint(viewModel, viewModel.RenderSettings.QuotesRulerBackColor,
            1, 0, true);

        UpdatePaints(viewModel);
    }

    protected override bool InternalLeave(KeyModifiers modifiers, PointerPoint pos)
    {
        // The zero point marks that the cursor left, which hides the ruler.
        _lastCursorPoint = new Point(0, 0);
        return base.InternalLeave(modifiers, pos);
    }

    protected override bool InternalEnter(KeyModifiers modifiers, PointerPoint pos)
    {
        // In mouse-wheel volume mode, entering the area calls UpdateMiddle on the view model.
        if (DomViewModel.AdjustVolumesByMouseWheelMode)
        {
            _domParent.ViewModel?.UpdateMiddle();
        }

        return base.InternalEnter(modifiers, pos);
    }

    protected override bool InternalMouseUp(KeyModifiers modifiers, PointerPoint pos)
    {
        // Reports the release as handled only while the root area holds a moved order.
        return _parent.MovedOrder != null;
    }

    protected override bool InternalMouseDown(KeyModifiers modifiers, PointerPoint pos)
    {
        // Turns a click into a trading action. The click is ignored while a context menu is open,
        // without a symbol or current price, or when the book has no levels at all. It also stops
        // when any popup visibility change below returns true.
        if (ProgramCore.ContextMenuManager.IsMenuOpened)
        {
            return false;
        }

        if (_domParent.ViewModel is not { } viewModel) return false;

        if (viewModel.Symbol is not { } symbol) return false;
        if (viewModel.CurrentPrice == 0) return false;
        var book = symbol.OrderBook;
        if (book is { AskCount: 0, BidCount: 0 }) return false;
        if (viewModel.ChangeTimeFramePopupVisibility(false)) return false;
        if (viewModel.ChangeScalePopupVisibility(false)) return false;
        if (viewModel.ChangeLeveragesPopupVisibility(false)) return false;

        // Snapshot of the visual orders, so cancels issued inside the loops iterate a fixed copy.
        var orders = new Dictionary<int, VisualOrder>(viewModel.VisualOrders);

        // Order dragging gets the click first; when the root area handles it nothing else runs.
        if (_parent.ProcessDragOrder(orders, pos, modifiers, Rect.Right, this))
        {
            return true;
        }

        double cursorX = pos.Position.X;

        // Clicks in the order space at the right are ignored here.
        if (!(cursorX >= Rect.Left) ||
            !(cursorX <= Rect.Right - ConfigManager.DOM.OrderSpaceWidth))
            return false;

        // Проверяем, что клик не находится в области глоббера в статистике, цена/объем, 
        // они находятся во второй области
        if (viewModel.AuctionMode)
        {
            if (cursorX >= Rect.Left + PriceWidth + VolumeWidth)
            {
                return false;
            }
        }

        // With the middle button set to close orders, the first visual order whose vertical bounds
        // cover the click and that has orders gets all of them cancelled; the loop then stops.
        if (pos.Properties.IsMiddleButtonPressed && ProgramCore.HotKeysManager.DomMouseWheelBtnCommand == MouseWheelBtnCommandType.CloseOrder)
        {
            foreach (var order in orders)
            {
                if (pos.Position.Y > order.Value.Bounds.Bottom) continue;
                if (pos.Position.Y < order.Value.Bounds.Top) continue;
                if (order.Value.RelatedOrders.Count <= 0) continue;
                foreach (var o in order.Value.RelatedOrders)
                {
                    viewModel.CancelOrder(o);
                }

                break;
            }
        }
        else
        {
            // With the stop indicator armed, a left or right click places a stop order from the
            // limit and ends handling.
            if (DomViewModel.TradingIndicator.HasAnyFlags(IndicatorState.Stop))
            {
                if (pos.Properties.IsLeftButtonPressed || UserControlUtility.IsRightButtonClicked(pos, modifiers))
                {
                    viewModel.PlaceStopOrderByLimit();
                    return true;
                }
            }

            // Price-level handlers come next and can consume the click.
            if (PriceLevelVisualProcessor.ProcessMouseDown(viewModel, pos))
            {
                return true;
            }

            // While the trigger indicator is set, stop-order mouse mode is bypassed and clicks
            // place limit orders.
            bool trigger = DomViewModel.TradingIndicator.HasAnyFlags(IndicatorState.Trigger);

            // Left button buys and right button sells; in stop-orders mouse mode the same buttons
            // place stop orders, with true meaning buy.
            if (pos.Properties.IsLeftButtonPressed)
            {
                if (ProgramCore.HotKeysManager.DomMouseTradeTypeCommand == MouseTradeType.StopOrders &&
                    !trigger)
                {
                    viewModel.PlaceMouseStopOrder(true);
                }
                else
                {
                    viewModel.BuyByLimit();
                }
            }
            else if (UserControlUtility.IsRightButtonClicked(pos, modifiers))
            {
                if (ProgramCore.HotKeysManager.DomMouseTradeTypeCommand == MouseTradeType.StopOrders &&
                    !trigger)
                {
                    viewModel.PlaceMouseStopOrder(false);
                }
                else
                {
                    viewModel.SellByLimit();
                }
            }
        }

        // Returns true for every click that reached this point, even when no button matched.
        return true;
    }

    protected override bool InternalDouble(KeyModifiers modifiers, PointerPoint pos)
    {
        // A double click cancels the orders behind a visual order label.
        if (_domParent.ViewModel is not { } viewModel) return false;

        if (viewModel.Symbol is not { } symbol) return false;
        if (viewModel.CurrentPrice == 0) return false;
        if (symbol.OrderBook.AskCount == 0 && symbol.OrderBook.BidCount == 0) return false;

        var orders = new Dictionary<int, VisualOrder>(viewModel.VisualOrders);

        // Only a left double click proceeds, or a right one in auction mode.
        if (!pos.Properties.IsLeftButtonPressed)
        {
            if (!viewModel.AuctionMode || !UserControlUtility.IsRightButtonClicked(pos, modifiers))
            {
                return false;
            }
        }

        foreach (var order in orders)
        {
            // Orders without a label have no clickable area.
            if (string.IsNullOrEmpty(order.Value.Text))
            {
                continue;
            }

            var area = order.Value.GetDragArea(Rect.Right, Rect.Width);

            // In auction mode the hit area runs from the price strip's right edge to the area's
            // right edge. Otherwise it is the order space at the right, at least 20 pixels wide.
            if (viewModel.AuctionMode)
            {
                var left = Rect.Left + PriceWidth + VolumeWidth;
                area = new SKRect(left, area.Top, Rect.Right, area.Bottom);
            }
            else
            {
                area = new SKRect(
                    Math.Min(Rect.Right - ConfigManager.DOM.OrderSpaceWidth, Rect.Right - 20),
                    area.Top,
                    Rect.Right,
                    area.Bottom);
            }

            // The first label under the click that has related orders gets all of them cancelled.
            if (!area.Contains((float)pos.Position.X, (float)pos.Position.Y) ||
                !(order.Value.RelatedOrders.Count > 0))
                continue;
            foreach (var o in order.Value.RelatedOrders)
            {
                viewModel.CancelOrder(o);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Emits the quote rows for one frame. Layout inputs are checked first, and the price strip is
    /// measured again when needed. Each visible price is then compared with its snapshot and
    /// redrawn only if it changed, the scale moved, or it holds or held a highlight. After the rows
    /// come the clipped volume labels, order labels, the position result and the handoff to
    /// RenderingOptionsProcessed.
    /// </summary>
    protected override void InternalBuildBackground(ref List<IRenderCommand> res, IRenderOptions options)
    {
        if (_domParent.ViewModel is not { } viewModel)
        {
            // Without a view model the row cache is dropped so all rows redraw once it returns.
            ClearLocalCache();
            return;
        }

        var domUserConfig = viewModel.UserSettings;

        if (options is not DomRenderOptions domRenderOptions)
        {
            return;
        }

        // Key frames and changes of full scale, accuracy, minimizing or the thresholds force every
        // row to redraw. HasVolumeSettingsChanged also stores what it compares, so each change is
        // reported once.
        if (domRenderOptions.IsKeyFrame || HasVolumeSettingsChanged(domUserConfig))
        {
            ClearLocalCache();
        }

        // A moved middle or scale shifts every row's y, so rows with unchanged quotes are still
        // drawn.
        bool newScale = domRenderOptions.IsKeyFrame || domRenderOptions.IsMiddlePriceChanged ||
                        _lastMiddlePrice != domRenderOptions.MiddlePrice ||
                        _lastScalePrice != domRenderOptions.ScalePrice;

        // Any change in these layout inputs measures the price strip again from the new highest
        // price.
        if (_resetPaintCache
            || domRenderOptions.OrderSpaceWidth != _lastOrderSpaceWidth
            || _lastMiddlePrice != domRenderOptions.MiddlePrice
            || _lastCount != PriceCount
            || _lastScalePrice != domRenderOptions.ScalePrice
            || !Equals(_lastSymbol, domRenderOptions.Symbol)
            || _lastMinimalShortSymbolsCount != ConfigManager.DOM.MinimalShortSymbolsCount)
        {
            ClearLocalCache();
            var symbol = domRenderOptions.Symbol;
            // updateWidth is true only when a symbol was already seen and the order space width
            // changed; then the stored total width follows instead of the volume strip absorbing
            // the change.
            CalcPaintCache(symbol, viewModel, domRenderOptions.MiddlePrice,
                domRenderOptions.ScalePrice,
                _lastSymbol != null && !(domRenderOptions.OrderSpaceWidth == _lastOrderSpaceWidth));

            _lastMiddlePrice = domRenderOptions.MiddlePrice;
            _lastCount = PriceCount;
            _lastScalePrice = domRenderOptions.ScalePrice;
            _lastSymbol = symbol;
            _lastMinimalShortSymbolsCount = ConfigManager.DOM.MinimalShortSymbolsCount;
        }
        else if (ConfigManager.DOM.GridPriceMode != _lastGridPriceMode ||
                 ConfigManager.DOM.ShowGrid != _lastShowGrid)
        {
            ClearLocalCache();
            var symbol = domRenderOptions.Symbol;
            _lastGridPriceMode = ConfigManager.DOM.GridPriceMode;
            _lastShowGrid = ConfigManager.DOM.ShowGrid;
            CalcPaintCache(symbol, viewModel, domRenderOptions.MiddlePrice,
                domRenderOptions.ScalePrice, false);
        }

        // Stored after both checks so the next frame compares against it.
        _lastOrderSpaceWidth = domRenderOptions.OrderSpaceWidth;

        // No positive top price means nothing to draw; the base pass and RenderingOptionsProcessed
        // are skipped for this frame.
        if (_maxPrice <= 0) return;

        // Last frame's ranges are kept for the redraw test; this frame's list starts empty and
        // fills as highlights are drawn.
        var orders = _orderPriceRanges;
        _orderPriceRanges = [];

        var pos = viewModel.Position;
        // -1 when there is no position; with a position a negative average is clamped to 0.
        var averagePrice = pos?.GetAveragePrice(ConfigManager.Trade.CalculateAveragePrice) ?? -1;
        long firstOrder = -1;
        long secondOrder = -1;
        SKPaint textPen = null;
        if (pos != null)
        {
            averagePrice = Math.Max(0, averagePrice);

            // True for a long whose average is below the best bid, or a short whose average is
            // above the best ask, picking the positive brush; otherwise the negative one.
            bool set = pos.Quantity > 0 && averagePrice < domRenderOptions.QuoteRenderElements.BestBid ||
                       pos.Quantity < 0 && averagePrice > domRenderOptions.QuoteRenderElements.BestAsk;
            // The highlighted range runs between the average and the best bid for a long, or the
            // best ask otherwise, in either order. Example: long at 100 with best bid 105 covers
            // prices 100 to 105.
            if (pos.Quantity > 0)
            {
                secondOrder = averagePrice;
                firstOrder = domRenderOptions.QuoteRenderElements.BestBid;
            }
            else
            {
                firstOrder = averagePrice;
                secondOrder = domRenderOptions.QuoteRenderElements.BestAsk;
            }

            var tmp = Math.Min(firstOrder, secondOrder);
            secondOrder = Math.Max(firstOrder, secondOrder);
            firstOrder = tmp;

            textPen = set ? _positiveChangesBrush : _negativeChangesBrush;
            _orderPriceRanges.Add(new PriceRange
            {
                MinPrice = Math.Min(firstOrder, secondOrder),
                MaxPrice = Math.Max(firstOrder, secondOrder)
            });
        }

        // Dollar mode scales bars against the USD full scale, otherwise against the long one.
        bool v = domUserConfig.GeneralConfig.EffectiveVolumeInDollars;
        var configuredFullScale = v
            ? domUserConfig.GeneralConfig.FullScaleVolumeInUSD128
            : domUserConfig.GeneralConfig.FullScaleVolumeLong;
        // Full scale is at least 1 so bar widths never divide by zero.
        var fullScaleVolume = configuredFullScale < 1 ? 1 : configuredFullScale;

        var list = domRenderOptions.QuoteRenderElements.Keys.ToArray();

        // Order space column right of the prices, repainted every frame.
        var rectR = new SKRect(Rect.Left + VolumeWidth + PriceWidth, Rect.Top, Rect.Right, Rect.Bottom);

        DrawRectCommand.Add(res, rectR, _backItemBrush);

        // y of price 0; the strip from that row's bottom down to the area bottom is cleared.
        int middleY = viewModel.PriceToY(
            domRenderOptions.MiddlePrice, domRenderOptions.ScalePrice,
            0, domRenderOptions.MiddleY);

        var temp = new SKRect((int)Rect.Left, middleY + viewModel.QuoteElementHalfHeight, (int)Rect.Right, Rect.Bottom);
        DrawRectCommand.Add(res, temp, _backItemBrush);

        _volumeTexts.Clear();

        var bestAsk = domRenderOptions.QuoteRenderElements.BestAsk;

        // PriceMax and PriceMin are snapped to a row price and turned into y values; rows at those
        // y values get the limit color in the order space and in the quote strips.
        int? minMaxPriceY = domRenderOptions.PriceMax is > 0 and var priceMax
            ? viewModel.PriceToY(
                domRenderOptions.MiddlePrice,
                domRenderOptions.ScalePrice,
                GetPrice(priceMax, bestAsk, domRenderOptions.ScalePrice),
                domRenderOptions.MiddleY)
            : null;
        int? minMinPriceY = domRenderOptions.PriceMin is > 0 and var priceMin
            ? viewModel.PriceToY(
                domRenderOptions.MiddlePrice,
                domRenderOptions.ScalePrice,
                GetPrice(priceMin, bestAsk, domRenderOptions.ScalePrice),
                domRenderOptions.MiddleY)
            : null;

        // Local helper that snaps a limit price to its row.
        long GetPrice(long a, long b, long c)
            => VisibleQuotes.GetRowPrice(a, b, c);

        foreach (var keyValue in list)
        {
            // Keys of QuoteRenderElements are prices, while VisualOrders is keyed by the row's y.
            int y = viewModel.PriceToY(domRenderOptions.MiddlePrice, domRenderOptions.ScalePrice,
                keyValue, domRenderOptions.MiddleY);
            var majorGridLine = viewModel.MajorGridPrices.Contains(keyValue);
            var minorGridLine = viewModel.MinorGridPrices.Contains(keyValue);

            // Grid lines in the order space are drawn for every row, before the skip test below.
            if (ConfigManager.DOM.ShowGrid)
            {
                if (majorGridLine)
                {
                    viewModel.DrawGridLine(ref res, domRenderOptions, rectR, keyValue, true);
                }
                else if (minorGridLine)
                {
                    viewModel.DrawGridLine(ref res, domRenderOptions, rectR, keyValue, false);
                }
            }

            var min = minMinPriceY == y;
            var max = minMaxPriceY == y;
            var priceLimitPaint = min || max
                ? RenderInfo.GetFillPaint(viewModel, max ? viewModel.RenderSettings.PriceMaxColor : viewModel.RenderSettings.PriceMinColor)
                : null;

            if (priceLimitPaint != null)
            {
                DrawRectCommand.Add(res,
                        new SKRect(rectR.Left, y - viewModel.QuoteElementHalfHeight,
                            rectR.Right, y + viewModel.QuoteElementHalfHeight),
                        priceLimitPaint);
            }

            // The first time a price appears its quote is cloned into the cache and drawn.
            if (!_oldCurrentGroupDictionary.TryGetValue(keyValue, out QuoteRenderElement cached))
            {
                _oldCurrentGroupDictionary[keyValue] = domRenderOptions.QuoteRenderElements[keyValue].Clone();
            }
            else if (cached.Volume != domRenderOptions.QuoteRenderElements[keyValue].Volume
                     || cached.Type != domRenderOptions.QuoteRenderElements[keyValue].Type
                     || cached.VolumeSide != domRenderOptions.QuoteRenderElements[keyValue].VolumeSide
                     || cached.AuctionBidVolume != domRenderOptions.QuoteRenderElements[keyValue].AuctionBidVolume
                     || cached.AuctionAskVolume != domRenderOptions.QuoteRenderElements[keyValue].AuctionAskVolume
                     || cached.IsAuctionPrice != domRenderOptions.QuoteRenderElements[keyValue].IsAuctionPrice)
            {
                // A quote whose volume, type, side, auction volumes or auction flag changed
                // replaces the snapshot and is drawn.
                _oldCurrentGroupDictionary[keyValue] = domRenderOptions.QuoteRenderElements[keyValue].Clone();
            }
            else if (!newScale && !domRenderOptions.VisualOrders.ContainsKey(y))
            {
                // An unchanged row is still drawn when the scale moved, when its y holds a visual
                // order, or when it lies in a range highlighted last frame; otherwise it is
                // skipped.
                bool orderExists = false;

                foreach (var orderPrice in orders)
                {
                    if (keyValue < orderPrice.MinPrice || keyValue > orderPrice.MaxPrice) continue;
                    orderExists = true;
                    break;
                }

                if (!orderExists) continue;
            }

            // Row box spans the volume and price strips, QuoteElementHeight tall with y HalfHeight
            // below its top.
            var rowRect = new SKRect(
                (int)Rect.Left,
                y - viewModel.QuoteElementHalfHeight,
                (int)Rect.Left + VolumeWidth + PriceWidth,
                y + viewModel.QuoteElementHeight - viewModel.QuoteElementHalfHeight);

            // Drawing reads the snapshot, which matches the current quote in every compared field.
            var type = _oldCurrentGroupDictionary[keyValue].Type;

            switch (type)
            {
                case QuoteType.None:
                    DrawRectCommand.Add(res, rowRect, _backItemBrush);
                    break;
                case QuoteType.Spread:
                    DrawRectCommand.Add(res, rowRect, _spreadBrush);
                    break;
                // Bid and ask rows use the volume background only when the level has volume.
                case QuoteType.Bid:
                    DrawRectCommand.Add(res, rowRect,
                        _oldCurrentGroupDictionary[keyValue].Volume > 0 ? _bidBackVolBrush : _bidBrush);
                    break;
                case QuoteType.Ask:
                    DrawRectCommand.Add(res, rowRect,
                        _oldCurrentGroupDictionary[keyValue].Volume > 0 ? _askBackVolBrush : _askBrush);
                    break;
                // Best bid and ask on one row split the strips in half, bid color left and ask
                // color right; an empty row gets the spread color.
                case QuoteType.BestBidAsk:
                    if (_oldCurrentGroupDictionary[keyValue].Volume > 0)
                    {
                        int middle = (VolumeWidth + PriceWidth) / 2;
                        DrawRectCommand.Add(res,
                            new SKRect(rowRect.Left, rowRect.Top, rowRect.Left + middle, rowRect.Bottom),
                            _highestBidBrush);
                        DrawRectCommand.Add(res,
                            new SKRect(rowRect.Left + middle, rowRect.Top, rowRect.Right, rowRect.Bottom),
                            _highestAskBrush);
                    }
                    else
                    {
                        DrawRectCommand.Add(res, rowRect,
                            _spreadBrush);
                    }

                    break;
                case QuoteType.BestBid:
                    DrawRectCommand.Add(res, rowRect,
                        _oldCurrentGroupDictionary[keyValue].Volume > 0 ? _highestBidBrush : _spreadBrush);
                    break;
                case QuoteType.BestAsk:
                    DrawRectCommand.Add(res, rowRect,
                        _oldCurrentGroupDictionary[keyValue].Volume > 0 ? _highestAskBrush : _spreadBrush);
                    break;
                // Auction rows split the volume strip: ask on the left half and bid on the right,
                // each using the volume background only when positive.
                case QuoteType.AuctionBidAsk:
                    int vol = VolumeWidth / 2;
                    DrawRectCommand.Add(res,
                        rowRect,
                        _spreadBrush);

                    DrawRectCommand.Add(res,
                        new SKRect(rowRect.Left, rowRect.Top, rowRect.Left + vol, rowRect.Bottom),
                        _oldCurrentGroupDictionary[keyValue].AuctionAskVolume > 0 ? _askBackVolBrush : _askBrush);
                    DrawRectCommand.Add(res,
                        new SKRect(rowRect.Left + vol, rowRect.Top, rowRect.Left + VolumeWidth, rowRect.Bottom),
                        _oldCurrentGroupDictionary[keyValue].AuctionBidVolume > 0 ? _bidBackVolBrush : _bidBrush);
                    break;
            }

            // The auction price flag paints the price strip on top of the row color.
            if (_oldCurrentGroupDictionary[keyValue].IsAuctionPrice)
            {
                DrawRectCommand.Add(res,
                    new SKRect(
                        rowRect.Left + VolumeWidth,
                        rowRect.Top,
                        rowRect.Right,
                        rowRect.Bottom),
                    _auctionBrush);
            }

            // Grid lines are drawn again over the quote strips so the row fill does not hide them.
            if (ConfigManager.DOM.ShowGrid)
            {
                if (majorGridLine)
                {
                    viewModel.DrawGridLine(ref res, domRenderOptions,
                        new SKRect(Rect.Left, Rect.Top, Rect.Left + VolumeWidth + PriceWidth, Rect.Bottom), keyValue,
                        true);
                }
                else if (minorGridLine)
                {
                    viewModel.DrawGridLine(ref res, domRenderOptions,
                        new SKRect(Rect.Left, Rect.Top, Rect.Left + VolumeWidth + PriceWidth, Rect.Bottom), keyValue, false);
                }
            }

            // Limit color goes over the quote strips last.
            if (priceLimitPaint != null)
            {
                DrawRectCommand.Add(res,
                        new SKRect(rowRect.Left, rowRect.Top, rowRect.Right,
                            rowRect.Bottom),
                        priceLimitPaint);
            }

            // Base label paint; GetVolumeColor can swap it for a large-volume paint below.
            var borderPen = _volumeTextPaint;

            // Auction rows draw both halves through DrawVolumeInfo, which also queues their
            // labels.
            if (_oldCurrentGroupDictionary[keyValue].Type == QuoteType.AuctionBidAsk)
            {
                DrawVolumeInfo(res, _oldCurrentGroupDictionary[keyValue], y, fullScaleVolume, domUserConfig,
                    viewModel);
            }
            else if (_oldCurrentGroupDictionary[keyValue].Volume > 0
                     && (_oldCurrentGroupDictionary[keyValue].Type != QuoteType.BestBidAsk
                         || viewModel.Symbol?.Exchange is ExchangeType.Kucoin or ExchangeType.BinanceAlpha))
            {
                // Bar width is VolumeWidth scaled by volume over full scale, capped at the strip:
                // width 60, volume 500, full scale 1000 gives 30 pixels. BestBidAsk rows get a bar
                // only on the two exchanges in the condition. IsAskVolume's result goes in as
                // GetVolumeColor's isBid flag, where true picks the ask brushes.
                bool isBid = _oldCurrentGroupDictionary[keyValue]
                    .IsAskVolume(domRenderOptions.QuoteRenderElements.BestAsk);
                var rectarg = new SKRect((int)Rect.Left, rowRect.Top, (int)Rect.Left +
                    (int)Math.Min((double)VolumeWidth,
                        (double)VolumeWidth *
                        (double)_oldCurrentGroupDictionary[keyValue].Volume / (double)fullScaleVolume),
                    rowRect.Bottom);

                (SKPaint volume, SKPaint paint) =
                    GetVolumeColor(_oldCurrentGroupDictionary[keyValue].Volume, isBid, v, domUserConfig);

                DrawRectCommand.Add(res, rectarg, volume);
                borderPen = paint;
            }

            // The position range from above tints the price strip with the profit or loss brush.
            if (pos != null && keyValue >= firstOrder && keyValue <= secondOrder)
            {
                var orderRect = new SKRect((int)Rect.Left + VolumeWidth, rowRect.Top,
                    (int)Rect.Left + VolumeWidth + PriceWidth,
                    rowRect.Bottom);
                DrawRectCommand.Add(res, orderRect, textPen);
            }

            // Only visible orders count. Each drawn one is recorded so its row redraws next frame
            // after the order leaves.
            if (domRenderOptions.VisualOrders.TryGetValue(y, out VisualOrder actualOrder)
                && VisualOrder.IsVisible(actualOrder.RelatedOrders.First()))
            {
                _orderPriceRanges.Add(new PriceRange { MinPrice = keyValue, MaxPrice = keyValue });
                var rect = new SKRect((int)Rect.Left, rowRect.Top, (int)Rect.Left + VolumeWidth + PriceWidth,
                    rowRect.Bottom);
                // Stop wins over trigger, then stop loss, then take profit, then plain limit. SL
                // and TP rows stay unhighlighted while their orders are being dragged.
                if (actualOrder.Types.HasAnyFlags(VisualOrder.VisualOrderType.Stop))
                {
                    DrawRectCommand.Add(res, rect,
                        actualOrder.RelatedOrders.First().Side == OrderSide.Buy ? _stopBuyBrush : _stopSellBrush);
                }
                else if (actualOrder.Types.HasAnyFlags(VisualOrder.VisualOrderType.Trigger))
                {
                    DrawRectCommand.Add(res, rect,
                        actualOrder.RelatedOrders.First().Side == OrderSide.Buy
                            ? _triggerBuyBrush
                            : _triggerSellBrush);
                }
                else if (actualOrder.Types.HasAnyFlags(
                             VisualOrder.VisualOrderType.StopLoss))
                {
                    if (!IsMovedOrderRow(actualOrder, _parent.MovedOrder))
                    {
                        DrawRectCommand.Add(res, rect, _slBrush);
                    }
                }
                else if (actualOrder.Types.HasAnyFlags(
                             VisualOrder.VisualOrderType.TakeProfit))
                {
                    if (!IsMovedOrderRow(actualOrder, _parent.MovedOrder))
                    {
                        DrawRectCommand.Add(res, rect, _tpBrush);
                    }
                }
                else
                {
                    DrawRectCommand.Add(res, rect, _limitOrderBrush);
                }
            }

            // Volume labels are queued rather than drawn so they can be clipped to the volume
            // strip in one pass; dollar volumes on bid, ask and spread rows get a trailing $.
            if (_oldCurrentGroupDictionary[keyValue].VolumeText is { Length: > 0 }
                && _oldCurrentGroupDictionary[keyValue].Type != QuoteType.AuctionBidAsk)
            {
                var volumeRect = new SKRect((int)Rect.Left, rowRect.Top,
                    (int)Rect.Left + VolumeWidth,
                    y + viewModel.QuoteElementHalfHeight);

                _volumeTexts.Add((_oldCurrentGroupDictionary[keyValue].VolumeInDollars
                                  && _oldCurrentGroupDictionary[keyValue].Type is QuoteType.Bid or QuoteType.Ask
                                      or QuoteType.Spread
                        ? $"{_oldCurrentGroupDictionary[keyValue].VolumeText}$"
                        : _oldCurrentGroupDictionary[keyValue].VolumeText,
                        volumeRect.Left + 4,
                        volumeRect.Bottom - LineSpace, borderPen));
            }

            if (_oldCurrentGroupDictionary[keyValue].PriceText is { Length: > 0 } priceText)
            {

                // Semibold price text on major grid rows whenever grid pricing is enabled, and on
                // minor rows only in OnMinorLines mode.
                var textPaint = (majorGridLine &&
                                 ConfigManager.DOM.GridPriceMode != DOMGridPriceMode.Disabled)
                                || (minorGridLine &&
                                    ConfigManager.DOM.GridPriceMode == DOMGridPriceMode.OnMinorLines)
                    ? _boldPriceTextPaint
                    : _priceTextPaint;

                var priceRect = new SKRect((int)Rect.Left + VolumeWidth, rowRect.Top, (int)Rect.Left + VolumeWidth +
                    PriceWidth,
                    y + viewModel.QuoteElementHalfHeight);

                DrawTextCommand.Add(res, priceText, priceRect.Left + 4,
                    priceRect.Bottom - LineSpace, textPaint);
            }
        }

        // Labels are drawn under a clip to the volume strip so long text cannot spill into the
        // prices.
        if (_volumeTexts.Count > 0)
        {
            var cursorRect = new SKRect((int)Rect.Left, Rect.Top, (int)Rect.Left + VolumeWidth, Rect.Bottom);
            var save = SaveCommand.Add(res);
            ClipRectCommand.Add(res, cursorRect);
            foreach ((string itemContent, float itemX, float itemY, SKPaint itemPaint) in _volumeTexts)
            {
                DrawTextCommand.Add(res, itemContent, itemX, itemY, itemPaint);
            }

            RestoreCommand.Add(res, save);
        }

        // Order labels are centred in their bounds, and the background behind them stretches from
        // the price strip's edge to the area's right edge when that is wider. In auction mode,
        // sell-only labels start right after the price strip.
        foreach (var (_, order) in domRenderOptions.VisualOrders)
        {
            if (!VisualOrder.IsVisible(order.RelatedOrders.First()))
            {
                continue;
            }

            if (!string.IsNullOrEmpty(order.Text))
            {
                var left = Rect.Left + PriceWidth + VolumeWidth;
                var orderRect = !domRenderOptions.QuoteRenderElements.AuctionMode || !order.IsSellOnly ?
                        order.GetShiftedBounds(Rect.Right) :
                        new SKRect(left, order.Bounds.Top, left + order.Bounds.Width, order.Bounds.Bottom);

                var middle = new SKRect(left, orderRect.Top, Rect.Right, orderRect.Bottom);
                DrawRectCommand.Add(res,
                    middle.Width > orderRect.Width ? middle : orderRect,
                    _backItemRulerBrush);

                DrawTextCommand.Add(res, order.Text,
                    orderRect.Left +
                    (orderRect.Width - viewModel.SimpleMeasureText(order.Text, false, false)) / 2f,
                    orderRect.Bottom - LineSpace,
                    _orderVolumeTextPaint);
            }
        }

        // The position result goes on the average price's row, clamped into the best bid to best
        // ask band: average 110 with best ask 105 puts it on the 105 row.
        if (ConfigManager.DOM.DisplayResult && pos != null)
        {

            var bestPrice = viewModel.PriceToY(
                domRenderOptions.MiddlePrice, domRenderOptions.ScalePrice,
                averagePrice > domRenderOptions.QuoteRenderElements.BestAsk
                    ? domRenderOptions.QuoteRenderElements.BestAsk
                    : averagePrice < domRenderOptions.QuoteRenderElements.BestBid
                        ? domRenderOptions.QuoteRenderElements.BestBid
                        : averagePrice,
                domRenderOptions.MiddleY);

            // Подсчет прибыли/убытка - тут используется средняя цена или цена аск/бид (при условии что это крипта)
            decimal result = viewModel.HasPosition
                ? pos.GetUnrealizedProfit(ConfigManager.Trade.CalculateAveragePrice,
                    ConfigManager.DOM.ProfitDisplay)
                : -1;

            // Смена цвета, если результат >\<, 0
            var paintRes = result > 0 ? _blueTextPaint : _redTextPaint;

            // Money shows two decimals below 1 and whole units otherwise, and percent shows one
            // decimal; other modes keep the plain culture string. Without HasPosition the result
            // is -1 and uses the loss paint.
            string text = result.ToString(CultureInfo.CurrentCulture);
            switch (ConfigManager.DOM.ProfitDisplay)
            {
                case ProfitDisplayType.Money:
                    text = Math.Abs(result) < 1
                        ? string.Concat(result.ToString("0.00", CultureInfo.CurrentCulture), "$")
                        : $"{result:0}$";
                    break;
                case ProfitDisplayType.Percent:
                    text = $"{result:0.0}%";
                    break;
            }

            string fam = viewModel.NormalTypeFaceFamilyName;
            // The font shrinks until the text fits the order space plus price strip, less one
            // border width.
            var actualPaint = ApproxPaint(viewModel, text, viewModel.QuoteVolumeFontMeasure, fam, 0,
                ConfigManager.DOM.OrderSpaceWidth + PriceWidth - viewModel.RenderSettings.QuoteBorderWidth);
            float needWith = TextBlobCache.MeasureText(text, actualPaint);
            // When the text is wider than the order space less three borders, a background is laid
            // under it, growing leftwards from the right edge.
            if (needWith > domRenderOptions.OrderSpaceWidth -
                3 * viewModel.RenderSettings.QuoteBorderWidth)
            {
                var fill = new SKRect((int)Rect.Right - needWith -
                                      (3 * viewModel.RenderSettings.QuoteBorderWidth),
                    bestPrice - viewModel.QuoteElementHalfHeight,
                    (int)Rect.Right, bestPrice - viewModel.QuoteElementHalfHeight + viewModel.QuoteElementHeight);
                DrawRectCommand.Add(res, fill, _backItemRulerBrush);
            }

            var rect = new SKRect(
                Rect.Left + VolumeWidth + PriceWidth + viewModel.RenderSettings.QuoteBorderWidth + 3,
                bestPrice - viewModel.QuoteElementHalfHeight,
                Rect.Left + VolumeWidth + PriceWidth + 3 + domRenderOptions.OrderSpaceWidth,
                bestPrice - viewModel.QuoteElementHalfHeight + viewModel.QuoteElementHeight);

            DrawTextCommand.Add(res, text, rect.Left, rect.Bottom - LineSpace, paintRes);
        }

        // Best prices seen this frame are stored.
        if (_cachedBestAsk != domRenderOptions.QuoteRenderElements.BestAsk
            || _cachedBestBid != domRenderOptions.QuoteRenderElements.BestBid)
        {
            _cachedBestBid = domRenderOptions.QuoteRenderElements.BestBid;
            _cachedBestAsk = domRenderOptions.QuoteRenderElements.BestAsk;
        }

        // Hands the processed options to the view model before the base area adds its commands.
        viewModel.RenderingOptionsProcessed(domRenderOptions);

        base.InternalBuildBackground(ref res, domRenderOptions);
    }

    protected override void InternalBuildMiddle(ref List<IRenderCommand> res, IRenderOptions options)
    {
        // Draws summary bands for orders outside the visible book, one at the top and one at the
        // bottom, then the full-scale volume hint. Any exception is logged as a render error
        // instead of propagating.
        try
        {
            if (_domParent.ViewModel is not { } viewModel) return;
            if (options is not DomRenderOptions domRenderOptions) return;

            // With no orders only the volume hint can appear.
            if (domRenderOptions.VisualOrders.Count == 0)
            {
                DrawVolumeChangeInfo(ref res, viewModel, domRenderOptions);
                return;
            }

            var visualOrderUps = new List<VisualOrder>(viewModel.VisualOrders.Count);
            var visualOrderDowns = new List<VisualOrder>(viewModel.VisualOrders.Count);
            var actualDom = Rect;

            // With a position, the position panel takes PositionHeight from the bottom or top,
            // depending on where trade stats are shown, and orders under it count as off-screen.
            if (domRenderOptions.HasPosition)
            {
                actualDom = ConfigManager.DOM.DisplayBottomTradeStats
                    ? new SKRect(actualDom.Left, actualDom.Top, actualDom.Right,
                        actualDom.Bottom - DomViewModel.PositionHeight)
                    : new SKRect(actualDom.Left, actualDom.Top + DomViewModel.PositionHeight,
                        actualDom.Right, actualDom.Bottom);
            }

            // When order sums are hidden, orders are split by y into those above and below the
            // visible rect. Otherwise they are split by price: at or above the best ask goes up,
            // at or below the best bid goes down, and orders inside the spread are not summed.
            var notGrouped = ConfigManager.DOM.OrdersSum == OrdersSumType.Hidden;
            var book = viewModel.Symbol?.OrderBook;
            // Book prices take priority over the view model's when a symbol is set.
            var bestBid = book?.BestBid ?? viewModel.BestBid;
            var bestAsk = book?.BestAsk ?? viewModel.BestAsk;

            foreach (var order in domRenderOptions.VisualOrders)
            {
                if (notGrouped)
                {
                    if (order.Key < actualDom.Top)
                    {
                        visualOrderUps.Add(order.Value);
                    }
                    else if (order.Key > actualDom.Bottom)
                    {
                        visualOrderDowns.Add(order.Value);
                    }
                }
                else
                {
                    if (order.Value.Price >= bestAsk)
                    {
                        visualOrderUps.Add(order.Value);
                    }
                    else if (order.Value.Price <= bestBid)
                    {
                        visualOrderDowns.Add(order.Value);
                    }
                }
            }

            if (visualOrderDowns.Count == 0 && visualOrderUps.Count == 0)
            {
                DrawVolumeChangeInfo(ref res, viewModel, domRenderOptions);
                return;
            }

            var qouteRect = new SKRect(
                (int)Rect.Left,
                (int)Rect.Top,
                (int)Rect.Right,
                (int)Rect.Bottom);

            // Summary bands are clipped to the area.
            var save = SaveCommand.Add(res);
            ClipRectCommand.Add(res, qouteRect);

            DrapVisualGroupsInfo(ref res, visualOrderUps, viewModel, true, domRenderOptions);
            // A drawn bottom band moves the volume hint up one row.
            bool visualOrderDownGroupDrew =
                DrapVisualGroupsInfo(ref res, visualOrderDowns, viewModel, false, domRenderOptions);

            RestoreCommand.Add(res, save);

            DrawVolumeChangeInfo(ref res, viewModel, domRenderOptions, visualOrderDownGroupDrew);

            base.InternalBuildMiddle(ref res, domRenderOptions);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.RenderError, ex);
        }
    }

    #endregion

    #region Служебный код
    /// <summary>
    /// The whole area is one hover target.
    /// </summary>
    protected override IMouseInteractionObject InternalHover(Point cursorLocation)
    {
        return this;
    }

    /// <summary>
    /// Упрощенный подбор размера шрифта
    /// </summary>
    private static SKPaint ApproxPaint(DomViewModel viewModel, string text, SKPaint currentPaint, string familyName, int startX, int width)
    {
        // Returns the given paint when the text fits. Otherwise it rebuilds the paint one point
        // smaller at a time until the text is narrower than width or the size reaches 4. Example:
        // text too wide at 14 and 13 but fitting at 12 returns the 12-point paint.
        SKPaint paint = currentPaint;
        if (TextBlobCache.MeasureText(text, paint) + startX > width)
        {
            bool measured = false;
            float ts = currentPaint.TextSize;
            while (!measured && paint.TextSize > 4f)
            {
                ts--;
                paint = RenderInfo.GetTextSkPaint(viewModel, paint.Color, ts, paint.Typeface, familyName);
                if (TextBlobCache.MeasureText(text, paint) < width)
                {
                    break;
                }
            }
        }

        return paint;
    }

    /// <summary>
    /// Получаем цвет плотности и краску текста объема
    /// </summary>
    private (SKPaint volumeBar, SKPaint values) GetVolumeColor(Int128 volume, bool isBid, bool isLight,
        DOMUserConfig domUserConfig)
    {
        // Thresholds are checked from the top: at or above the second one gives the big brush and
        // second large text paint, at or above the first the medium brush and first large paint,
        // else the base pair. A threshold of 0 or less is ignored. Example: thresholds 1000 and
        // 5000 with volume 3000 gives medium.
        SKPaint barPaint = isBid ? _askVolumeBrush : _bidVolumeBrush;
        SKPaint textPaint = _volumeTextPaint;

        // Dollar mode compares against the USD thresholds.
        Int128 right = isLight
            ? domUserConfig.GeneralConfig.BigVolume1InUSD128
            : domUserConfig.GeneralConfig.BigVolume1Long;

        Int128 right2 = isLight
            ? domUserConfig.GeneralConfig.BigVolume2InUSD128
            : domUserConfig.GeneralConfig.BigVolume2Long;

        if (volume >= right2 && right2 > 0)
        {
            barPaint = isBid ? _askBigVolumeBrush : _bidBigVolumeBrush;
            textPaint = _largeVolumeText2Paint;
        }
        else if (volume >= right && right > 0)
        {
            barPaint = isBid ? _askMediumVolumeBrush : _bidMediumVolumeBrush;
            textPaint = _largeVolumeText1Paint;
        }

        return (barPaint, textPaint);
    }

    private void DrawVolumeInfo(List<IRenderCommand> res, QuoteRenderElement quote, int y,
        Int128 fullScaleVolume, DOMUserConfig domUserConfig, DomViewModel viewModel)
    {
        // Draws an auction row's two bars, ask from the left edge and bid from the middle. Each is
        // scaled against full scale and capped at half the volume strip, and labels go into
        // _volumeTexts for the clipped pass.
        int halfWidth = VolumeWidth / 2;
        int top = y - viewModel.QuoteElementHalfHeight;
        int bottom = top + viewModel.QuoteElementHeight;
        bool inDollars = domUserConfig.GeneralConfig.EffectiveVolumeInDollars;

        DrawAuctionVolume(quote.AuctionAskVolume, quote.AuctionAskVolumeText, (int)Rect.Left, true);
        DrawAuctionVolume(quote.AuctionBidVolume, quote.AuctionBidVolumeText, (int)Rect.Left + halfWidth, false);

        void DrawAuctionVolume(Int128 volume, string text, int left, bool isAsk)
        {
            // An empty side draws nothing.
            if (volume <= 0)
            {
                return;
            }

            (SKPaint volumeBar, SKPaint textPaint) = GetVolumeColor(volume, isAsk, inDollars, domUserConfig);

            var rect = new SKRect(left, top,
                left + (int)Math.Min((double)halfWidth, halfWidth * (double)volume / (double)fullScaleVolume),
                bottom);
            DrawRectCommand.Add(res, rect, volumeBar);

            if (!string.IsNullOrEmpty(text))
            {
                // The baseline sits LineSpace above the row bottom, like the other labels.
                _volumeTexts.Add((text, left + 4,
                    y + viewModel.QuoteElementHalfHeight - LineSpace, textPaint));
            }
        }
    }

    private void ClearLocalCache()
    {
        // Both the snapshots and last frame's ranges go, so every row redraws.
        _oldCurrentGroupDictionary.Clear();
        _orderPriceRanges = [];
    }

    private bool HasVolumeSettingsChanged(DOMUserConfig domUserConfig)
    {
        // Compares and stores the long-form full scale, accuracy, minimize flag and both long
        // thresholds; USD thresholds are not tracked here. Returns true when any of them differed.
        bool changed = false;

        if (domUserConfig.GeneralConfig.FullScaleVolumeLong != _lastFullScaleVolume)
        {
            changed = true;
            _lastFullScaleVolume = domUserConfig.GeneralConfig.FullScaleVolumeLong;
        }

        if (domUserConfig.GeneralConfig.Accuracy != _lastAccuracy)
        {
            changed = true;
            _lastAccuracy = domUserConfig.GeneralConfig.Accuracy;
        }

        if (domUserConfig.GeneralConfig.MinimizeVolume != _lastMinimizeVolume)
        {
            changed = true;
            _lastMinimizeVolume = domUserConfig.GeneralConfig.MinimizeVolume;
        }

        if (domUserConfig.GeneralConfig.BigVolume1Long != _lastBigVolume1)
        {
            changed = true;
            _lastBigVolume1 = domUserConfig.GeneralConfig.BigVolume1Long;
        }

        if (domUserConfig.GeneralConfig.BigVolume2Long != _lastBigVolume2)
        {
            changed = true;
            _lastBigVolume2 = domUserConfig.GeneralConfig.BigVolume2Long;
        }

        return changed;
    }

    private int GetMaxAbsoluteWidth()
    {
        // Largest width the area may take: the parent width less the expanded sibling's minimum.
        // When neither sibling is expanded, it is less the clusters area's full width and the
        // deals minimum. It is 0 without a parent or cluster and deals areas.
        if (Parent == null)
        {
            return 0;
        }

        if (_parent.ClusterDeals is not { } clusterDeals)
        {
            return 0;
        }

        var clustersArea = clusterDeals.ClustersArea;
        var dealsArea = clusterDeals.DealsArea;

        if (clustersArea.IsExpandedArea)
        {
            return (int)(Parent.Width - clustersArea.MinAbsoluteWidth);
        }

        if (dealsArea.IsExpandedArea)
        {
            return (int)(Parent.Width - dealsArea.MinAbsoluteWidth);
        }

        return (int)(Parent.Width - (decimal)(clustersArea.GetFullBounds().Width + dealsArea.MinAbsoluteWidth));
    }

    private void CalcPaintCache(Symbol symbol, DomViewModel viewModel, long middlePrice, long scalePrice,
        bool updateWidth)
    {
        // Highest visible price: middle 10000, PriceCount 11 and step 5 give 10055. Its text,
        // formatted like the rows, is measured in semibold when grid pricing is on, and 6 pixels
        // of padding are added, to set PriceWidth.
        _maxPrice = middlePrice + PriceCount * scalePrice;
        if (_maxPrice <= 0)
        {
            return;
        }

        _maxPriceText = TextUtility.ValueToText(_maxPrice, symbol.TickSizeCount, false,
            viewModel.RenderScaleAccuracy, true, ConfigManager.DOM.MinimalShortSymbolsCount);
        PriceWidth = viewModel.SimpleMeasureText(_maxPriceText, true,
            ConfigManager.DOM.GridPriceMode != DOMGridPriceMode.Disabled) + 6;
        // Clears the flag set by OnUpdateSettingsFont so the next frame does not measure again.
        _resetPaintCache = false;
        AdjustWidth(updateWidth);
    }

    private void AdjustWidth(bool updateWidth)
    {
        // Nothing to lay out until a price width has been measured.
        if (PriceWidth == 0)
        {
            return;
        }

        // With no stored width, the two strips share 105 pixels and the order space is added:
        // PriceWidth 45 gives VolumeWidth 60 and Width 105 plus the order space. The root area
        // then relays out.
        if (Width == -1)
        {
            VolumeWidth = 105 - PriceWidth;
            Width = VolumeWidth + PriceWidth + ConfigManager.DOM.OrderSpaceWidth;
            _domParent.RootArea.UpdateBounds();
            return;
        }

        // Keeps VolumeWidth and updates the total for a new price or order space width, then
        // relays out.
        if (updateWidth)
        {
            Width = VolumeWidth + PriceWidth + ConfigManager.DOM.OrderSpaceWidth;
            _domParent.RootArea.UpdateBounds();
            return;
        }

        // Otherwise the rect width is fixed and the volume strip takes what is left: 200 wide with
        // price 45 and order space 40 leaves 115. The minimum width keeps the price strip, the
        // order space and 25 pixels of margin.
        VolumeWidth = (int)(Rect.Width - PriceWidth - ConfigManager.DOM.OrderSpaceWidth);
        MinAbsoluteWidth = PriceWidth + ConfigManager.DOM.OrderSpaceWidth + PriceCountSideMargin;
        MaxAbsoluteWidth = GetMaxAbsoluteWidth();
    }

    private void UpdatePaints(DomViewModel viewModel)
    {
        // All text paints use the volume font size except the two price paints; the semibold
        // variants serve grid prices and the bottom hint.
        _volumeTextPaint = RenderInfo.GetTextSkPaint(viewModel, viewModel.RenderSettings.VolumeFontColor,
            viewModel.QuoteVolumeFontMeasure.TextSize, viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
        _largeVolumeText1Paint = RenderInfo.GetTextSkPaint(viewModel, viewModel.RenderSettings.LargeVolume1FontColor,
            viewModel.QuoteVolumeFontMeasure.TextSize, viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
        _largeVolumeText2Paint = RenderInfo.GetTextSkPaint(viewModel, viewModel.RenderSettings.LargeVolume2FontColor,
            viewModel.QuoteVolumeFontMeasure.TextSize, viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
        _priceTextPaint = RenderInfo.GetTextSkPaint(viewModel, viewModel.RenderSettings.PriceFontColor,
            viewModel.QuotePriceFontMeasure.TextSize, viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
        _boldPriceTextPaint = RenderInfo.GetTextSkPaint(viewModel, viewModel.RenderSettings.PriceFontColor,
            viewModel.QuotePriceFontMeasure.TextSize, viewModel.SemiBoldTypeFace,
            viewModel.SemiBoldTypeFaceFamilyName);
        _orderVolumeTextPaint = RenderInfo.GetTextSkPaint(viewModel, viewModel.RenderSettings.OrderVolumeFontColor,
            viewModel.QuoteVolumeFontMeasure.TextSize, viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
        _rulerTextPaint = RenderInfo.GetTextSkPaint(viewModel, viewModel.RenderSettings.QuotesRulerForeColor,
            viewModel.QuoteVolumeFontMeasure.TextSize, viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
        _boldRulerTextPaint = RenderInfo.GetTextSkPaint(viewModel, viewModel.RenderSettings.QuotesRulerForeColor,
            viewModel.QuoteVolumeFontMeasure.TextSize, viewModel.SemiBoldTypeFace,
            viewModel.SemiBoldTypeFaceFamilyName);
        _blueTextPaint = RenderInfo.GetTextSkPaint(viewModel, CashInColor,
            viewModel.QuoteVolumeFontMeasure.TextSize, viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
        _redTextPaint = RenderInfo.GetTextSkPaint(viewModel, CashOutColor,
            viewModel.QuoteVolumeFontMeasure.TextSize, viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
        _moreOrdersPaint = RenderInfo.GetTextSkPaint(viewModel, viewModel.RenderSettings.MoreOrdersForeground,
            viewModel.QuoteVolumeFontMeasure.TextSize, viewModel.NormalTypeFace, viewModel.NormalTypeFaceFamilyName);
    }

    private void DrawVolumeChangeInfo(ref List<IRenderCommand> res, DomViewModel viewModel,
        DomRenderOptions domRenderOptions, bool bottomGroupDrawn = false)
    {
        // The hint shows only in mouse-wheel volume mode, while the window is not scrolling and
        // the cursor is over the deals area or this area.
        if (!DomViewModel.AdjustVolumesByMouseWheelMode)
        {
            return;
        }

        if (_domParent.LastCursorPoint is not { } cursor || _domParent.NeedScroll)
        {
            return;
        }

        float cursorX = (float)cursor.X;
        float cursorY = (float)cursor.Y;
        if (!_domParent.DealsArea.GetFullBounds().Contains(cursorX, cursorY) && !Rect.Contains(cursorX, cursorY))
        {
            return;
        }

        // Stacks above the bottom order band and the bottom position panel when they are present.
        int groupOffset = bottomGroupDrawn ? viewModel.QuoteElementHeight : 0;
        int positionOffset = domRenderOptions.HasPosition && ConfigManager.DOM.DisplayBottomTradeStats
            ? DomViewModel.PositionHeight
            : 0;

        var rect = new SKRect(
            (int)Rect.Left,
            Rect.Bottom - groupOffset - positionOffset,
            (int)Rect.Left + VolumeWidth + PriceWidth,
            Rect.Bottom - viewModel.QuoteElementHeight - groupOffset - positionOffset);
        DrawRectCommand.Add(res, rect, _rulerBrush);

        // Text is the full-scale volume in dollars or units, whichever mode is active.
        string text = TextUtility.ValueToText(
            viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars
                ? viewModel.UserSettings.GeneralConfig.FullScaleVolumeInUSD
                : viewModel.UserSettings.GeneralConfig.FullScaleVolume,
            "0", false);

        DrawTextCommand.Add(res, text, Rect.Left + 4,
            Rect.Bottom - groupOffset - positionOffset - LineSpace, _boldRulerTextPaint);
    }

    private bool DrapVisualGroupsInfo(ref List<IRenderCommand> res, List<VisualOrder> visualGroups, DomViewModel viewModel,
        bool isUp,
        DomRenderOptions domRenderOptions)
    {
        // Sums the orders on one side and draws up to two rows, a sell band and a buy band under
        // it. Returns whether any band was drawn.
        var book = viewModel.Symbol;
        if (visualGroups.Count == 0 || book == null)
        {
            return false;
        }

        decimal sellSum = 0, buySum = 0;

        int buyCount = 0, sellCount = 0;
        // Dollar sums need both effective dollar volume and the orders-in-dollars option; unit
        // sums add the full quantity.
        var resultInDollars = viewModel.UserSettings.GeneralConfig.EffectiveVolumeInDollars
                              && viewModel.UserSettings.GeneralConfig.OrdersInDollars;
        string stepFormat = book.StepSizeFormatSeparated;
        foreach (var orders in visualGroups)
        {
            foreach (var order in orders.RelatedOrders)
            {
                if (order.Side == OrderSide.Buy)
                {
                    if (resultInDollars)
                    {
                        // Dollar value counts only the unfilled part, price times quantity less
                        // executed, and orders without a limit price use the stop price. Example:
                        // 10 ordered, 4 executed at 2.5 gives 15.
                        long price = order.Price is null or 0 ? order.StopPrice.GetValueOrDefault() : order.Price.Value;
                        decimal realPrice = order.Symbol.GetRealPrice(price);
                        buySum += order.Quantity * realPrice - order.ExecutedQuantity * realPrice;
                    }
                    else
                    {
                        buySum += order.Quantity;
                    }

                    buyCount++;
                }
                else
                {
                    if (resultInDollars)
                    {
                        long price = order.Price is null or 0 ? order.StopPrice.GetValueOrDefault() : order.Price.Value;
                        decimal realPrice = order.Symbol.GetRealPrice(price);
                        sellSum += order.Quantity * realPrice - order.ExecutedQuantity * realPrice;
                    }
                    else
                    {
                        sellSum += order.Quantity;
                    }

                    sellCount++;
                }
            }
        }

        // The top band starts at the area top. The bottom one is one row high, or two when both
        // buys and sells exist, so it ends at the area bottom.
        float top = isUp
            ? Rect.Top
            : Rect.Bottom -
              viewModel.QuoteElementHeight * (sellCount * buyCount > 0 ? 2 : 1);

        // The position panel shifts a band away from its edge by PositionHeight.
        if (domRenderOptions.HasPosition)
        {
            if (isUp && !ConfigManager.DOM.DisplayBottomTradeStats)
            {
                top += DomViewModel.PositionHeight;
            }
            else if (!isUp && ConfigManager.DOM.DisplayBottomTradeStats)
            {
                top -= DomViewModel.PositionHeight;
            }
        }

        bool drew = false;

        if (buyCount > 0)
        {
            string sum = string.Empty;
            if (buySum > 0)
            {
                if (resultInDollars)
                {
                    string tickSizeFormat = NumericUtility.SeparatedThousandsFormat;
                    // Dollar sums under 10 get up to two decimals added to the thousands format.
                    if (buySum < 10)
                    {
                        tickSizeFormat += $"{NumericUtility.DecimalSeparator}##";
                    }

                    sum = "$ " + buySum.ToString(tickSizeFormat, NumericUtility.InvariantCultureInfo)
                        .Trim();
                }
                else
                {
                    sum = buySum.ToString(stepFormat, NumericUtility.InvariantCultureInfo)
                        .Trim();
                }
            }

            // The buy row sits under the sell row when both are present.
            float top1 = sellCount > 0 ? top + viewModel.QuoteElementHeight : top;

            var rect = new SKRect((int)Rect.Left, (int)top1, (int)Rect.Right,
                (int)top1 + viewModel.QuoteElementHeight);
            var paint = _moreOrdersPaint;
            DrawRectCommand.Add(res, rect, _moreOrdersBrush);
            DrawTextCommand.Add(res, buyCount.ToString(CultureInfo.InvariantCulture),
                rect.Left + 4, rect.Bottom - LineSpace, paint);
            var buySumWidth = viewModel.SimpleMeasureText(sum, false, false);
            // The sum is right aligned over its own strip of the band color.
            DrawRectCommand.Add(res,
                new SKRect(rect.Right - buySumWidth, rect.Top, rect.Right, rect.Bottom), _moreOrdersBrush);
            if (!string.IsNullOrEmpty(sum))
            {
                DrawTextCommand.Add(res, sum,
                    rect.Right - buySumWidth,
                    rect.Bottom - LineSpace,
                    paint);
            }

            drew = true;
        }

        if (sellCount > 0)
        {
            string sum = string.Empty;
            if (sellSum > 0)
            {
                if (resultInDollars)
                {
                    string tickSizeFormat = NumericUtility.SeparatedThousandsFormat;
                    if (sellSum < 10)
                    {
                        tickSizeFormat += $"{NumericUtility.DecimalSeparator}##";
                    }

                    sum = "$ " + sellSum.ToString(tickSizeFormat, NumericUtility.InvariantCultureInfo)
                        .Trim();
                }
                else
                {
                    sum = sellSum.ToString(stepFormat, NumericUtility.InvariantCultureInfo)
                        .Trim();
                }
            }

            // The sell row always takes the first row of the band.
            float typ = top;
            var rect = new SKRect((int)Rect.Left, (int)typ, (int)Rect.Right,
                (int)typ + viewModel.QuoteElementHeight);
            var paint = _moreOrdersPaint;
            DrawRectCommand.Add(res, rect, _moreOrdersSellBrush);
            DrawTextCommand.Add(res,
                sellCount.ToString(CultureInfo.InvariantCulture), rect.Left + 4,
                rect.Bottom - LineSpace, paint);

            var sellSumWidth = viewModel.SimpleMeasureText(sum, false, false);
            DrawRectCommand.Add(res,
                new SKRect(rect.Right - sellSumWidth, rect.Top, rect.Right, rect.Bottom), _moreOrdersSellBrush);
            if (!string.IsNullOrEmpty(sum))
            {
                DrawTextCommand.Add(res, sum,
                    rect.Right - sellSumWidth,
                    rect.Bottom - LineSpace,
                    paint);
            }

            drew = true;
        }

        return drew;
    }

    private bool CanDrawRuler(DomRenderOptions options, DomViewModel vm)
    {
        // Needs a symbol with both best prices, at least one ruler type or range mode, and none of
        // the deals area's popup buttons active.
        if (vm.Symbol == null || vm.BestBid == 0 || vm.BestAsk == 0)
        {
            return false;
        }

        if (ConfigManager.DOM.RulerTypes.Count == 0 && !vm.IsRangeRulerModeEnabled)
        {
            return false;
        }

        var dealsArea = vm.OwnerWindow?.DealsArea;

        return dealsArea == null
               || (!dealsArea.TimeFrameButton.IsActive
                   && !dealsArea.ScaleButton.IsActive
                   && !dealsArea.LeverageButton.IsActive
                   && !dealsArea.TeamAlertButton.IsActive);
    }

    private long GetRulerEndPrice(DomViewModel vm, DomRenderOptions options)
    {
        // Range mode measures from the stored start price. Otherwise the end is the nearest best
        // price: hovering 120 with best ask 105 gives 105, and a hovered price inside the spread
        // returns itself.
        if (vm.IsRangeRulerModeEnabled)
        {
            return options.StartRulerPrice;
        }

        if (options.CurrentPrice > vm.BestAsk)
        {
            return vm.BestAsk;
        }

        if (options.CurrentPrice < vm.BestBid)
        {
            return vm.BestBid;
        }

        return options.CurrentPrice;
    }

    private (string? tickLabel, string? liquidityLabel, string? pnlLabel) GetRulerTexts(
        DomViewModel vm,
        DomRenderOptions options,
        long endPrice,
        long priceDifference)
    {
        string? tickCountTextResult = null;
        string? liquidityTextResult = null;
        string? pnlTextResult = null;

        var symbol = vm.Symbol;
        long cp = options.CurrentPrice;
        var list = ConfigManager.DOM.RulerTypes;

        bool isProp = ProductContext.Current.IsProp;

        // Prop with the ticks type builds a tick count. Otherwise percent shows when the percent
        // type is chosen, or for non-prop in range mode.
        if (isProp && list.Contains(DOMRulerType.Ticks))
        {
            if (DOMRulerCalculator.TryGetTickCount(endPrice, cp, vm.SymbolScalePrice, out int tickCount))
            {
                tickCountTextResult = DOMRulerCalculator.FormatTickCount(tickCount);
            }
        }
        else if (!isProp && vm.IsRangeRulerModeEnabled || list.Contains(DOMRulerType.Percent))
        {
            // Percent of the end price: distance 15 over 105 gives 14.29%.
            decimal v = (decimal)priceDifference * 100 / endPrice;
            tickCountTextResult = string.Create(
                CultureInfo.InvariantCulture,
                $"{v:0.00}%");
        }

        // Liquidity is summed between the two prices in the chosen unit and formatted with the
        // matching size count and accuracy.
        if (vm.IsRangeRulerModeEnabled || list.Contains(DOMRulerType.Liquidity))
        {
            bool effectiveVolumeInDollars = vm.UserSettings.GeneralConfig.EffectiveVolumeInDollars;
            long targetMin = Math.Min(endPrice, cp);
            long targetMax = Math.Max(endPrice, cp);

            var liquidity = vm.GetLiquidityInRange(
                targetMin,
                targetMax,
                effectiveVolumeInDollars,
                symbol.OrderBook.IsAllowCrossed);

            byte sizeCount = effectiveVolumeInDollars ? symbol.MoneySizeCount : symbol.StepSizeCount;
            byte accuracy = vm.UserSettings.GeneralConfig.GetAccuracy(effectiveVolumeInDollars);
            liquidityTextResult =
                TextUtility.ValueToText(liquidity, sizeCount, true, accuracy)
                ?? string.Empty;
        }

        // No PnL in connection preview mode.
        if (!vm.IsConnectionPreviewMode)
        {
            if (vm.IsRangeRulerModeEnabled || list.Contains(DOMRulerType.PnL))
            {
                if (isProp)
                {
                    // Prop with an open position values the move from its average entry to the
                    // hovered price. Without a position, the active order volume is valued from
                    // the end price to the hovered price.
                    Position? position = vm.Position;
                    decimal priceStepValue = vm.PriceStepValue.GetValueOrDefault();

                    decimal pnl;
                    if (position is { } existingPosition)
                    {
                        long quantity = existingPosition.Quantity;
                        decimal realQty = symbol.GetRealQuantity(quantity);
                        decimal entryPrice = symbol.GetRealPrice(
                            existingPosition.GetAveragePrice(ConfigManager.Trade.CalculateAveragePrice));
                        decimal exitPrice = symbol.GetRealPrice(cp);

                        pnl = DOMRulerCalculator.CalculatePnl(
                            entryPrice,
                            exitPrice,
                            realQty,
                            quantity < 0,
                            symbol.TickSize,
                            priceStepValue);
                    }
                    else
                    {
                        decimal activeVolume = vm.GetActiveVolume(endPrice);
                        decimal entryPrice = symbol.GetRealPrice(endPrice);
                        decimal exitPrice = symbol.GetRealPrice(cp);

                        pnl = DOMRulerCalculator.CalculatePotentialPnl(
                            entryPrice,
                            exitPrice,
                            activeVolume,
                            symbol.TickSize,
                            priceStepValue);
                    }

                    pnlTextResult = DOMRulerCalculator.FormatPnl(pnl, TextUtility.MoneyUnitCaption);
                }
                else
                {
                    // Non-prop notional is quantity times the best ask, rounded up, positive when
                    // the move favours the position, then scaled by the percent move. Example: 2
                    // at 50 is 100, a long with the hovered price above the end gives +100, and
                    // 10% yields $10.
                    decimal pnl;
                    decimal v = (decimal)priceDifference * 100 / endPrice;

                    decimal symbolRealPrice = symbol.GetRealPrice(symbol.OrderBook.BestAsk);
                    if (vm.Position != null)
                    {
                        decimal symbolRealQuantity = symbol.GetRealQuantity(vm.Position.Quantity);
                        pnl = Math.Ceiling(Math.Abs(symbolRealQuantity) * symbolRealPrice);

                        if (symbolRealQuantity > 0)
                        {
                            pnl = cp > endPrice ? pnl : pnl * -1;
                        }
                        else
                        {
                            pnl = cp > endPrice ? pnl * -1 : pnl;
                        }
                    }
                    else
                    {
                        // Without a position, the active volume at the best ask's level gives the
                        // notional.
                        pnl = Math.Ceiling(Math.Abs(vm.GetActiveVolume(symbol.GetLongPrice(symbolRealPrice))) *
                                           symbolRealPrice);
                    }

                    decimal res = pnl * (v / 100);
                    // Values strictly between -10 and 10 keep one decimal, so 5 shows $5.0; larger
                    // ones are whole numbers.
                    pnlTextResult = res is > -10 and < 10
                        ? "$" + res.ToString("0.0", NumericUtility.InvariantCultureInfo)
                        : "$" + TextUtility.ValueToText(res, "0", false);
                }
            }
        }

        return (tickCountTextResult, liquidityTextResult, pnlTextResult);
    }

    private void DrawRuler(SKCanvas frame, float fromY, float toY, int sign, DomViewModel vm)
    {
        // Highlights the price strip from the end row up to, but not including, the hovered row.
        float hh = vm.QuoteElementHalfHeight;
        var bounds = GetPriceColumnRangeBounds(Rect.Left + VolumeWidth, PriceWidth, fromY, toY, sign * hh);
        frame.DrawRect(bounds, _rulerRangeHoverBrush);
    }

    private void DrawSlashedLine(SKCanvas frame, float fromY, float toY, int halfHeight, SKPaint paint)
    {
        // Same range as DrawRuler, clipped to the area.
        var bounds = GetPriceColumnRangeBounds(Rect.Left + VolumeWidth, PriceWidth, fromY, toY, 
            Math.Sign(fromY - toY) * halfHeight);
        int save = frame.Save();
        frame.ClipRect(Rect, SKClipOperation.Intersect);
        frame.DrawRect(bounds, paint);
        frame.RestoreToCount(save);
    }

    private void DrawRulerTexts(
        SKCanvas frame, float fromY,
        string? tickCountText, string? liquidityText, string? pnlText, DomViewModel vm)
    {
        float hh = vm.QuoteElementHalfHeight;
        float eh = vm.QuoteElementHeight;
        const int leftPnlRightPad = 4;
        // When a liquidity label exists, the tick label box gets 4 more pixels.
        int leftPnlWidth = liquidityText != null ? leftPnlRightPad : 0;

        if (tickCountText != null)
        {
            var size = vm.SimpleMeasureText(tickCountText, false, false) + leftPnlRightPad + leftPnlWidth;
            // The tick or percent label is drawn left of the area, outside Rect, on the hovered
            // row.
            var rect = new SKRect(Rect.Left - size, fromY - hh, Rect.Left, fromY + eh - hh);
            frame.DrawRect(rect, _rulerBrush);
            frame.DrawText(tickCountText, rect.Left + 1, rect.Bottom - LineSpace, _rulerTextPaint);
        }

        // The volume strip shows liquidity, or only the hover color without it.
        var leftVolumeRect = new SKRect(Rect.Left, fromY - hh, Rect.Left + VolumeWidth, fromY + eh - hh);
        if (liquidityText != null)
        {
            frame.DrawRect(leftVolumeRect, _rulerBrush);
            frame.DrawText(liquidityText, leftVolumeRect.Left, leftVolumeRect.Bottom - LineSpace, _rulerTextPaint);
        }
        else
        {
            frame.DrawRect(leftVolumeRect, _itemHoverBrush);
        }

        float width = Rect.Left + VolumeWidth + PriceWidth;
        var rightVolumeRect = new SKRect(
            Rect.Left + VolumeWidth, fromY - hh,
            width, fromY + eh - hh);
        // PnL is right aligned in the price strip with 4 pixels of padding; prop measures and
        // draws it through DrawTextExtraGlyphCommand.
        if (pnlText != null)
        {
            frame.DrawRect(rightVolumeRect, _rulerBrush);
            if (ProductContext.Current.IsProp)
            {
                float measure = DrawTextExtraGlyphCommand.MeasureText(pnlText, _rulerTextPaint) +
                                leftPnlRightPad;
                DrawTextExtraGlyphCommand.Draw(
                    frame,
                    pnlText,
                    width - measure - 1,
                    rightVolumeRect.Bottom - LineSpace,
                    _rulerTextPaint);
            }
            else
            {
                const int rightPnlRightPad = 4;
                int volumeTextWidth = vm.SimpleMeasureText(pnlText, false, false) + rightPnlRightPad;
                frame.DrawText(pnlText, width - volumeTextWidth - 1, rightVolumeRect.Bottom - LineSpace,
                    _rulerTextPaint);
            }
        }
        else
        {
            frame.DrawRect(rightVolumeRect, _itemHoverBrush);
        }
    }

    /// <summary>
    /// Used to skip SL and TP highlights on rows whose orders are being dragged.
    /// </summary>
    internal static bool IsMovedOrderRow(VisualOrder row, VisualOrder? moved)
    {
        // Строка считается перемещаемой, если её ордера пересекаются с ордерами перемещаемой группы
        return moved != null &&
               row.RelatedOrders.Overlaps(moved.RelatedOrders);
    }

    /// <summary>
    /// Возвращает прямоугольник для выделения диапазона строк
    /// в колонке цены, где все координаты переданы в Y-пространстве.
    /// </summary>
    internal static SKRect GetPriceColumnRangeBounds(float left, float width, float currentY,
        float originalY, float offset)
    {
        // Верхняя и нижняя границы в Y-координатах
        float topY = Math.Min(currentY, originalY) - offset;
        float bottomY = Math.Max(currentY, originalY) - offset;

        // Shifting both ends by the signed half height covers the far row and stops short of the
        // current one: currentY 200, originalY 100, offset 10 gives 90 to 190.
        return new SKRect(left, topY, left + width, bottomY);
    }

    /// <summary>
    /// Отрисовка диапазона переноса SL/TP ордера курсором
    /// </summary>
    internal void DrawSlTpDragRange(DomRenderOptions options, SKCanvas canvas)
    {
        // Проверяем условия для отрисовки
        if (this._domParent.ViewModel is not { } vm)
        {
            return; // Выходим, если нет необходимой информации
        }

        // Only while an SL or TP order is being dragged and a price is hovered.
        if (_parent.MovedOrder is not { } movedOrder
            || _parent.IsMovingSlTp == false
            || options.CurrentPrice <= 0)
        {
            return; // Выходим, если нет необходимой информации
        }

        // Перебираем все связанные ордера
        foreach (var movingOrder in movedOrder.RelatedOrders)
        {
            // Определяем целевую цену (StopPrice или Price)
            long targetPrice = movingOrder.StopPrice ?? movingOrder.Price ?? 0;

            // Stop price wins over limit price; orders with neither are skipped.
            if (targetPrice <= 0)
            {
                continue; // Пропускаем, если цена некорректна
            }

            // Вычисляем координаты по цене
            int currentY = vm.PriceToY(
                options.MiddlePrice,
                options.ScalePrice,
                options.CurrentPrice,
                options.MiddleY);

            int originalY = vm.PriceToY(
                options.MiddlePrice,
                options.ScalePrice,
                targetPrice,
                options.MiddleY);

            // Выбираем цвет в зависимости от типа ордера
            Color color = (movedOrder.Types & VisualOrder.VisualOrderType.StopLoss) != 0
                ? vm.RenderSettings.QuotesSLMainBackColor
                : vm.RenderSettings.QuotesTPMainBackColor;

            // Получаем SKPaint с помощью RenderInfo
            SKPaint paint = RenderInfo.GetFillPaint(vm, color);

            // Создаем временный прямоугольник
            var temporaryRect = new SKRect(
                Rect.Left,
                currentY - vm.QuoteElementHalfHeight,
                Rect.Left + VolumeWidth + PriceWidth,
                currentY + (int)vm.QuoteElementHeight - vm.QuoteElementHalfHeight);

            // The row preview at the cursor is clipped to the area.
            int save = canvas.Save();
            canvas.ClipRect(Rect, SKClipOperation.Intersect);

            // Отрисовываем временный прямоугольник
            canvas.DrawRect(temporaryRect, paint);

            canvas.RestoreToCount(save);

            // Отрисовываем линию под прямоугольником
            this.DrawSlashedLine(canvas, currentY, originalY, vm.QuoteElementHalfHeight, paint);
            // Only the first related order with a positive price is drawn.
            break;
        }
    }

    #endregion
}

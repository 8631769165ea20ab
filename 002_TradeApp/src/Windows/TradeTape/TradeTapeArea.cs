/*
 * Draws a scrolling list of trades on a Skia canvas and handles the mouse input for it: column
 * resizing and reordering in the header, scrollbar dragging and paging, wheel scrolling and a
 * clickable badge for new trades. Render takes a reference on the current paint set, pulls the
 * filtered trades below ScrollOffset from the feed into a fixed buffer, and draws the header,
 * rows, scrollbar and badge. UpdateSettingsFonts builds a new paint set on the UI thread and swaps
 * it in atomically; the old set is disposed only after its last render lets go of it. The
 * scrollbar and badge rectangles stored during a render are what the hit tests use, so input
 * always refers to the last drawn frame. A press goes to TryBeginColumnResize, pointer moves go to
 * ContinueColumnResize, and the release goes to EndColumnResize, which clears whichever gesture
 * was active.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Braroro.Enums;
using SkiaSharp;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.TradeTape.Elements;
using TradeApp.Windows.TradeTape.Enums;

namespace TradeApp.Windows.TradeTape;

internal sealed partial class TradeTapeArea
{
    // Цвета темы. Обновляются LoadColors() при смене темы, сами SKPaint-ы пересоздаются через UpdateSettingsFonts()
    private static SKColor _colorSeparator;
    /// <summary>
    /// Kept as an Avalonia Color and converted to SKColor only when the header background paint is
    /// built; like the other static colours, it is shared by every instance.
    /// </summary>
    private static Color _colorSelectedRowPrimaryAlpha;
    private static SKColor _colorSelectedRow;
    private static SKColor _colorTrackHover;

    /// <summary>
    /// Holds the filtered trades for the current frame after the scroll offset has been skipped,
    /// with index 0 as the top row; _sliceBuffer receives raw chunks from the feed.
    /// </summary>
    private readonly TradeTapeItem[] _drawBuffer = new TradeTapeItem[512];
    private readonly TradeTapeItem[] _sliceBuffer = new TradeTapeItem[512];
    private readonly TradeTapeViewModel _viewModel;
    /// <summary>
    /// The current paint set, replaced through Interlocked.Exchange. It is null before the first
    /// UpdateSettingsFonts and after Dispose, and in those cases Render draws nothing.
    /// </summary>
    private ResourceHolder? _resources;
    private string _labelEmpty = string.Empty;
    private string _labelEmptyHint = string.Empty;
    private string _labelEmptyFeedTitle = string.Empty;
    private string _labelEmptyFeedHint = string.Empty;
    /// <summary>
    /// Width-drag state: the column, plus the pointer X and column width captured at the press.
    /// Each new width is computed from these start values, not added up move by move.
    /// </summary>
    private TradeTapeColumn? _resizingColumn;
    private double _resizeStartX;
    private int _resizeStartWidth;
    /// <summary>
    /// Scrollbar state; both rectangles come from the last DrawScrollbar call and are only
    /// meaningful while _isScrollbarVisible is true.
    /// </summary>
    private bool _isScrollbarDragging;
    private double _scrollbarDragStartY;
    private int _scrollbarDragStartOffset;
    private SKRect _scrollbarThumbRect;
    private SKRect _scrollbarTrackRect;
    private bool _isScrollbarVisible;
    /// <summary>
    /// -1 marks the cached count as empty, so the first lookup scans the feed.
    /// </summary>
    private long _visibleCountCachedTotalPushed = -1;
    private int _visibleCountCached;
    /// <summary>
    /// The number of whole rows that fit in the content area, refreshed by each Render; it starts
    /// at 1 so input handled before the first frame still has a row count.
    /// </summary>
    private int _visibleRowCache = 1;
    private SKRect _newTradesBadgeRect;
    private bool _isNewTradesBadgeVisible;
    /// <summary>
    /// Column-drag state. _dropIndicatorX is measured from bounds.Left, like column.X.
    /// </summary>
    private TradeTapeColumn? _activeColumnDrag;
    private int _activeColumnDragOriginalIndex;
    private double _columnDragStartX;
    private float _dropIndicatorX;
    /// <summary>
    /// An int flag so it can be used with Volatile and Interlocked; it becomes 1 once Dispose runs,
    /// after which paint sets are no longer built.
    /// </summary>
    private int _colorsDisposed;
    private Action<Point>? _columnVisibilityMenuRequested;

    private const int BufferCapacity = 512;

    private const int HeaderHeightValue = 22;

    private const float RowHeightPx = 13f;

    private const float ScrollbarWidthPx = 6f;

    private const float ScrollbarMarginPx = 4f;

    /// <summary>
    /// Subscribes to theme and symbol changes (Dispose unsubscribes) and fills the labels. It
    /// neither loads colours nor builds paints, so nothing is drawn until UpdateSettingsFonts has
    /// run.
    /// </summary>
    public TradeTapeArea(TradeTapeViewModel viewModel)
    {
        _viewModel = viewModel;

        ProgramCore.ThemesManager.OnAppThemeChanged += SystemServices_OnApplicationThemeChanged;
        _viewModel.OnSymbolChanged += ViewModel_OnSymbolChanged;

        OnLanguageChanged(this, string.Empty);
    }

    public bool IsResizingColumn => _resizingColumn is not null;

    public Action<Point>? RequestColumnVisibilityMenu
    {
        get => _columnVisibilityMenuRequested;
        set => _columnVisibilityMenuRequested = value;
    }

    public int HeaderHeight => HeaderHeightValue;

    /// <summary>
    /// With no volume filter the feed length is the answer. Otherwise the whole feed is scanned in
    /// 512-item chunks into a scratch array allocated per call. For example, 1200 trades with
    /// MinVolume set are read as 512, 512 and 176 items, then a read of 0 ends the loop.
    /// </summary>
    private static int GetVisibleItemCount(TradeTapeFeed feed, TradeTapeUserConfig settings, Symbol symbol)
    {
        // Без фильтров по объёму видны все сделки ленты, иначе считаем видимые перебором всей ленты
        if (settings.MinVolume is null && settings.MaxVolume is null)
        {
            return feed.Length;
        }

        int count = 0;
        int offset = 0;
        TradeTapeItem[] scratch = new TradeTapeItem[BufferCapacity];

        while (true)
        {
            int read = feed.GetSlice(offset, BufferCapacity, scratch);

            if (read == 0)
            {
                break;
            }

            for (int i = 0; i < read; i++)
            {
                if (TradeTapeFilter.IsVisible(in scratch[i], settings))
                {
                    count++;
                }
            }

            offset += read;
        }

        return count;
    }

    public void Render(SKCanvas canvas, SKRect bounds)
    {
        // The holder is read once into a local so that a concurrent swap cannot change it
        // mid-frame. TryAcquire fails when the count has already reached zero, so a disposed set
        // is never drawn with.
        ResourceHolder? rh = _resources;

        if (rh is null || !rh.TryAcquire())
        {
            return;
        }

        try
        {
            // Scroll compensation for new trades runs before the clamp, so the clamp sees the
            // compensated offset.
            _viewModel.CompensateScrollForNewTrades();

            TradeTapeUserConfig settings = _viewModel.UserSettings;
            Symbol? symbol = _viewModel.Symbol;

            DrawColumnHeadersBackground(canvas, bounds, rh);

            if (symbol is null)
            {
                _isNewTradesBadgeVisible = false;

                return;
            }

            // For example, 1000 visible trades and 15 rows allow offsets 0 to 985; with fewer
            // trades than rows the maximum is 0.
            int maxScrollOffset = GetMaxScrollOffset(settings, symbol);

            _viewModel.ClampScrollOffset(maxScrollOffset);

            float headerHeight = bounds.Top + HeaderHeight;
            float contentHeight = bounds.Height - HeaderHeight;

            // The header has already been drawn at this point; the finally block still releases
            // the holder on this early return.
            if (contentHeight <= 0)
            {
                return;
            }

            // One extra row covers a partly visible last row. Content 200 px high gives
            // ceil(15.38) + 1 = 17 rows to fetch and 15 whole visible rows.
            int renderCount = (int)Math.Ceiling(contentHeight / RowHeightPx) + 1;
            int needed = Math.Min(BufferCapacity, renderCount);

            _visibleRowCache = Math.Max(1, (int)(contentHeight / RowHeightPx));

            int drawn = FillBuffer(settings, symbol, needed);

            // Nothing passed the filter after skipping, or the feed is empty. The scrollbar is
            // still drawn so that a scrolled-away offset stays visible.
            if (drawn == 0)
            {
                DrawEmptyState(canvas, bounds, headerHeight, contentHeight, settings, rh);
                DrawScrollbar(canvas, bounds, headerHeight, contentHeight, symbol, rh);
                _isNewTradesBadgeVisible = false;

                return;
            }

            float currentY = headerHeight;

            // Stops at the number of trades fetched or at the bottom edge, whichever comes first.
            for (int i = 0; i < drawn && currentY < bounds.Bottom; currentY += RowHeightPx, i++)
            {
                DrawRow(canvas, bounds, settings, symbol, in _drawBuffer[i], currentY, rh);
            }

            DrawScrollbar(canvas, bounds, headerHeight, contentHeight, symbol, rh);
            DrawNewTradesBadge(canvas, bounds, headerHeight, rh);
        }
        catch (Exception _ex)
        {
            // Any drawing exception is logged and swallowed, so it does not leave this method; the
            // holder is released in finally either way.
            ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, _ex);
        }
        finally
        {
            rh.Release();
        }
    }

    public void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        Symbol? symbol = _viewModel.Symbol;

        if (symbol is null)
        {
            return;
        }

        // Wheel up moves the offset 3 toward 0, and wheel down moves it 3 away.
        int step = e.Delta.Y > 0 ? -3 : 3;
        // The same limit as GetMaxScrollOffset: visible trades minus whole rows, never negative.
        int visibleCount = Math.Max(0, GetVisibleCountPerSymbol(_viewModel.UserSettings, symbol) - _visibleRowCache);

        _viewModel.ScrollBy(step, visibleCount);
        e.Handled = true;
    }

    /// <summary>
    /// Returns true only for a right click within the header strip. The click counts as consumed
    /// even when no menu callback is set.
    /// </summary>
    public bool ShowColumnVisibilityPopupp(Point position, bool isRightButton)
    {
        if (!isRightButton || position.Y > HeaderHeight)
        {
            return false;
        }

        RequestColumnVisibilityMenu?.Invoke(position);

        return true;
    }

    /// <summary>
    /// Priority order: a hit on the badge scrolls to live and returns false; a hit on the scrollbar
    /// thumb starts a drag, while a hit on the track pages and returns false; a column grip starts
    /// a resize wherever Y is, because HitTest only receives X; a column body starts a reorder only
    /// inside the header.
    /// </summary>
    public bool TryBeginColumnResize(Point position, bool isRightButton = false)
    {
        // Клик по бейджу новых сделок обрабатывается раньше логики заголовка
        if (TryHandleBadgeClick(position))
        {
            return false;
        }

        // Клик по скроллбару перехватывается раньше изменения ширины и перетаскивания колонок
        if (TryBeginScrollbarDrag(position))
        {
            return true;
        }

        TradeTapeColumn? column = _viewModel.Columns.HitTest((int)position.X, out bool resizeLeg);

        if (column is null)
        {
            return false;
        }

        if (resizeLeg)
        {
            _resizingColumn = column;
            _resizeStartX = position.X;
            _resizeStartWidth = column.Width;

            return true;
        }

        if (position.Y <= HeaderHeight)
        {
            _activeColumnDrag = column;
            // The index is found by reference in the column array. If it is -1, EndColumnResize
            // skips the reorder.
            _activeColumnDragOriginalIndex = Array.IndexOf(_viewModel.Columns.Columns, column);
            _columnDragStartX = position.X;
            _dropIndicatorX = column.X;

            return true;
        }

        return false;
    }

    public bool IsPointOverBadge(Point position) => _isNewTradesBadgeVisible && _newTradesBadgeRect.Contains((float)position.X, (float)position.Y);

    /// <summary>
    /// Unlike TryBeginColumnResize, this check only accepts points inside the header strip.
    /// </summary>
    public bool IsPointOverResizeGrip(Point position)
    {
        if (position.Y > HeaderHeight)
        {
            return false;
        }

        _ = _viewModel.Columns.HitTest((int)position.X, out bool resizeLeg);

        return resizeLeg;
    }

    /// <summary>
    /// Passes the move on to whichever gesture is active; only one is normally set, and the
    /// scrollbar takes priority.
    /// </summary>
    public void ContinueColumnResize(Point position)
    {
        if (_isScrollbarDragging)
        {
            ContinueScrollbarDrag(position);

            return;
        }

        if (_activeColumnDrag is not null)
        {
            ContinueColumnDrag(position);

            return;
        }

        if (_resizingColumn is null)
        {
            return;
        }

        // Pointer from 300 to 325 with a start width of 80 asks for a width of 105; Recalculate
        // follows every width change.
        int delta = (int)(position.X - _resizeStartX);

        _viewModel.Columns.SetWidth(_resizingColumn.Type, _resizeStartWidth + delta);
        _viewModel.Columns.Recalculate();
    }

    /// <summary>
    /// ContinueColumnDrag overwrites _activeColumnDragOriginalIndex with the last hovered index.
    /// Here MoveColumn runs with the dragged column's current index and that stored index when the
    /// two differ. All three gestures are then cleared.
    /// </summary>
    public void EndColumnResize()
    {
        if (_activeColumnDrag is not null && _activeColumnDragOriginalIndex >= 0)
        {
            int targetIndex = Array.IndexOf(_viewModel.Columns.Columns, _activeColumnDrag);

            if (targetIndex >= 0 && targetIndex != _activeColumnDragOriginalIndex)
            {
                _viewModel.Columns.MoveColumn(targetIndex, _activeColumnDragOriginalIndex);
                _viewModel.Columns.Recalculate();
            }
        }

        _resizingColumn = null;
        _activeColumnDrag = null;
        _isScrollbarDragging = false;
    }

    public void UpdateSettingsFonts()
    {
        // После Dispose ресурсы отрисовки не пересоздаются
        if (Volatile.Read(ref _colorsDisposed) != 0)
        {
            return;
        }

        // Paints are built only on the UI thread; any other thread queues this same method at
        // Background priority.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(UpdateSettingsFonts, DispatcherPriority.Background);

            return;
        }

        if (Volatile.Read(ref _colorsDisposed) != 0)
        {
            return;
        }

        string fontBookChar = Path.Combine(Path.Combine(FontsUtility.FontsDir, "RobotoMono"), "RobotoMono-Regular.ttf");
        // A fresh typeface is loaded for each rebuild; it is owned by the new holder and disposed
        // along with it.
        SKTypeface typeface = SKTypeface.FromStream(Avalonia.Platform.AssetLoader.Open(new Uri(fontBookChar)));
        SKColor colorTextCounter = ColorsUtility.ToSKColor(ColorsUtility.GetColor("text_03"));
        SKColor colorTitle = ColorsUtility.ToSKColor(ColorsUtility.GetColor("text_01"));

        SKPaint inverseText = new()
        {
            Color = SKColors.White,
            IsAntialias = true,
            TextSize = 12,
            Typeface = typeface
        };

        // Built right-aligned, then cloned with left alignment, so the Header paint that is
        // finally used draws text from its X to the right.
        SKPaint sideText = CloneLeftAligned(new SKPaint
        {
            Color = colorTextCounter,
            IsAntialias = true,
            TextSize = 12,
            Typeface = typeface,
            TextAlign = SKTextAlign.Right
        });

        SKPaint sideTextSmall = new()
        {
            Color = colorTitle,
            IsAntialias = true,
            TextSize = 10,
            Typeface = typeface
        };

        // The selected-row, divider, header-background and scrollbar paints copy the static
        // colours now, so LoadColors must run before this method for a theme change to show.
        SKPaint selectedRow = new()
        {
            Color = _colorSelectedRow,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };

        SKPaint divider = new()
        {
            Color = _colorSeparator,
            IsAntialias = false,
            Style = SKPaintStyle.Fill
        };

        SKPaint columnTitle = new()
        {
            Color = colorTitle,
            IsAntialias = true,
            TextSize = 12,
            FakeBoldText = true,
            TextAlign = SKTextAlign.Center,
            Typeface = typeface
        };

        SKPaint columnValue = new()
        {
            Color = colorTextCounter,
            IsAntialias = true,
            TextSize = 12,
            TextAlign = SKTextAlign.Center,
            Typeface = typeface
        };

        SKPaint headerBackground = new()
        {
            Color = ColorsUtility.ToSKColor(_colorSelectedRowPrimaryAlpha),
            IsAntialias = false,
            Style = SKPaintStyle.Fill
        };

        SKPaint scrollbarThumb = new()
        {
            Color = _colorTrackHover,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };

        // The trade paints take their colours from the trade-tape config and their size and
        // typeface from inverseText, and end up left-aligned like Header.
        SKPaint rowTradeBuy = CloneLeftAligned(CreateTradePaint(ProgramCore.ConfigManager.TradeTape.LongDealColor, inverseText, SKTextAlign.Right));

        SKPaint rowTradeBuyAggregated = CloneLeftAligned(CreateTradePaint(ProgramCore.ConfigManager.TradeTape.LongDealAggColor, inverseText, SKTextAlign.Right));

        SKPaint rowTradeSell = CloneLeftAligned(CreateTradePaint(ProgramCore.ConfigManager.TradeTape.ShortDealColor, inverseText, SKTextAlign.Right));

        SKPaint rowTradeSellAggregated = CloneLeftAligned(CreateTradePaint(ProgramCore.ConfigManager.TradeTape.ShortDealAggColor, inverseText, SKTextAlign.Right));

        ResourceHolder rh = new()
        {
            Typeface = typeface,
            Text = inverseText,
            Header = sideText,
            SubText = sideTextSmall,
            SelectedRow = selectedRow,
            ColumnTitle = columnTitle,
            ColumnValue = columnValue,
            HeaderBackground = headerBackground,
            ScrollbarThumb = scrollbarThumb,
            RowTradeBuy = rowTradeBuy,
            RowTradeBuyAggregated = rowTradeBuyAggregated,
            RowTradeSell = rowTradeSell,
            RowTradeSellAggregated = rowTradeSellAggregated,
            Divider = divider
        };

        // The new set is published before the old one is released. Release removes the owner's
        // initial reference, and a render still holding the old set disposes it when that render
        // calls Release.
        ResourceHolder? previous = Interlocked.Exchange(ref _resources, rh);
        previous?.Release();
    }

    public void Dispose()
    {
        // The flag is set first so that a queued UpdateSettingsFonts does not publish a new set
        // after this point.
        Interlocked.Exchange(ref _colorsDisposed, 1);
        ProgramCore.ThemesManager.OnAppThemeChanged -= SystemServices_OnApplicationThemeChanged;
        _viewModel.OnSymbolChanged -= ViewModel_OnSymbolChanged;
        // Clearing _resources stops new renders from acquiring the set; a render already in
        // progress keeps its reference until its finally block.
        ResourceHolder? previous = Interlocked.Exchange(ref _resources, null);
        previous?.Release();
    }

    /// <summary>
    /// Tests the rectangle from the last drawn frame, so the badge only counts when it was visible
    /// in that frame. A hit jumps back to live and returns true.
    /// </summary>
    public bool TryHandleBadgeClick(Point position)
    {
        if (!_isNewTradesBadgeVisible)
        {
            return false;
        }

        bool inside = _newTradesBadgeRect.Contains((float)position.X, (float)position.Y);

        if (inside)
        {
            _viewModel.ScrollToLive();
        }

        return inside;
    }

    internal void OnLanguageChanged(object? sender, string e)
    {
        _labelEmpty = ProgramCore.Localizer["TradeTapeFilteredEmptyTitle"];
        _labelEmptyHint = ProgramCore.Localizer["TradeTapeFilteredEmptySubtitle"];
        // The feed title includes the symbol title, or an empty string when there is no symbol,
        // which is why symbol changes also call this method.
        _labelEmptyFeedTitle = string.Format(CultureInfo.InvariantCulture, ProgramCore.Localizer["TradeTapeEmptyFeedTitle"],
                                             _viewModel.Symbol?.Title ?? string.Empty);
        _labelEmptyFeedHint = ProgramCore.Localizer["TradeTapeEmptyFeedSubtitle"];
        _viewModel.UpdateBackground();
    }

    /// <summary>
    /// Writes the static colours shared by all instances. Existing paints do not change until the
    /// next UpdateSettingsFonts.
    /// </summary>
    internal void LoadColors()
    {
        _colorSelectedRow = ColorsUtility.ToSKColor(ColorsUtility.GetColor("primary"));
        _colorTrackHover = ColorsUtility.ToSKColor(ColorsUtility.GetColor("icon_2"));

        _colorSelectedRowPrimaryAlpha = ColorsUtility.GetColor("alpha_1");
        _colorSeparator = ColorsUtility.ToSKColor(ColorsUtility.GetColor("divider_border"));
    }

    /// <summary>
    /// The cache key is only the feed's TotalPushed, so the count is recomputed when that counter
    /// changes. The settings argument is not part of the key.
    /// </summary>
    private int GetVisibleCountPerSymbol(TradeTapeUserConfig settings, Symbol symbol)
    {
        // Кеш по TotalPushed, чтобы не пересчитывать видимые сделки перебором на каждом кадре
        long totalPushed = _viewModel.Feed.TotalPushed;

        if (totalPushed == _visibleCountCachedTotalPushed)
        {
            return _visibleCountCached;
        }

        _visibleCountCachedTotalPushed = totalPushed;
        _visibleCountCached = GetVisibleItemCount(_viewModel.Feed, settings, symbol);

        return _visibleCountCached;
    }

    /// <summary>
    /// Uses whole rows from the last render, so for example 1000 trades and 15 rows give 985.
    /// </summary>
    private int GetMaxScrollOffset(TradeTapeUserConfig settings, Symbol symbol)
    {
        return Math.Max(0, GetVisibleCountPerSymbol(settings, symbol) - _visibleRowCache);
    }

    /// <summary>
    /// Shown only while scrolling is paused and new trades have arrived. It is a pill 22 px high
    /// with a corner radius of 11 (half its height), placed 4 px below the header, centred
    /// horizontally and as wide as the text plus 28 px, but never wider than the bounds minus 8.
    /// </summary>
    private void DrawNewTradesBadge(SKCanvas canvas, SKRect bounds, float headerHeight, ResourceHolder rh)
    {
        long count = _viewModel.NewTradesSincePause;

        if (_viewModel.ScrollMode != TradeTapeScrollMode.Paused || count <= 0)
        {
            _isNewTradesBadgeVisible = false;

            return;
        }

        SKPaint text = rh.SubText;
        SKPaint fill = rh.SelectedRow;
        string label = FormatNewTradesBadgeLabel(count);
        float textWidth = text.MeasureText(label);
        float badgeWidth = Math.Min(bounds.Width - 8, textWidth + 28);
        SKRect rect = new(bounds.Left + (bounds.Width - badgeWidth)/2, headerHeight + 4, bounds.Left + (bounds.Width - badgeWidth)/2 + badgeWidth,
                          headerHeight + 4 + 22);

        canvas.DrawRoundRect(rect, 11, 11, fill);

        float textX = rect.MidX - textWidth/2;
        // An approximate baseline: with a text size of 10 the text sits 3.57 px below the badge's
        // middle.
        float textY = rect.MidY + text.TextSize/2.8f;

        canvas.DrawText(label, textX, textY, text);

        _newTradesBadgeRect = rect;
        _isNewTradesBadgeVisible = true;
    }

    /// <summary>
    /// With no trade to show (none yet, or none passing the filter), a centred note fills the
    /// rows' area.
    /// </summary>
    private static void DrawEmptyState(SKCanvas canvas, SKRect bounds, float headerHeight, float contentHeight,
                                       TradeTapeUserConfig settings, ResourceHolder rh)
    {
        SKPaint text = rh.SubText;
        string label = ProgramCore.Localizer["TradeTapeNoTrades"];
        float textWidth = text.MeasureText(label);
        // Text wider than the bounds starts at the left edge rather than at a negative offset.
        float textX = bounds.Left + Math.Max(0, (bounds.Width - textWidth)/2);
        float textY = headerHeight + contentHeight/2 + text.TextSize/2.8f;

        canvas.DrawText(label, textX, textY, text);
    }

    /// <summary>
    /// Counts above 99 show as "99+", and the plural form is chosen for the capped count, so 150
    /// gives the marker, "99+" and the form for 99. The cap also keeps the int cast in range.
    /// </summary>
    private static string FormatNewTradesBadgeLabel(long count)
    {
        string countText = count > 99 ? "99+" : count.ToString(CultureInfo.InvariantCulture);
        string suffix = StringUtility.GetPluralForm((int)(count > 99 ? 99 : count),
                                                    ProgramCore.Localizer["TradeTapeOneNewTradeBadgeSuffix"],
                                                    ProgramCore.Localizer["TradeTapeFewNewTradeBadgeSuffix"],
                                                    ProgramCore.Localizer["TradeTapeManyNewTradeBadgeSuffix"]);

        return "▲ " + countText + " " + suffix;
    }

    /// <summary>
    /// Used both for header titles and for row cells. Text starts 8 px right of the column's left
    /// edge; all paints passed in are left-aligned.
    /// </summary>
    private static void DrawColumnHeader(SKCanvas canvas, SKRect bounds, TradeTapeColumn column, string text, float rowCenter, SKPaint paint)
    {
        float left = bounds.Left + column.X + 8;
        canvas.DrawText(text, left, rowCenter, paint);
    }

    /// <summary>
    /// The exchange DOM config is fetched on each cell call. Price is formatted with the symbol's
    /// tick digits, volume with its step digits and the exchange accuracy, and USD volume with its
    /// money digits; any other column type gives an empty string.
    /// </summary>
    private static string GetColumnValue(TradeTapeColumnType type, in TradeTapeItem item, TradeTapeUserConfig settings, Symbol symbol)
    {
        BaseDOMExchangeConfig domConfig = TradingCore.ExchangeStorage.GetDOMConfig(symbol.Exchange);

        return type switch
        {
            TradeTapeColumnType.Time => FormatTimestampText(item.TradeTimeTicks, ProgramCore.ConfigManager.TradeTape.ShowMilliseconds),
            TradeTapeColumnType.Price => TextUtility.ValueToText(item.Price, symbol.TickSizeCount, false, symbol.TickSizeCount, true,
                                                ProgramCore.ConfigManager.DOM.MinimalShortSymbolsCount),
            TradeTapeColumnType.Volume => TextUtility.ValueToText(item.Quantity, symbol.StepSizeCount, ProgramCore.ConfigManager.TradeTape.MinimizeVolume,
                                              domConfig.Accuracy, false, 0),
            TradeTapeColumnType.VolumeUsd => TextUtility.ValueToText(item.QuantityInUsd, symbol.MoneySizeCount, ProgramCore.ConfigManager.TradeTape.MinimizeVolume,
                                                 0, false, 0),
            _ => string.Empty
        };
    }

    private static string FormatTimestampText(long ticks, bool showMilliseconds)
    {
        // Trade ticks are treated as UTC and converted into the time zone set in the general
        // config before formatting.
        DateTime dt = Braroro.Utils.DateTimeUtility.ConvertToUTCTimeZone(new DateTime(ticks, DateTimeKind.Utc), ProgramCore.ConfigManager.General.TimeZone);

        return showMilliseconds
            ? dt.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)
            : dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    // Кисть текста сделки с цветом из настроек ленты и шрифтом шаблона
    private static SKPaint CreateTradePaint(Color color, SKPaint template, SKTextAlign textAlign) => new()
    {
        Color = ColorsUtility.ToSKColor(color),
        IsAntialias = true,
        TextSize = template.TextSize,
        Typeface = template.Typeface,
        TextAlign = textAlign
    };

    // Копия кисти с выравниванием текста по левому краю
    private static SKPaint CloneLeftAligned(SKPaint paint)
    {
        SKPaint clone = paint.Clone();
        clone.TextAlign = SKTextAlign.Left;

        return clone;
    }

    // Базовая линия текста, центрированного по высоте строки с учётом метрик шрифта
    private static float DrawTextSmallVertical(float rowTop, float rowHeight, float smallHeight, SKPaint paint)
    {
        SKFontMetrics metrics = paint.FontMetrics;

        return rowTop + (rowHeight - smallHeight)/2 + (smallHeight - (metrics.Descent - metrics.Ascent))/2 - metrics.Ascent;
    }

    // Полоса прокрутки справа: рисуется только когда сделок больше, чем помещается строк
    private void DrawScrollbar(SKCanvas canvas, SKRect bounds, float top, float height, Symbol symbol, ResourceHolder rh)
    {
        int total = GetVisibleCountPerSymbol(_viewModel.UserSettings, symbol);
        float pageRows = height/RowHeightPx;

        if (total <= pageRows)
        {
            _isScrollbarVisible = false;

            return;
        }

        SKRect trackRect = new(bounds.Right - ScrollbarWidthPx - ScrollbarMarginPx, top,
                               bounds.Right - ScrollbarMarginPx, top + height);
        float pageRatioUnclamped = pageRows/total;
        float pageRatio = Math.Clamp(pageRatioUnclamped, 0f, 1f);
        // Example: content height 200 and 1000 trades give 15.38 page rows, a ratio of 0.0154 and
        // a thumb of max(24, 3.1) = 24 px; an offset of 492 over a range of 984.6 puts the thumb
        // top about 88 px down.
        float thumbHeight = Math.Max(24, pageRatio*height);
        float scrollableRange = Math.Max(1f, total - pageRows);
        // The range uses fractional rows while the maximum offset uses whole rows, so at offset
        // 985 the ratio slightly exceeds 1, and the clamp keeps the thumb inside the track.
        float ratioPosition = Math.Clamp(_viewModel.ScrollOffset/scrollableRange, 0f, 1f);
        float thumbTop = top + ratioPosition*(height - thumbHeight);
        SKRect thumbRect = new(trackRect.Left, thumbTop, trackRect.Right, thumbTop + thumbHeight);

        canvas.DrawRoundRect(thumbRect, 3, 3, rh.ScrollbarThumb);
        _scrollbarTrackRect = trackRect;
        _scrollbarThumbRect = thumbRect;
        _isScrollbarVisible = true;
    }

    /// <summary>
    /// The feed is read from its start on every frame. Visible trades are skipped until
    /// ScrollOffset of them have passed, and the ones after that are copied into _drawBuffer.
    /// Example with no filter: offset 10 and capacity 17 ask for 27 items, skip 10 and write 17.
    /// </summary>
    private int FillBuffer(TradeTapeUserConfig settings, Symbol symbol, int capacity)
    {
        int written = 0;
        int sourceOffset = 0;
        int skip = _viewModel.ScrollOffset;
        TradeTapeItem[] source = _sliceBuffer;

        while (written < capacity)
        {
            int read = _viewModel.Feed.GetSlice(sourceOffset, capacity + skip - written, source);

            if (read == 0)
            {
                break;
            }

            // Inside one chunk, writing stops only at BufferCapacity, so written can exceed
            // capacity; Render's loop still stops at the bottom edge.
            for (int i = 0; i < read && written < BufferCapacity; i++)
            {
                if (!TradeTapeFilter.IsVisible(in source[i], settings))
                {
                    continue;
                }

                if (skip > 0)
                {
                    skip--;

                    continue;
                }

                _drawBuffer[written++] = source[i];
            }

            sourceOffset += read;
        }

        return written;
    }

    /// <summary>
    /// Hidden columns get no title, divider or highlight. The dragged column gets a filled header
    /// cell, and the drop indicator is drawn after every column so it sits on top.
    /// </summary>
    private void DrawColumnHeadersBackground(SKCanvas canvas, SKRect bounds, ResourceHolder rh)
    {
        foreach (TradeTapeColumn column in _viewModel.Columns.Columns)
        {
            if (!column.IsVisible)
            {
                continue;
            }

            if (column == _activeColumnDrag)
            {
                canvas.DrawRect(new SKRect(bounds.Left + column.X, bounds.Top, bounds.Left + column.X + column.Width, bounds.Top + HeaderHeight), rh.HeaderBackground);
            }

            // Разделитель колонок высотой 16px и шириной 2px, центрированный по высоте заголовка
            float handleX = bounds.Left + column.X + column.Width;
            // (22 - 16) / 2 = 3, so the divider spans top + 3 to top + 19, and its 2 px width
            // straddles the column's right edge.
            float handleY = bounds.Top + (HeaderHeight - 16)/2f;

            canvas.DrawRect(handleX - 1, handleY, 2, 16, rh.Divider);

            float headerTextY = DrawTextSmallVertical(bounds.Top, HeaderHeight, RowHeightPx, rh.Header);

            DrawColumnHeader(canvas, bounds, column, column.Title, headerTextY, rh.Header);
        }

        DrawDropIndicator(canvas, bounds, rh);
    }

    /// <summary>
    /// A vertical line across the header only, drawn while a column drag is active.
    /// </summary>
    private void DrawDropIndicator(SKCanvas canvas, SKRect bounds, ResourceHolder rh)
    {
        if (_activeColumnDrag is null)
        {
            return;
        }

        float indicatorX = bounds.Left + _dropIndicatorX;

        canvas.DrawLine(indicatorX, bounds.Top, indicatorX, bounds.Top + HeaderHeight, rh.SelectedRow);
    }

    private void DrawRow(SKCanvas canvas, SKRect bounds, TradeTapeUserConfig settings, Symbol symbol, in TradeTapeItem item, float rowTop, ResourceHolder rh)
    {
        // The paint is chosen by trade side and by whether the trade is aggregated; any side other
        // than Sell uses the buy paints.
        SKPaint background = item.Aggregated
            ? item.Side is OrderSide.Sell ? rh.RowTradeSellAggregated : rh.RowTradeBuyAggregated
            : item.Side is OrderSide.Sell ? rh.RowTradeSell : rh.RowTradeBuy;

        float rowTextY = DrawTextSmallVertical(rowTop, RowHeightPx, RowHeightPx, background);

        foreach (TradeTapeColumn column in _viewModel.Columns.Columns)
        {
            if (!column.IsVisible)
            {
                continue;
            }

            string text = GetColumnValue(column.Type, in item, settings, symbol);

            DrawColumnHeader(canvas, bounds, column, text, rowTextY, background);
        }
    }

    /// <summary>
    /// Colours are loaded before the paints are rebuilt, because the new paints copy the static
    /// colours.
    /// </summary>
    private void SystemServices_OnApplicationThemeChanged(object? sender, EventArgs e)
    {
        LoadColors();
        UpdateSettingsFonts();
    }

    private void ViewModel_OnSymbolChanged(object? sender, Symbol? e)
    {
        OnLanguageChanged(this, string.Empty);
    }

    private void ContinueColumnDrag(Point position)
    {
        // A 4 px dead zone from the press point keeps a plain click from counting as a drag.
        if (Math.Abs(position.X - _columnDragStartX) < 4)
        {
            return;
        }

        int targetIndex = _viewModel.Columns.HitTestIndex((int)position.X);

        if (targetIndex < 0)
        {
            return;
        }

        // The hovered index replaces the start index; EndColumnResize compares the dragged
        // column's index against this value.
        _activeColumnDragOriginalIndex = targetIndex;

        TradeTapeColumn target = _viewModel.Columns.Columns[targetIndex];
        // The indicator snaps to the nearer edge. A target at X 100 with width 80 and the pointer
        // at 145 (at or past 140) gives an indicator at 180.
        bool isRightHalf = position.X >= target.X + target.Width/2.0;

        _dropIndicatorX = isRightHalf ? target.X + target.Width : target.X;
    }

    private bool TryBeginScrollbarDrag(Point position)
    {
        if (!_isScrollbarVisible)
        {
            return false;
        }

        SKPoint p = new((float)position.X, (float)position.Y);

        if (_scrollbarThumbRect.Contains(p))
        {
            _isScrollbarDragging = true;
            _scrollbarDragStartY = position.Y;
            _scrollbarDragStartOffset = _viewModel.ScrollOffset;

            return true;
        }

        if (!_scrollbarTrackRect.Contains(p))
        {
            return false;
        }

        Symbol? symbol = _viewModel.Symbol;

        if (symbol is null)
        {
            return false;
        }

        // A click on the track pages by its height in whole rows, for example 200 px gives 15
        // rows, upward above the thumb and downward below it. Returning false means no drag
        // begins.
        int pageSize = Math.Max(1, (int)(_scrollbarTrackRect.Height/RowHeightPx));
        int pageUpDownDirection = p.Y < _scrollbarThumbRect.Top ? -1 : 1;
        int visibleCount = Math.Max(0, GetVisibleCountPerSymbol(_viewModel.UserSettings, symbol) - _visibleRowCache);

        _viewModel.ScrollBy(pageUpDownDirection*pageSize, visibleCount);

        return false;
    }

    /// <summary>
    /// The thumb's pixel travel is mapped onto the row range. Example: track 200, thumb 24 and 1000
    /// trades give a range of 984.6 over 176 px, so dragging 88 px adds round(492.3) = 492 rows to
    /// the start offset.
    /// </summary>
    private void ContinueScrollbarDrag(Point position)
    {
        Symbol? symbol = _viewModel.Symbol;

        if (symbol is null || _scrollbarTrackRect.Height <= 0)
        {
            return;
        }

        int total = GetVisibleCountPerSymbol(_viewModel.UserSettings, symbol);
        float pageHeight = _scrollbarTrackRect.Height/RowHeightPx;
        float scrollableRange = Math.Max(1f, total - pageHeight);
        double deltaY = position.Y - _scrollbarDragStartY;
        float physicalRange = Math.Max(1f, _scrollbarTrackRect.Height - _scrollbarThumbRect.Height);
        int rowDeltaF = (int)Math.Round(deltaY/physicalRange*scrollableRange, MidpointRounding.ToEven);
        // This maximum rounds the page up, so 1000 trades give 984, one less than
        // GetMaxScrollOffset with 15 whole rows.
        int maxOffset = Math.Max(0, total - (int)Math.Ceiling(pageHeight));
        int target = Math.Clamp(_scrollbarDragStartOffset + rowDeltaF, 0, maxOffset);

        // Passed to ScrollBy as a delta from the current offset rather than as an absolute
        // position.
        _viewModel.ScrollBy(target - _viewModel.ScrollOffset, maxOffset);
    }

    // Набор кистей отрисовки со счётчиком ссылок: освобождается, когда его больше никто не использует
    private sealed class ResourceHolder
    {
        /// <summary>
        /// Starts at 1 for the owner's reference held through _resources; each render adds one
        /// while it draws.
        /// </summary>
        private int _refCount = 1;

        public SKTypeface? Typeface { get; init; }

        public SKPaint Text { get; init; } = null!;

        public SKPaint Header { get; init; } = null!;

        public SKPaint SubText { get; init; } = null!;

        public SKPaint SelectedRow { get; init; } = null!;

        public SKPaint ColumnTitle { get; init; } = null!;

        public SKPaint ColumnValue { get; init; } = null!;

        public SKPaint HeaderBackground { get; init; } = null!;

        public SKPaint ScrollbarThumb { get; init; } = null!;

        public SKPaint RowTradeBuy { get; init; } = null!;

        public SKPaint RowTradeBuyAggregated { get; init; } = null!;

        public SKPaint RowTradeSell { get; init; } = null!;

        public SKPaint RowTradeSellAggregated { get; init; } = null!;

        public SKPaint Divider { get; init; } = null!;

        /// <summary>
        /// The compare-and-swap loop retries when another thread has changed the count in between,
        /// and refuses once the count reaches 0, so a set that is being disposed cannot be acquired
        /// again.
        /// </summary>
        public bool TryAcquire()
        {
            int current;

            do
            {
                current = Volatile.Read(ref _refCount);

                if (current <= 0)
                {
                    return false;
                }
            }
            while (Interlocked.CompareExchange(ref _refCount, current + 1, current) != current);

            return true;
        }

        /// <summary>
        /// Whichever caller takes the count to zero disposes the paints, whether that is the owner
        /// or the last render.
        /// </summary>
        public void Release()
        {
            if (Interlocked.Decrement(ref _refCount) == 0)
            {
                DisposeResources();
            }
        }

        /// <summary>
        /// The typeface is shared by every text paint and is disposed after them.
        /// </summary>
        private void DisposeResources()
        {
            Text.Dispose();
            Header.Dispose();
            SubText.Dispose();
            SelectedRow.Dispose();
            ColumnTitle.Dispose();
            ColumnValue.Dispose();
            HeaderBackground.Dispose();
            ScrollbarThumb.Dispose();
            RowTradeBuy.Dispose();
            RowTradeBuyAggregated.Dispose();
            RowTradeSell.Dispose();
            RowTradeSellAggregated.Dispose();
            Typeface?.Dispose();
            Divider?.Dispose();
        }
    }
}

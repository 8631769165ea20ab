/*
 * Formats dates, compares timeframe maps and order lists, pads price ranges and builds the shared
 * chart theme for the chart view model, and handles its price-level, drawing, connection, listing
 * and status events. Most event handlers ignore events for another symbol, or events this instance
 * raised itself, and otherwise refresh or flag the owner window's root area. The data path runs
 * through SubscribeKlines: it cancels and resets the range load, loads the history window, then
 * recalculates the trade subscription. The unsubscribe paths cancel through the same token source,
 * generation counters and queues, and drop trade and open-interest subscriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia.Media;
using Avalonia.Styling;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew.Settings;
using Braroro.Enums;
using Braroro.Utils;
using Color = Avalonia.Media.Color;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class ChartViewModelNew
{
    /// <summary>
    /// Builds "day month [year] [time]". For 5 March of the current year at 14:30 on an hourly
    /// timeframe it gives "05 &lt;abbr&gt; 14:30". Dates from another year gain "yyyy". Daily and
    /// longer timeframes stop after the date, and sub-minute timeframes add seconds. The timeframe
    /// checks depend on KlineIntervalType values being ordered by length.
    /// </summary>
    internal string DateExtendedFormat(DateTime val, KlineIntervalType timeFrame)
    {
        var culture = ProgramCore.Localizer.Culture;
        var twoLetterIsoLanguage = culture.TwoLetterISOLanguageName;
        string monthAbbrev;
        // Russian, Ukrainian and Spanish take their month abbreviation from the class's own
        // arrays, indexed by Month - 1, so January reads element 0. Every other language uses the
        // culture's "MMM" pattern.
        switch (twoLetterIsoLanguage)
        {
            case "ru":
                monthAbbrev = RussianMonthAbbreviations[val.Month - 1];
                break;
            case "uk":
                monthAbbrev = UkrainianMonthAbbreviations[val.Month - 1];
                break;
            case "es":
                monthAbbrev = SpanishMonthAbbreviations[val.Month - 1];
                break;
            default:
                monthAbbrev = val.ToString("MMM", culture);
                break;
        }

        // The year is compared with the local clock's current year, so a date from last December
        // shows its year once January arrives.
        var text = val.Year == DateTime.Now.Year
            ? $"{val:dd} {monthAbbrev}"
            : $"{val:dd} {monthAbbrev} {val:yyyy}";

        if (timeFrame >= KlineIntervalType.OneDay)
            return text;

        text += timeFrame < KlineIntervalType.OneMinute
            ? $" {val:HH:mm:ss}"
            : $" {val:HH:mm}";

        return text;
    }

    /// <summary>
    /// Checks the maps in an order-independent way. Equal counts, plus every key of a being present
    /// in b with the same value, leave no room for extra keys in b. For example, {1m:2, 1h:1}
    /// against {1h:1, 1m:2} is true, and against {1h:1, 1m:3} is false.
    /// </summary>
    private static bool TimeFrameCountsEqual(Dictionary<KlineIntervalType, int> a, Dictionary<KlineIntervalType, int> b)
    {
        if (a.Count != b.Count)
            return false;

        foreach (var pair in a)
        {
            if (!b.TryGetValue(pair.Key, out var value) || value != pair.Value)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Widens a price range by one twentieth of its span on each side, so 100..120 becomes 99..121.
    /// A zero-width range would get zero padding, so it is widened by a fixed 1 instead: 50..50
    /// becomes 49..51.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ExpandRange(ref decimal min, ref decimal max)
    {
        if (min == max)
        {
            min -= 1;
            max += 1;
            return;
        }

        var padding = (max - min) / 20;
        min -= padding;
        max += padding;
    }

    /// <summary>
    /// Looks up every palette resource for the given theme variant and writes them into a new
    /// ThemeSettings.Instance. That object is static, so the result applies to every chart reading
    /// it. The boolean results of TryGetResource are ignored. Each key must resolve to a Color in
    /// that variant, because the later casts unbox the value directly.
    /// </summary>
    private static void ApplyThemeSettings(VChartThemeType theme, Avalonia.Styling.ThemeVariant variant, Avalonia.Controls.IThemeVariantProvider resources)
    {
        resources.TryGetResource("divider_border", variant, out var divider_border);
        resources.TryGetResource("dropdown_bg", variant, out var dropdown_bg);
        resources.TryGetResource("main_bg", variant, out var main_bg);
        resources.TryGetResource("alpha_2", variant, out var alpha_2);
        resources.TryGetResource("text_01", variant, out var text_01);
        resources.TryGetResource("text_02", variant, out var text_02);
        resources.TryGetResource("text_03", variant, out var text_03);
        resources.TryGetResource("vchart_grid", variant, out var vchart_grid);
        resources.TryGetResource("vchart_scale", variant, out var vchart_scale);
        resources.TryGetResource("vchart_ruler", variant, out var vchart_ruler);
        resources.TryGetResource("vchart_ruler_text", variant, out var vchart_ruler_text);
        resources.TryGetResource("vchart_down_fill", variant, out var vchart_down_fill);
        resources.TryGetResource("vchart_down_border", variant, out var vchart_down_border);
        resources.TryGetResource("vchart_down_wick", variant, out var vchart_down_wick);
        resources.TryGetResource("vchart_up_fill", variant, out var vchart_up_fill);
        resources.TryGetResource("vchart_up_border", variant, out var vchart_up_border);
        resources.TryGetResource("vchart_up_wick", variant, out var vchart_up_wick);
        resources.TryGetResource("vchart_long", variant, out var vchart_long);
        resources.TryGetResource("vchart_short", variant, out var vchart_short);
        resources.TryGetResource("vchart_shortlimitorder", variant, out var vchart_shortlimitorder);
        resources.TryGetResource("vchart_longlimitorder", variant, out var vchart_longlimitorder);
        resources.TryGetResource("vchart_stoporder", variant, out var vchart_stoporder);
        resources.TryGetResource("vchart_slorder", variant, out var vchart_slorder);
        resources.TryGetResource("vchart_tporder", variant, out var vchart_tporder);
        // "main_bg" is read a second time under another name, so the indicator background always
        // matches the global background.
        resources.TryGetResource("main_bg", variant, out var vchart_basebg);
        resources.TryGetResource("indicators_text_1", variant, out var vchart_indicator_text01);
        resources.TryGetResource("icon_2", variant, out var vchart_notactivebuttonicon);
        resources.TryGetResource("icon_1", variant, out var vchart_activebuttonicon);
        resources.TryGetResource("vchart_cross", variant, out var vchart_cross);
        resources.TryGetResource("cross_text", variant, out var vchart_crosstext);
        resources.TryGetResource("price_text", variant, out var vchart_pricetext);
        resources.TryGetResource("red", variant, out var red);
        resources.TryGetResource("green", variant, out var green);
        resources.TryGetResource("pos_text_black", variant, out var pos_text_black);

        // The whole settings object is replaced rather than edited, so no setting from the
        // previous theme survives unless it is assigned again below.
        ThemeSettings.Instance = new ThemeSettings
        {
            Title = theme.GetDescription()
        };

        // Global
        ThemeSettings.Instance.Global.BackColor = ((Color)main_bg).ToSKColor();
        ThemeSettings.Instance.Global.BackMenuColor = ((Color)dropdown_bg).ToSKColor();
        ThemeSettings.Instance.Global.ForeColor = ((Color)vchart_indicator_text01).ToSKColor();
        ThemeSettings.Instance.Global.ForeBrush = new Avalonia.Media.SolidColorBrush((Color)vchart_indicator_text01, 1.0d);
        ThemeSettings.Instance.Global.GridColor = ((Color)vchart_grid).ToSKColor();
        ThemeSettings.Instance.Global.BorderColor = ((Color)divider_border).ToSKColor();
        ThemeSettings.Instance.Global.RulerColor = ((Color)vchart_ruler).ToSKColor();
        ThemeSettings.Instance.Global.RulerTextColor = ((Color)vchart_ruler_text).ToSKColor();
        ThemeSettings.Instance.Global.ControlButtonActiveBackgroundColor = ((Color)alpha_2).ToSKColor();
        // This copies the value assigned a few lines above, so it must stay after the BackColor
        // assignment.
        ThemeSettings.Instance.Global.ControlButtonBackgroundColor = ThemeSettings.Instance.Global.BackColor;
        ThemeSettings.Instance.Global.HoveredControlButtonBackgroundColor = ((Color)alpha_2).ToSKColor();
        ThemeSettings.Instance.Global.IconColor = ((Color)vchart_notactivebuttonicon).ToSKColor();
        ThemeSettings.Instance.Global.IconActiveColor = ((Color)vchart_activebuttonicon).ToSKColor();
        ThemeSettings.Instance.Global.Text01ColorBrush = new Avalonia.Media.SolidColorBrush((Color)text_01, 1.0d);
        ThemeSettings.Instance.Global.Text02ColorBrush = new Avalonia.Media.SolidColorBrush((Color)text_02, 1.0d);

        // Axis
        ThemeSettings.Instance.Axis.ScaleColor = ((Color)vchart_scale).ToSKColor();
        ThemeSettings.Instance.Axis.CrossColor = ((Color)vchart_cross).ToSKColor();
        ThemeSettings.Instance.Axis.CrossTextColor = ((Color)vchart_crosstext).ToSKColor();
        ThemeSettings.Instance.Axis.UpTextColor = ((Color)vchart_pricetext).ToSKColor();
        ThemeSettings.Instance.Axis.DownTextColor = ((Color)vchart_pricetext).ToSKColor();
        ThemeSettings.Instance.Axis.BackColor = ((Color)main_bg).ToSKColor();
        ThemeSettings.Instance.Axis.ForeColor = ((Color)text_03).ToSKColor();
        ThemeSettings.Instance.Axis.DownBackColor = ((Color)vchart_down_border).ToSKColor();
        ThemeSettings.Instance.Axis.UpBackColor = ((Color)vchart_up_border).ToSKColor();

        // Candles
        ThemeSettings.Instance.Candles.DownFill = ((Color)vchart_down_fill).ToSKColor();
        ThemeSettings.Instance.Candles.DownBorder = ((Color)vchart_down_border).ToSKColor();
        ThemeSettings.Instance.Candles.DownWick = ((Color)vchart_down_wick).ToSKColor();
        ThemeSettings.Instance.Candles.UpFill = ((Color)vchart_up_fill).ToSKColor();
        ThemeSettings.Instance.Candles.UpBorder = ((Color)vchart_up_border).ToSKColor();
        ThemeSettings.Instance.Candles.UpWick = ((Color)vchart_up_wick).ToSKColor();

        // Bars
        ThemeSettings.Instance.Bars.LongColor = ((Color)vchart_long).ToSKColor();
        ThemeSettings.Instance.Bars.ShortColor = ((Color)vchart_short).ToSKColor();

        // Indicators
        ThemeSettings.Instance.Indicators.BackColor = ((Color)vchart_basebg).ToSKColor();

        // Trading
        ThemeSettings.Instance.Trading.ShortLimitOrderColor = ((Color)vchart_shortlimitorder).ToSKColor();
        ThemeSettings.Instance.Trading.LongLimitOrderColor = ((Color)vchart_longlimitorder).ToSKColor();
        ThemeSettings.Instance.Trading.StopOrderColor = ((Color)vchart_stoporder).ToSKColor();
        ThemeSettings.Instance.Trading.SLOrderColor = ((Color)vchart_slorder).ToSKColor();
        ThemeSettings.Instance.Trading.TPOrderColor = ((Color)vchart_tporder).ToSKColor();
        ThemeSettings.Instance.Trading.ForeLimitColor = ((Color)pos_text_black).ToSKColor();
        ThemeSettings.Instance.Trading.ForeStrategicColor = ((Color)pos_text_black).ToSKColor();
        ThemeSettings.Instance.Trading.BackPositionPositiveColor = ((Color)green).ToSKColor();
        ThemeSettings.Instance.Trading.BackPositionNegativeColor = ((Color)red).ToSKColor();
        ThemeSettings.Instance.Trading.ForePositionColor = ((Color)pos_text_black).ToSKColor();
        ThemeSettings.Instance.Trading.BackPnlPositiveColor = ((Color)green).ToSKColor();
        ThemeSettings.Instance.Trading.BackPnlNegativeColor = ((Color)red).ToSKColor();
        ThemeSettings.Instance.Trading.ForePositionColor2 = ((Color)pos_text_black).ToSKColor();
    }

    /// <summary>
    /// Despite its name, this returns true when the lists differ and false when they match. A null
    /// b counts as different unless a is empty. A differing count, an order in a with no order in b
    /// on the same exchange, symbol and exchange order id, or any change in price, quantities, stop
    /// price, side or type also returns true. Find takes the first match, so duplicate keys in a
    /// are all compared against the same order in b.
    /// </summary>
    private bool ContentEqual(List<Order> a, List<Order> b)
    {
        if (b is null)
        {
            if (a.Count == 0)
                return false;

            return true;
        }

        if (b.Count != a.Count)
            return true;

        foreach (var first in a)
        {
            var second = b.Find(x => x.Symbol.Exchange == first.Symbol.Exchange
                && x.Symbol == first.Symbol
                && x.ExchangeOrderID == first.ExchangeOrderID);

            if (second is null)
                return true;

            if (first.Price != second.Price)
                return true;

            if (first.Quantity != second.Quantity)
                return true;

            if (first.ExecutedQuantity != second.ExecutedQuantity)
                return true;

            if (first.StopPrice != second.StopPrice)
                return true;

            if (first.Side != second.Side)
                return true;

            if (first.Type != second.Type)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Events raised by this instance are skipped, so only level additions from another sender make
    /// the root area reload its levels.
    /// </summary>
    private void PriceLevels_OnLevelAdded(object? sender, PriceLevelEventArgs e)
    {
        if (Equals(sender))
            return;

        OwnerWindow?.RootArea.RefreshPriceLevels();
    }

    private void PriceLevels_OnLevelsRemoved(object? sender, PriceLevelsEventArgs e)
    {
        if (Equals(sender))
            return;

        OwnerWindow?.RootArea.RefreshPriceLevels();
    }

    /// <summary>
    /// A changed level is passed on to update just that one level, instead of reloading every level
    /// as add and remove do.
    /// </summary>
    private void PriceLevels_OnLevelChanged(object? sender, PriceLevelsChangedEventArgs e)
    {
        if (Equals(sender))
            return;

        OwnerWindow?.RootArea.UpdateLevel(e.ChangedLevel);
    }

    /// <summary>
    /// Drawing events follow the same self-sender check as the price-level handlers. Add and remove
    /// reload all drawings, and a change updates the one drawing.
    /// </summary>
    private void VDrawings_OnDrawingObjectAdded(object? sender, VDrawingObjectsAddedArgs e)
    {
        if (Equals(sender))
            return;

        OwnerWindow?.RootArea.RefreshDrawings();
    }

    private void VDrawings_OnDrawingObjectsRemoved(object? sender, VDrawingObjectsRemovedArgs e)
    {
        if (Equals(sender))
            return;

        OwnerWindow?.RootArea.RefreshDrawings();
    }

    private void VDrawings_OnDrawingObjectChanged(object? sender, VDrawingObjectsChangedArgs e)
    {
        if (Equals(sender))
            return;

        OwnerWindow?.RootArea.UpdateDrawing(e.Drawing);
    }

    /// <summary>
    /// The brush follows the sign of ChangePercent: green above zero, red below zero, and the
    /// neutral text brush at exactly zero.
    /// </summary>
    private void ChangePercentUpdate()
    {
        ChangePercentBrush = ChangePercent switch
        {
            > 0 => ColorsUtility.GetBrush("text_green_brush"),
            < 0 => ColorsUtility.GetBrush("text_red_brush"),
            _ => ColorsUtility.GetBrush("text_01_brush")
        };
    }

    /// <summary>
    /// Any level-collection change for the shown symbol calls Activate. Changes for other symbols
    /// are ignored.
    /// </summary>
    private void GlobalPriceLevels_OnCollectionChanged(object? sender, PriceLevelEventArgs e)
    {
        if (!e.Symbol.Equals(Symbol))
            return;

        Activate();
    }

    /// <summary>
    /// Levels for other symbols, or a shown symbol without a level collection, are ignored. A level
    /// added without the silent flag marks this chart as alerted and sets the alerted state on both
    /// its tab and the owning tab document. A level is redrawn in either case.
    /// </summary>
    private void GlobalPriceLevels_OnLevelAdded(object? sender, PriceLevelEventArgs e)
    {
        if (!e.Symbol.Equals(Symbol))
            return;

        if (Symbol?.PriceLevels is not { } priceLevels)
            return;

        if (!e.IsSilentForUser)
        {
            _isAlerted = true;
            _tab?.SetAlertedState(priceLevels);
            DockFactory.FindOwner<TabDocumentViewModel>(this)
                ?.SetAlertedState();
        }

        OwnerWindow?.RootArea.RefreshPriceLevels();
    }

    /// <summary>
    /// The pre-trading flag is recomputed only when the listing event concerns the shown symbol.
    /// </summary>
    private void OnListingReceived(object? sender, ListingEventArgs e)
    {
        if (e.Symbol.Equals(Symbol))
            IsPreTradingMode = Symbol?.Status == TradeStatus.PreTrading;
    }

    /// <summary>
    /// Fonts are read as assets from &lt;FontsDir&gt;/&lt;Font&gt;/&lt;Font&gt;-Regular.ttf and
    /// &lt;Font&gt;-Bold.ttf. A font named X therefore loads X/X-Regular.ttf. Any failure while
    /// loading the bold face falls back to the regular file. A failure on the regular file is not
    /// caught and propagates to the caller.
    /// </summary>
    private void UpdateFontFromSettings()
    {
        var fontDir = Path.Combine(FontsUtility.FontsDir, ProgramCore.ConfigManager.General.Font);
        var normalAssetUri = new Uri(Path.Combine(fontDir, ProgramCore.ConfigManager.General.Font + "-Regular.ttf"));
        NormalTypeFace = SkiaSharp.SKTypeface.FromStream(Avalonia.Platform.AssetLoader.Open(normalAssetUri));

        try
        {
            var boldAssetUri =
                new Uri(Path.Combine(fontDir, ProgramCore.ConfigManager.General.Font + "-Bold.ttf"));
            SemiBoldTypeFace = SkiaSharp.SKTypeface.FromStream(Avalonia.Platform.AssetLoader.Open(boldAssetUri));
        }
        catch
        {
            SemiBoldTypeFace = SkiaSharp.SKTypeface.FromStream(Avalonia.Platform.AssetLoader.Open(normalAssetUri));
        }
    }

    /// <summary>
    /// Daily trades are reloaded only while the active connection is connected and belongs to the
    /// shown symbol's exchange. Status events for other exchanges leave Trades unchanged.
    /// </summary>
    private void OnStatusChanged(object? sender, StatusChangedEventArgs e)
    {
        if (ActiveConnection?.Status == ExchangeStatus.Connected && _symbol is not null &&
            ActiveConnection?.Type == _symbol?.Exchange)
        {
            Trades = ActiveConnection?.Account?.GetDailyTrades(_symbol);
        }
    }

    /// <summary>
    /// Detaches every handler that subscribing attaches. For a non-Braroro exchange that includes
    /// the paired Braroro exchange's connection list, since connections there also raise the
    /// changed event.
    /// </summary>
    private void UnsubscribeFromSymbol()
    {
        // This reads the _symbol field, so it detaches from whichever symbol is stored at the
        // moment of the call. If the field has already been replaced, the old symbol keeps these
        // handlers.
        if (_symbol is not { } symbol)
            return;

        symbol.VDrawings.OnDrawingObjectAdded -= VDrawings_OnDrawingObjectAdded;
        symbol.VDrawings.OnDrawingObjectsRemoved -= VDrawings_OnDrawingObjectsRemoved;
        symbol.VDrawings.OnDrawingObjectChanged -= VDrawings_OnDrawingObjectChanged;

        symbol.PriceLevels.OnLevelAdded -= PriceLevels_OnLevelAdded;
        symbol.PriceLevels.OnLevelsRemoved -= PriceLevels_OnLevelsRemoved;
        symbol.PriceLevels.OnLevelChanged -= PriceLevels_OnLevelChanged;

        var exchange = TradingCore.ExchangeStorage[symbol.Exchange];
        exchange.UserConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;

        if (!exchange.IsBraroro)
        {
            var braroroExchange = TradingCore.ExchangeStorage.GetBraroro(symbol.Exchange);
            braroroExchange.UserConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;
        }
    }

    /// <summary>
    /// Does nothing once disposeState is set. Otherwise it cancels the current range-load token,
    /// issues a fresh one, bumps both generation counters, zeroes _rangeLoadStamp and drains both
    /// queues. The old token may already be disposed, so that exception is swallowed and a new
    /// source is created either way.
    /// </summary>
    private void CancelAndResetRangeLoad()
    {
        if (Volatile.Read(in disposeState) != 0)
            return;

        try
        {
            chartTokenSource?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        chartTokenSource = new CancellationTokenSource();

        // Both counters change on every reset, so any generation value captured before this call
        // no longer matches the current one.
        _ = Interlocked.Increment(ref _connectionGeneration);
        Volatile.Write(ref _rangeLoadStamp, 0L);

        _ = Interlocked.Increment(ref _subscriptionGeneration);

        // The loop reads until the queue reports empty and throws each item away.
        while (_viewportDataRangeChannel.Reader.TryRead(out var _))
        {
        }

        // The prefetch queue and _subscribedKlines are emptied together under
        // _subscribedKlinesLock, so code holding that lock never sees one cleared without the
        // other.
        lock (_subscribedKlinesLock)
        {
            while (_viewportCachePrefetchChannel.Reader.TryRead(out var _))
            {
            }

            _subscribedKlines.Clear();
        }
    }

    /// <summary>
    /// Loads the initial history window.
    /// </summary>
    private void LoadSymbolData()
    {
        if (_symbol is null)
            return;

        // Klines is initialised for the current timeframe and symbol before the range is
        // requested.
        Klines.Initialize(TimeFrame, _symbol);

        // The window ends one interval after the current time, corrected by the exchange time-sync
        // offset when one is known.
        var endTime = KlineIntervalTypeUtility.ShiftTime(TimeFrame, TradingCore.GetFastUnixTimeMs() + (_symbol.Owner.TimeSyncer?.OffsetMs ?? 0), 1);
        // The window starts max(limit - 1, VisibleCount) intervals back, capped at ten times the
        // exchange's per-request kline limit. With a limit of 1000 and 200 visible bars, that is
        // 999 intervals. With 15000 visible bars, it is capped at 10000 intervals.
        var fromTime = KlineIntervalTypeUtility.ShiftTime(TimeFrame, endTime,
            -Math.Min(10 * _symbol.Owner.KlinesCountLimit(TimeFrame), Math.Max(_symbol.Owner.KlinesCountLimit(TimeFrame) - 1, VisibleCount)));

        // A start before the Unix epoch is clamped to zero.
        if (fromTime < 0)
            fromTime = 0;

        // Outside prop mode, sub-minute timeframes replace that window with a fixed four hours,
        // which is 14,400,000 ms before endTime.
        if (!IsPropMode && TimeFrame < KlineIntervalType.OneMinute)
            fromTime = endTime - (long)TimeSpan.FromHours(4).TotalMilliseconds;

        // The call's result is not awaited, so the method returns before the range has loaded.
        LoadRangeAsync(TimeFrame, _symbol, fromTime, endTime);
    }

    private void UserConnections_OnCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs e)
    {
        // Change types other than Added and Removed are ignored.
        switch (e.ChangingType)
        {
            case CollectionChangesType.Added:
                OnUserConnectionsAdded(e);
                break;
            case CollectionChangesType.Removed:
                OnUserConnectionsRemoved(e);
                break;
        }
    }

    /// <summary>
    /// Only picks a connection when none is active. A connection on the symbol's own exchange
    /// becomes active at once. A Braroro connection whose root is the symbol's exchange instead
    /// moves the chart to the same-named symbol on the Braroro exchange, but only if the root
    /// exchange already has connections.
    /// </summary>
    private void OnUserConnectionsAdded(UserConnectionsUpdatedEventArgs e)
    {
        if (ActiveConnection is not null)
            return;

        var symbol = Symbol;
        if (symbol is null)
            return;

        if (e.Sender.Type == symbol.Exchange)
        {
            ActiveConnection = e.Sender;
            return;
        }

        var senderExchange = TradingCore.ExchangeStorage[e.Sender.Type];
        if (senderExchange.IsBraroro && senderExchange.RootType == symbol.Exchange &&
            TradingCore.ExchangeStorage[symbol.Exchange].UserConnections.HasConnections)
        {
            // Only Symbol is reassigned here. ActiveConnection stays null.
            Symbol = senderExchange.SymbolStorage[symbol.Name, symbol.Type];
        }
    }

    private void OnUserConnectionsRemoved(UserConnectionsUpdatedEventArgs e)
    {
        // Only removals on the shown symbol's exchange matter. A null Symbol also fails this check
        // and returns.
        if (e.Sender.Type != Symbol?.Exchange)
            return;

        var symbol = Symbol;
        if (symbol is null)
            return;

        // When another connection is active, removing a non-active connection changes nothing.
        // With no active connection, the method goes on to pick the default.
        if (ActiveConnection is not null && !ReferenceEquals(e.Sender, ActiveConnection))
            return;

        var exchange = TradingCore.ExchangeStorage[e.Sender.Type];

        // When the last Braroro connection goes away, the chart returns to the same symbol on the
        // root exchange and to that exchange's default connection.
        if (exchange.IsBraroro && !exchange.UserConnections.HasConnections)
        {
            exchange = TradingCore.ExchangeStorage[exchange.RootType];
            Symbol = exchange.SymbolStorage[symbol.Name, symbol.Type];
            ActiveConnection = exchange.DefaultExchangeUserConnection;
            return;
        }

        // A removal on a root exchange, or on a Braroro exchange that still has connections, falls
        // back to that exchange's default connection.
        ActiveConnection = exchange.DefaultExchangeUserConnection;
    }

    /// <summary>
    /// A single shared instance that carries null for both of its values.
    /// </summary>
    private static readonly SelectedSymbolArgs _emptySymbolArgs = new(null, null);

    /// <summary>
    /// Set when the open-interest subscriptions changed, so the indicators reconnect to them.
    /// </summary>
    private bool OIReconnectPending;

    /// <summary>
    /// The connection colour, as a packed ARGB value, behind the tab's connection brush.
    /// </summary>
    internal uint BackgroundColor
    {
        // Without a brush the getter returns 0. The setter always creates a new brush, and then
        // raises the change for ConnectionColor rather than for this property. A value of
        // 0xFF00FF00, for example, gives an opaque green.
        get => _connectionColor?.Color.ToUInt32() ?? 0;
        set
        {
            _connectionColor = new SolidColorBrush(Color.FromUInt32(value));
            this.RaisePropertyChanged(nameof(ConnectionColor));
        }
    }

    /// <summary>
    /// Starts the shown symbol's data: the range load is reset, the history window is loaded and
    /// the trade subscription follows the symbol. A new symbol or socket also clears the change
    /// percent.
    /// </summary>
    private void SubscribeKlines(bool socketChanged)
    {
        // The reset comes first, so the history load starts on the new token source with the old
        // queued ranges already discarded.
        CancelAndResetRangeLoad();
        LoadSymbolData();
        RecalculateTradeSubscription(socketChanged);
    }

    /// <summary>
    /// Stops the shown symbol's range loads and drops its trade subscription.
    /// </summary>
    private void UnsubscribeKlines()
    {
        CancelAndResetRangeLoad();
        // The status handler is removed before the unsubscribe starts. The unsubscribe is not
        // awaited, and the field is cleared whether or not it finishes.
        if (_tradesSubscribedSymbol is { } subscribed)
        {
            subscribed.Owner.OnSocketStatusChanged -= OnSocketStatusChanged;
            _ = subscribed.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.Trades));
        }
        _tradesSubscribedSymbol = null;
    }

    /// <summary>
    /// Drops the trade subscriptions of the additional symbols and their cached klines.
    /// </summary>
    private void UnsubscribeAdditional()
    {
        // Each additional symbol loses its socket-status handler and its trade subscription.
        // Neither unsubscribe is awaited.
        foreach (var symbol in _additionalSubscribers.Keys)
        {
            symbol.Owner.OnSocketStatusChanged -= OnSocketStatusChanged;
            _ = symbol.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.Trades));
        }
        // A new dictionary is assigned after the loop instead of removing keys while the Keys
        // collection is being enumerated.
        _additionalSubscribers = new();
        DrainViewportCachePrefetchQueue();
    }

    private void RefreshTimeFrameState()
    {
        UpdateSupportedIntervalTypes();
        AssureIntervalTypeConsistent();
    }

    /// <summary>
    /// Forgets what was shown, so the next frame rescales to the new data.
    /// </summary>
    private void ResetVisibleState()
    {
        HasData = false;
        NeedResetScale = true;
        NeedUpdateData = true;
    }

    /// <summary>
    /// Setting the flags does nothing when no owner window is attached. The window acts on them
    /// later.
    /// </summary>
    private void LevelVisibilityChanged()
    {
        if (OwnerWindow is { } window)
            window.NeedUpdateLevels = true;
    }

    private void OnAppThemeChanged(object? sender, EventArgs e)
    {
        if (OwnerWindow is { } window)
            window.NeedKeyFrame = true;
    }

    /// <summary>
    /// A language change only retitles the tab.
    /// </summary>
    private void OnLanguageChanged(object? sender, string e) => UpdateTabTitle();

    /// <summary>
    /// Releases what the symbol held beyond itself: the additional trade subscriptions and the
    /// open-interest subscriptions.
    /// </summary>
    private void OnSymbolUnsubscribed(SelectedSymbolArgs e)
    {
        UnsubscribeAdditional();
        // Every timeframe recorded for every symbol in the snapshot is unsubscribed. The calls are
        // not awaited. The snapshot is then replaced, so the same entries are not released twice.
        foreach (var (symbol, timeFrames) in _openInterestSnapshot)
            foreach (var timeFrame in timeFrames)
                ProgramCore.OpenInterestManager.UnsubscribeAsync(this, symbol, timeFrame);
        _openInterestSnapshot = new();
    }
}

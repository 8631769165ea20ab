/*
 * Computes which klines a chart shows, their price and volume bounds and any older history it
 * still needs. It also reacts to socket, link and settings changes by adjusting subscriptions and
 * setting the owner window's redraw flags. History requests go through two channels:
 * RequestSocketDataRange and QueueViewportCachePrefetchRequests write to them, and the two loops
 * started by StartViewportDataRangeLoops read them. Each request carries a generation number plus
 * its symbol and time frame, and results are applied only while those still match the chart.
 * Prefetched klines land in lists kept in _subscribedKlines under _subscribedKlinesLock, and a
 * request fills its list only while that exact list is still the one stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using ReactiveUI;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.Windows.ChartNew;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class ChartViewModelNew
{
    /// <summary>
    /// Resolves the last visible time, picks the VisibleCount + 1 klines ending there, queues older
    /// history when the window reaches past what was requested, and recomputes the bounds. The
    /// first item is true when the bounds changed or there is no visible data; the array may hold
    /// nulls for empty slots.
    /// </summary>
    private (bool MinMaxChanged, Kline[] VisibleKlines, Kline? LastKline) CalculateVisibleDataStats()
    {
        // Reset first so the early return below leaves it at -1 rather than at a stale value.
        ActualLastVisibleTime = -1;

        var last = Klines.GetLast();
        var window = OwnerWindow;
        var timeBar = window?.RootArea.ChartArea.TimeBar;

        // A LastVisibleTime above this threshold is used as an absolute time; at or below it, it
        // is a count of slots back from the last loaded kline.
        if (LastVisibleTime > 345600000L)
        {
            // Monthly times are floored to the start of their slot so they line up with kline
            // start times.
            ActualLastVisibleTime = TimeFrame == KlineIntervalType.OneMonth
                ? KlineIntervalTypeUtility.FloorTime(TimeFrame, LastVisibleTime)
                : LastVisibleTime;
        }
        else
        {
            if (last is null)
            {
                // With no klines loaded there is nothing to count slots back from, so an array of
                // VisibleCount nulls is returned and the stored bounds stay as they were.
                return (true, new Kline[VisibleCount], last);
            }
            else
            {
                // The time bar's shift is preferred so the offset follows the bar's own slots;
                // without a time bar the plain calendar shift is used.
                ActualLastVisibleTime = timeBar?.ShiftTime(last.StartTime, -LastVisibleTime)
                                        ?? KlineIntervalTypeUtility.ShiftTime(TimeFrame,
                                            last.StartTime, -LastVisibleTime);
            }
        }

        // from is the window start, VisibleCount slots before the last visible time; when that
        // time is not above the threshold, the current UTC time is the anchor instead.
        var from = ActualLastVisibleTime <= 345600000L
            ? KlineIntervalTypeUtility.ShiftTime(TimeFrame, DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow)!.Value, -VisibleCount)
            : timeBar?.ShiftTime(ActualLastVisibleTime, -VisibleCount)
              ?? KlineIntervalTypeUtility.ShiftTime(TimeFrame, ActualLastVisibleTime, -VisibleCount);
        // Первым делом получим список свечек, которые нужно обработать
        Kline?[] sourceKlines;
        // Under compressed time the slots are not evenly spaced, so the exact slot times come from
        // the time bar: VisibleCount + 1 times before the slot after the last visible one.
        if (timeBar is not null && timeBar.IsTimeCompressed)
        {
            var times = timeBar.GetTimesBefore(timeBar.ShiftTime(ActualLastVisibleTime, 1), VisibleCount + 1);
            sourceKlines = Klines.GetVisibleKlines(times);
        }
        else
        {
            sourceKlines = Klines.GetVisibleKlines(from, VisibleCount + 1);
        }

        // In collapsed-gaps mode a request is made only once per FirstRequestedDate value, tracked
        // in _lastRequestedFirstDate, so repeated calls do not queue the same range again.
        var isCompressedMode = timeBar is not null && timeBar.CollapseAllGaps;

        // Проверим возможность подгрузки данных
        if (Klines.FirstRequestedDate > 0 && !Klines.AllLoaded && (!isCompressedMode || Klines.FirstRequestedDate != _lastRequestedFirstDate))
        {
            // The window starts before the earliest requested date, so the gap between them is
            // asked for; RequestSocketDataRange may widen it further back.
            if (from < Klines.FirstRequestedDate)
            {
                _lastRequestedFirstDate = Klines.FirstRequestedDate;
                RequestSocketDataRange(TimeFrame, Symbol, from, Klines.FirstRequestedDate);
            }
            else if (isCompressedMode && from <= Klines.FirstDate && !Klines.IsLoading)
            {
                _lastRequestedFirstDate = Klines.FirstRequestedDate;

                var requestedFrom =
                    KlineIntervalTypeUtility.ShiftTime(TimeFrame, Klines.FirstRequestedDate, -Math.Max(1, VisibleCount));
                RequestSocketDataRange(TimeFrame, Symbol, requestedFrom, Klines.FirstRequestedDate);
            }
        }

        var hasVisibleKlines = false;
        // The largest decimal value, so the first counted low and volume replace it; the maxima
        // start at the most negative value the same way.
        var minPrice = new decimal(-1, -1, -1, false, 0);
        var maxPrice = new decimal(-1, -1, -1, true, 0);
        var minVolume = new decimal(-1, -1, -1, false, 0);
        var maxVolume = new decimal(-1, -1, -1, true, 0);
        // Walks from the newest kline back; null slots have no data and are skipped.
        for (var i = sourceKlines.Length - 1; i >= 0; --i)
        {
            var k = sourceKlines[i];
            if (k is null)
                continue;

            // Index 0 is the extra kline fetched beyond VisibleCount; if its start maps left of
            // the chart area's left edge it is skipped and does not widen the bounds.
            if (i == 0 && window is not null
                       && window.RootArea.ChartArea.TimeBar.DataToRect(k.StartTime, false) < window.RootArea.ChartArea.Rect.Left)
            {
                continue;
            }

            hasVisibleKlines = true;
            var low = k.LowPrice;
            var high = k.HighPrice;
            var volume = k.Volume;
            if (low < minPrice)
                minPrice = low;
            if (high > maxPrice)
                maxPrice = high;
            if (volume < minVolume)
                minVolume = volume;
            if (volume > maxVolume)
                maxVolume = volume;
        }

        // No kline counted: HasData is cleared and the price bounds go back to the sentinels,
        // while the volume bounds keep their values; true is returned so callers treat it as a
        // change.
        if (!hasVisibleKlines)
        {
            HasData = false;
            VisibleMinPrice = new decimal(-1, -1, -1, false, 0);
            VisibleMaxPrice = new decimal(-1, -1, -1, true, 0);
            return (true, sourceKlines, last);
        }

        // Both pairs are adjusted before the comparison, so the change test compares adjusted
        // bounds with the adjusted bounds stored last time.
        ExpandRange(ref minPrice, ref maxPrice);
        ExpandRange(ref minVolume, ref maxVolume);

        // A negative lower volume bound is raised to zero.
        if (minVolume < 0)
            minVolume = 0;

        var minMaxChanged =
            VisibleMinPrice != minPrice || VisibleMaxPrice != maxPrice ||
            VisibleMinVolume != minVolume || VisibleMaxVolume != maxVolume;

        HasData = true;
        VisibleMinPrice = minPrice;
        VisibleMaxPrice = maxPrice;
        VisibleMinVolume = minVolume;
        VisibleMaxVolume = maxVolume;

        // The value axis is recalculated only when a bound moved, not on every call.
        if (minMaxChanged)
        {
            OwnerWindow?.RootArea.ReCalculateValueAAxis();
        }

        return (minMaxChanged, sourceKlines, last);
    }

    /// <summary>
    /// Stores the ID and, unless it is blank or equals the active window's ID, asks the link sender
    /// with that ID to send its link message; if no sender has it, nothing happens.
    /// </summary>
    private void UpdateLinkedID(string serverID)
    {
        LinkedSenderID = serverID;

        if (string.IsNullOrWhiteSpace(serverID) || string.Equals(serverID, LinkUtility.ActiveWindowID, StringComparison.Ordinal))
            return;

        ProgramCore.DockingManager.GetLinkSenders()
            .Find(sender => sender.SenderID == serverID)
            ?.SendLinkMessage(raisedByActiveWindow: false, isTriggeredByLink: false);
    }

    /// <summary>
    /// Sets SocketStateChanged only for a combined socket whose OwnerHash equals the current
    /// symbol's hash code; other senders and a null symbol are ignored.
    /// </summary>
    private void OnSocketStatusChanged(object? sender, ConnectionStatus additional)
    {
        if (Symbol is null)
            return;

        if (sender is CombinedWebSocketWrapper combinedSocket &&
            Symbol.GetHashCode() == combinedSocket.OwnerHash)
        {
            SocketStateChanged = true;
        }
    }

    /// <summary>
    /// Refreshes the percent, additional and OI subscriptions, then moves the trade subscription to
    /// the current symbol if it differs from the one last subscribed, and finally records what is
    /// subscribed and updates the tab title.
    /// </summary>
    private void RecalculateTradeSubscription(bool socketChanged)
    {
        // After a socket change the stored change percent is cleared before the percent
        // subscription is refreshed.
        if (socketChanged)
            ChangePercent = null;

        UpdatePercentSubscription();
        UpdateAdditionalSubscribes();
        UpdateOISubscribes();
        // Equals handles nulls, so switching to or from no symbol also counts as a change.
        if (!Equals(_tradesSubscribedSymbol, _symbol))
        {
            // The old symbol's trades are unsubscribed and its status handler is detached before
            // the new symbol is attached, so no handler stays on the old owner.
            if (_tradesSubscribedSymbol is not null)
            {
                _tradesSubscribedSymbol.Owner.OnSocketStatusChanged -= OnSocketStatusChanged;
                _ = _tradesSubscribedSymbol.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.Trades));
            }

            var available = _symbol;
            // Subscribes only while connected and not shutting down; the second argument is true
            // when no owner window is attached.
            if (available is not null && !ProgramCore.IsShutdown && IsConnected)
            {
                _ = available.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.Trades), OwnerWindow is null);
                available.Owner.OnSocketStatusChanged += OnSocketStatusChanged;
            }
        }

        // When disconnected the current value is cleared, so the next connection counts as a
        // change and subscribes again. The disconnect drops the trade subscription with the
        // provider's sockets; the status handler goes with it, so the next connect attaches it once.
        if (_tradesSubscribedSymbol is not null && !IsConnected)
            _tradesSubscribedSymbol.Owner.OnSocketStatusChanged -= OnSocketStatusChanged;
        // Null while disconnected, so the next connected call sees a change and subscribes again.
        _tradesSubscribedSymbol = IsConnected ? _symbol : null;
        UpdateTabTitle();
    }

    /// <summary>
    /// Merges the subscriptions asked for by every custom indicator that has settings into one map
    /// from symbol to time frame to count, then drops trade subscriptions and status handlers of
    /// old symbols no longer wanted. New symbols are not subscribed here; the returned map goes
    /// back to the caller.
    /// </summary>
    private Dictionary<Symbol, Dictionary<KlineIntervalType, int>> EnsureRequiredSubscribes(
        Dictionary<Symbol, Dictionary<KlineIntervalType, int>> oldSubscribes)
    {
        var newSubscribes = new Dictionary<Symbol, Dictionary<KlineIntervalType, int>>();
        foreach (var plot in Layout.Plots)
        {
            foreach (var ci in plot.CustomIndicators)
            {
                if (ci.Settings is null)
                    continue;

                foreach (var kvp1 in ci.Settings.GetSubscribes(Symbol, TimeFrame))
                {
                    if (!newSubscribes.TryGetValue(kvp1.Key, out var visibleCount))
                    {
                        visibleCount = new Dictionary<KlineIntervalType, int>();
                        newSubscribes.Add(kvp1.Key, visibleCount);
                    }

                    foreach (var kvp2 in kvp1.Value)
                    {
                        // The first count seen for a time frame is stored as it is.
                        if (!visibleCount.TryGetValue(kvp2.Key, out var visibleValue))
                        {
                            visibleValue = kvp2.Value;
                            visibleCount.Add(kvp2.Key, visibleValue);
                        }

                        // A larger count replaces a smaller one, but a stored negative count is
                        // never replaced: counts 100 then 300 for a pair end at 300, while -1 then
                        // 300 stays -1.
                        if (visibleValue >= kvp2.Value || visibleValue < 0)
                            continue;

                        visibleCount[kvp2.Key] = kvp2.Value;
                    }
                }
            }
        }

        // Only whole symbols are compared, so a symbol that stays but loses a time frame keeps its
        // trade subscription.
        foreach (var kvp in oldSubscribes)
        {
            if (newSubscribes.ContainsKey(kvp.Key))
                continue;

            kvp.Key.Owner.OnSocketStatusChanged -= OnSocketStatusChanged;
            _ = kvp.Key.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.Trades));
        }

        return newSubscribes;
    }

    /// <summary>
    /// Axis settings changes are routed to the level visibility update.
    /// </summary>
    private void OnAxisSettingsChanged(object? sender, EventArgs e)
    {
        LevelVisibilityChanged();
    }

    private void OnChartThemeChanged(object? sender, ChartThemeChangedEventArgs e)
    {
    }

    /// <summary>
    /// Any selected property change posts an update-view message on the bus, with this view model
    /// as both sender and target.
    /// </summary>
    private void OnSelectedPropertyChanged(object? sender, string? e)
    {
        ProgramCore.BusService.SendMessage(this, this, new UpdateViewMessage(true));
    }

    /// <summary>
    /// Maps appearance setting names, compared ignoring case, to window work: a time zone change
    /// only needs a resize, a font change reloads the font before the settings, and an app font
    /// size change reloads the settings. Nothing happens without an owner window.
    /// </summary>
    private void OnAppearanceSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var window = OwnerWindow;
        if (window is null)
            return;

        if (string.Equals(e.PropertyName, "TimeZone", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedUpdateSize = true;
            return;
        }

        if (string.Equals(e.PropertyName, "Font", StringComparison.OrdinalIgnoreCase))
        {
            UpdateFontFromSettings();
            window.RootArea.UpdateSettings();
            window.NeedUpdateSize = true;
            return;
        }

        if (string.Equals(e.PropertyName, "AppFontSize", StringComparison.OrdinalIgnoreCase))
        {
            window.RootArea.UpdateSettings();
            window.NeedUpdateSize = true;
        }
    }

    /// <summary>
    /// Maps chart setting names, compared ignoring case, to the window flags that redraw the
    /// affected layer. The two tab settings are checked first because they touch only the tab and
    /// the watchlist and apply even with no owner window.
    /// </summary>
    private void OnChartSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var window = OwnerWindow;

        if (string.Equals(e.PropertyName, "ShowPriceChangesInTab", StringComparison.OrdinalIgnoreCase))
        {
            this.RaisePropertyChanged(nameof(ShowPriceChangesInTab));

            // The symbol's watchlist subscription is added or removed to match the new setting
            // value.
            if (Symbol is { } symbol)
            {
                if (ProgramCore.ConfigManager.Chart.ShowPriceChangesInTab)
                    symbol.Owner.SubscribeWatchlist(new[] { symbol }, true, false);
                else
                    symbol.Owner.UnsubscribeWatchlist(new[] { symbol }, true, false);
            }

            return;
        }

        if (string.Equals(e.PropertyName, "ShowExchangeIconInTab", StringComparison.OrdinalIgnoreCase))
        {
            this.RaisePropertyChanged(nameof(ShowExchangeIconInTab));
            UpdateTabTitle();
            return;
        }

        if (window is null)
            return;

        if (string.Equals(e.PropertyName, "ShowDeals", StringComparison.OrdinalIgnoreCase))
        {
            // Daily trades are fetched only when deals are shown, none are held yet, and the
            // active connection's type matches the symbol's exchange.
            if (ProgramCore.ConfigManager.Chart.ShowDeals
                && Trades is null
                && ActiveConnection?.Type == Symbol?.Exchange)
            {
                Trades = ActiveConnection?.Account?.GetDailyTrades(Symbol!);
            }

            window.NeedUpdateTrades = true;
            return;
        }

        if (string.Equals(e.PropertyName, "ShowPosition", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedUpdateLevels = true;
            return;
        }

        if (string.Equals(e.PropertyName, "ShowOrders", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedUpdateLevels = true;
            return;
        }

        if (string.Equals(e.PropertyName, "RenderPrice", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedCalculateBackground = window.NeedCalculateMiddle = true;
            return;
        }

        if (string.Equals(e.PropertyName, "Grid", StringComparison.OrdinalIgnoreCase)
            || string.Equals(e.PropertyName, "ShowSessionStartLine", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedKeyFrame = true;
            return;
        }

        if (string.Equals(e.PropertyName, "ShowButtons", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedCalculateBackground = window.NeedCalculateMiddle = true;
            return;
        }

        if (string.Equals(e.PropertyName, "ShowCurrentPrice", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedCalculateMiddle = true;
            return;
        }

        if (string.Equals(e.PropertyName, "ShowWatermark", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedCalculateBackground = true;
            return;
        }

        if (string.Equals(e.PropertyName, "MinimalShortSymbolsCount", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedCalculateBackground = window.NeedCalculateMiddle = true;
            return;
        }

        if (string.Equals(e.PropertyName, "LevelTranslation", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedCalculateMiddle = true;
            return;
        }

        if (string.Equals(e.PropertyName, "PnlSettings", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedCalculateMiddle = true;
            return;
        }

        if (string.Equals(e.PropertyName, "ShowTimeToNext", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedCalculateMiddle = true;
            return;
        }

        if (string.Equals(e.PropertyName, "ShowDayExtremes", StringComparison.OrdinalIgnoreCase))
        {
            window.NeedCalculateMiddle = true;
        }
    }

    /// <summary>
    /// Starts both async void loops; each keeps running until its channel's reader reports no more
    /// data or an exception ends it.
    /// </summary>
    private void StartViewportDataRangeLoops()
    {
        RunViewportDataRangeRequestLoop();
        RunViewportCachePrefetchLoop();
    }

    /// <summary>
    /// Merges a load result into Klines. isLast marks the end of history: its klines are added, and
    /// AllLoaded and HistotyLoaded are set. Once AllLoaded is set, later non-empty results are not
    /// added and only HistotyLoaded is set again, which also keeps the isLast batch from being
    /// added twice.
    /// </summary>
    private void ApplyCurrentDataRangeLoadResult(Kline[]? klines, bool isLast)
    {
        if (isLast)
        {
            if (klines is { Length: > 0 })
                Klines.AddValues(klines, klines[0].StartTime);

            Klines.AllLoaded = true;
            Klines.HistotyLoaded = true;
        }

        // A null or empty batch without isLast changes nothing.
        if (klines is null || klines.Length == 0)
            return;

        if (Klines.AllLoaded)
        {
            Klines.HistotyLoaded = true;
            return;
        }

        Klines.AddValues(klines, klines[0].StartTime);
    }

    /// <summary>
    /// Queues a history request for from to to, moving from earlier so the request uses the owner's
    /// full per-request kline limit. The connection generation read here lets the loop drop the
    /// request after a reconnect.
    /// </summary>
    private void RequestSocketDataRange(KlineIntervalType timeFrame, Symbol? symbol, long from, long to)
    {
        // Nothing is queued while disposeState is set, for a null symbol, or for an empty or
        // reversed range.
        if (symbol is null || Volatile.Read(ref disposeState) != 0 || to <= from)
            return;

        var connectionGeneration = Volatile.Read(ref _connectionGeneration);
        // The time frame's numeric value is used as seconds per slot, so duration is one slot in
        // milliseconds.
        var duration = (int)timeFrame * TimeFrameUtility.OneSecondInMs;
        var slotsCount = KlineIntervalTypeUtility.GetSlotDistance(timeFrame, from, to) + 1L;
        // Slots left under the limit: with a limit of 1000 and a range of 200 slots, 800 remain
        // and from moves back 800 slots.
        var extraCount = symbol.Owner.KlinesCountLimit(timeFrame) - slotsCount;
        if (extraCount > 0)
        {
            // Month lengths vary, so months are shifted by the calendar; when the shift would pass
            // zero, from becomes zero.
            if (timeFrame == KlineIntervalType.OneMonth)
            {
                var slotsBefore = KlineIntervalTypeUtility.GetSlotDistance(timeFrame, 0L, from);
                from = extraCount >= slotsBefore ? 0 : KlineIntervalTypeUtility.ShiftTime(timeFrame, from, -extraCount);
            }
            else
            {
                // The product is capped at long.MaxValue so it cannot overflow, and from is
                // clamped at zero.
                var extraDuration = extraCount > long.MaxValue / duration ? long.MaxValue : extraCount * duration;
                from = extraDuration >= from ? 0 : from - extraDuration;
            }
        }

        _viewportDataRangeChannel.Writer.TryWrite(new ViewportDataRangeRequest(symbol, timeFrame, from, to, connectionGeneration));
    }

    /// <summary>
    /// Collects the first request plus every queued one for the current symbol, time frame and
    /// connection generation, sorts them by start and merges overlapping or adjacent ranges so each
    /// span is fetched once. Returns an empty list when the first request is already stale.
    /// </summary>
    private List<ViewportDataRangeRequest> TakeViewportRequests(ViewportDataRangeRequest firstRequest)
    {
        var currentConnectionGeneration = Volatile.Read(ref _connectionGeneration);
        var syncRoot = Symbol;
        var timeFrame = TimeFrame;

        if (syncRoot is null || !ReferenceEquals(firstRequest.Symbol, syncRoot) || firstRequest.TimeFrame != timeFrame || firstRequest.ConnectionGeneration != currentConnectionGeneration)
            return [];

        var requests = new List<ViewportDataRangeRequest> { firstRequest };

        // Drains the channel; requests for another symbol, time frame or generation are discarded,
        // not requeued.
        while (_viewportDataRangeChannel.Reader.TryRead(out var request))
        {
            if (!ReferenceEquals(request.Symbol, syncRoot) || request.TimeFrame != timeFrame || request.ConnectionGeneration != currentConnectionGeneration)
                continue;

            requests.Add(request);
        }

        requests.Sort(static (left, right) => left.RequestedFrom.CompareTo(right.RequestedFrom));

        var merged = new List<ViewportDataRangeRequest>(requests.Count);
        var currentRequest = requests[0];

        // Every kept request has the current time frame, so one slot duration serves the whole
        // list.
        var duration = (int)currentRequest.TimeFrame * TimeFrameUtility.OneSecondInMs;
        for (var i = 1; i < requests.Count; i++)
        {
            var request = requests[i];
            var currentEnd = currentRequest.RequestedTo;
            var nextEnd = request.RequestedTo;

            // Ranges merge when the next start is within one slot of the current end: with slot
            // length d, 1000 to 5000 and 5000 + d to 9000 become 1000 to 9000, while a start of
            // 5000 + 2d stays separate. Months use the calendar shift, and the long.MaxValue check
            // keeps the addition from overflowing.
            if (request.RequestedFrom <= currentEnd
                || (currentRequest.TimeFrame == KlineIntervalType.OneMonth
                    ? request.RequestedFrom <= KlineIntervalTypeUtility.ShiftTime(currentRequest.TimeFrame, currentEnd, 1)
                    : currentEnd <= long.MaxValue - duration && request.RequestedFrom <= currentEnd + duration))
            {
                // A range inside the current one leaves the end unchanged.
                if (nextEnd > currentEnd)
                    currentRequest = currentRequest with { RequestedTo = nextEnd };
            }
            else
            {
                merged.Add(currentRequest);
                currentRequest = request;
            }
        }

        // The last range is clamped to non-negative times and kept only if it is not empty.
        if (currentRequest.RequestedFrom < 0)
            currentRequest = currentRequest with { RequestedFrom = 0 };

        if (currentRequest.RequestedTo < 0)
            currentRequest = currentRequest with { RequestedTo = 0 };

        if (currentRequest.RequestedTo - currentRequest.RequestedFrom > 0)
            merged.Add(currentRequest);

        return merged;
    }

    /// <summary>
    /// True while the chart is not disposed and the request still names the chart's symbol
    /// instance, time frame and connection generation.
    /// </summary>
    private bool IsCurrentViewportDataRangeRequest(ViewportDataRangeRequest request)
    {
        return Volatile.Read(ref disposeState) == 0
               && ReferenceEquals(request.Symbol, Symbol)
               && request.TimeFrame == TimeFrame
               && request.ConnectionGeneration == Volatile.Read(ref _connectionGeneration);
    }

    /// <summary>
    /// Invalidates all prefetch work: raising the generation makes requests in flight fail
    /// IsViewportCachePrefetchSlotWantedNow, the queue is emptied, the cached lists are dropped and
    /// _forceSubscriptionUpdate is set.
    /// </summary>
    private void DrainViewportCachePrefetchQueue()
    {
        Interlocked.Increment(ref _subscriptionGeneration);
        _forceSubscriptionUpdate = true;

        while (_viewportCachePrefetchChannel.Reader.TryRead(out _))
        {
        }

        lock (_subscribedKlinesLock)
        {
            _subscribedKlines.Clear();
        }
    }

    /// <summary>
    /// For each symbol and time frame in _additionalSubscribers, stores a fresh empty list in
    /// _subscribedKlines and queues a fetch of the last count slots up to now into that list. The
    /// new list replaces the old one, so requests still aiming at the old list no longer qualify.
    /// </summary>
    private void QueueViewportCachePrefetchRequests()
    {
        if (Volatile.Read(ref disposeState) != 0 || Symbol is null)
            return;

        // The fast clock plus the owner's time sync offset, or zero offset when there is no
        // syncer.
        var currentTime = TradingCore.GetFastUnixTimeMs() + (Symbol.Owner.TimeSyncer?.OffsetMs ?? 0);
        var connectionGeneration = Volatile.Read(ref _subscriptionGeneration);
        var cancellationToken = chartTokenSource?.Token ?? CancellationToken.None;

        foreach (var kvp in _additionalSubscribers)
        {
            foreach (var interval in kvp.Value)
            {
                var klinesToSend = new List<Kline>(Math.Max(interval.Value, 0));
                // At least one slot is fetched even for a zero or negative count; a count of 50
                // fetches from 50 slots before now.
                var countToDownload = Math.Max(interval.Value, 1);
                var earliestTime = KlineIntervalTypeUtility.ShiftTime(interval.Key, currentTime, -countToDownload);
                if (earliestTime < 0)
                    earliestTime = 0;

                lock (_subscribedKlinesLock)
                {
                    if (!_subscribedKlines.TryGetValue(kvp.Key, out var byTimeFrame))
                    {
                        byTimeFrame = new Dictionary<KlineIntervalType, List<Kline>>();
                        _subscribedKlines[kvp.Key] = byTimeFrame;
                    }

                    byTimeFrame[interval.Key] = klinesToSend;
                }

                // No request is queued for an empty range; the empty list still stays in the
                // cache.
                if (currentTime > earliestTime)
                {
                    _viewportCachePrefetchChannel.Writer.TryWrite(new ViewportCachePrefetchRequest(
                        kvp.Key,
                        interval.Key,
                        earliestTime,
                        currentTime,
                        klinesToSend,
                        connectionGeneration,
                        cancellationToken));
                }
            }
        }
    }

    /// <summary>
    /// True only while not disposed, not cancelled and in the same subscription generation, with
    /// the request's list still the one stored for its symbol and time frame and that pair still in
    /// _additionalSubscribers.
    /// </summary>
    private bool IsViewportCachePrefetchSlotWantedNow(ViewportCachePrefetchRequest request)
    {
        if (Volatile.Read(ref disposeState) != 0
            || request.CancellationToken.IsCancellationRequested
            || request.ConnectionGeneration != Volatile.Read(ref _subscriptionGeneration))
            return false;

        lock (_subscribedKlinesLock)
        {
            return _subscribedKlines.TryGetValue(request.Symbol, out var byTimeFrame)
                   && byTimeFrame.TryGetValue(request.SourceTimeFrame, out var cachedKlines)
                   && ReferenceEquals(cachedKlines, request.TargetCacheReference)
                   && _additionalSubscribers.TryGetValue(request.Symbol, out var visibleCount)
                   && visibleCount.ContainsKey(request.SourceTimeFrame);
        }
    }

    /// <summary>
    /// Immutable; TakeViewportRequests makes adjusted copies of it with with expressions.
    /// </summary>
    private sealed record ViewportDataRangeRequest(Symbol Symbol, KlineIntervalType TimeFrame, long RequestedFrom, long RequestedTo, int ConnectionGeneration);

    /// <summary>
    /// TargetCacheReference is the list stored in _subscribedKlines at queue time; it is compared
    /// by reference and filled in place.
    /// </summary>
    private sealed record ViewportCachePrefetchRequest(Symbol Symbol, KlineIntervalType SourceTimeFrame, long RequestedFrom, long RequestedTo,
        List<Kline> TargetCacheReference, int ConnectionGeneration, CancellationToken CancellationToken);

    /// <summary>
    /// Loads the range of the current symbol and time frame into the series while the load is still
    /// current; an empty answer means there is no history before it.
    /// </summary>
    private async void LoadRangeAsync(KlineIntervalType timeFrame, Symbol symbol, long from, long to)
    {
        // The request records the current generation so the check after the await rejects the
        // result if the symbol, time frame or connection changed meanwhile.
        var request = new ViewportDataRangeRequest(symbol, timeFrame, from, to, Volatile.Read(ref _connectionGeneration));
        try
        {
            var klines = await symbol.Klines.GetKlines(timeFrame, from, to, chartTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false);
            if (IsCurrentViewportDataRangeRequest(request))
                ApplyCurrentDataRangeLoadResult(klines, klines.Length == 0);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ProgramCore.LogManager.Logging(AppNotification.ChartError, ex); }
        // Set after success, staleness, cancellation and error alike, so a redraw follows every
        // load attempt.
        NeedUpdateData = true;
    }

    /// <summary>
    /// Each wake-up takes one request, merges it with all others waiting, and fetches the merged
    /// ranges in order. A stale request, checked before and after the fetch, stops the rest of its
    /// batch. Cancellation ends the loop silently; other errors are logged and also end it.
    /// </summary>
    private async void RunViewportDataRangeRequestLoop()
    {
        try
        {
            while (await _viewportDataRangeChannel.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                // WaitToReadAsync only signals that data may be there; an empty read goes back to
                // waiting.
                if (!_viewportDataRangeChannel.Reader.TryRead(out var first))
                    continue;
                foreach (var request in TakeViewportRequests(first))
                {
                    if (!IsCurrentViewportDataRangeRequest(request))
                        break;
                    var klines = await request.Symbol.Klines.GetKlines(request.TimeFrame, request.RequestedFrom, request.RequestedTo,
                        chartTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false);
                    if (!IsCurrentViewportDataRangeRequest(request))
                        break;
                    ApplyCurrentDataRangeLoadResult(klines, klines.Length == 0);
                    NeedUpdateData = true;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ProgramCore.LogManager.Logging(AppNotification.ChartError, ex); }
    }

    /// <summary>
    /// Drains the prefetch channel one request at a time, checking each before the fetch and again
    /// under _subscribedKlinesLock before replacing its list's contents, so a list dropped or
    /// replaced meanwhile is left untouched. A cancelled fetch skips only that request; any other
    /// exception is logged and ends the loop.
    /// </summary>
    private async void RunViewportCachePrefetchLoop()
    {
        try
        {
            while (await _viewportCachePrefetchChannel.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                while (_viewportCachePrefetchChannel.Reader.TryRead(out var request))
                {
                    if (!IsViewportCachePrefetchSlotWantedNow(request))
                        continue;
                    Kline[] klines;
                    try
                    {
                        klines = await request.Symbol.Klines.GetKlines(request.SourceTimeFrame, request.RequestedFrom, request.RequestedTo,
                            request.CancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { continue; }
                    lock (_subscribedKlinesLock)
                    {
                        if (!IsViewportCachePrefetchSlotWantedNow(request))
                            continue;
                        // Cleared and refilled in place, so whoever holds this list sees the new
                        // klines without getting a new reference.
                        request.TargetCacheReference.Clear();
                        request.TargetCacheReference.AddRange(klines);
                    }
                    NeedUpdateData = true;
                }
            }
        }
        catch (Exception ex) { ProgramCore.LogManager.Logging(AppNotification.ChartError, ex); }
    }
}

/*
 * Turns open-interest candles from ProgramCore.OpenInterestManager into bars for synthetic "#OI_"
 * tickers and feeds them to a chart hosted in a browser. History is served by GetBarsAsync. Live
 * updates go to listener uids registered through Subscribe and Unsubscribe. Each ticker and
 * resolution pair gets one ChartOiState, which sums the candles of its source exchanges into bars.
 * Source subscriptions with the manager are reference-counted across states. A background loop
 * drains notifications written to OiWriter, wakes waiting GetBarsAsync calls, and pushes bars or
 * resets to the page through the UI dispatcher. _sync guards shared state, and _resetVersion lets
 * Reset and Dispose drop UI posts queued before them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Threading;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Braroro.OpenInterest;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart;

internal sealed class ChartOpenInterestBridge : IOpenInterestListener, IDisposable
{
    /// <summary>
    /// Ticker layout parsed by TryParseOpenInterestTicker: prefix, escaped chart ticker, "_",
    /// exchange bitmask, "_", then "Coin" or "USDT", for example "#OI_ABC_3_USDT".
    /// </summary>
    internal const string SymbolPrefix = "#OI_";

    /// <summary>
    /// Bit values for the exchange mask in a ticker. Together they cover 1 to 31, which is why the
    /// parser rejects masks above 31. Their order here sets the order of source symbols.
    /// </summary>
    private static readonly (ExchangeType Exchange, int Bit)[] AllExchanges =
    [
        (ExchangeType.Binance, 1), (ExchangeType.Bybit, 2), (ExchangeType.OKX, 4), (ExchangeType.Bitget, 8),
        (ExchangeType.Aster, 16),
    ];

    private readonly ChartViewModel _model;
    private readonly Channel<OiDataReadyNotification> _oiChannel = Channel.CreateUnbounded<OiDataReadyNotification>();
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Per-request state, keyed by ticker plus "|" plus the normalized resolution. Reads and writes
    /// happen under _sync.
    /// </summary>
    private readonly Dictionary<string, ChartOiState> _states = new(StringComparer.Ordinal);
    private readonly object _sync = new();
    /// <summary>
    /// Reference count of states using each source symbol and timeframe. The manager is subscribed
    /// when a count first appears and unsubscribed when it drops to zero, so states that share a
    /// source do not subscribe twice.
    /// </summary>
    private readonly Dictionary<(Symbol Symbol, KlineIntervalType TimeFrame), int> _subscriptions = new();
    /// <summary>
    /// Incremented by Reset. UI callbacks capture it when queued and do nothing if it has changed
    /// by the time they run.
    /// </summary>
    private int _resetVersion;
    private bool _disposed;

    internal ChartOpenInterestBridge(ChartViewModel model)
    {
        _model = model;
        // Starts the notification loop, which runs until _cancellation fires or the channel
        // completes.
        _ = Task.Run(ReadNotifications);
    }

    public ChannelWriter<OiDataReadyNotification> OiWriter => _oiChannel.Writer;

    /// <summary>
    /// The flag check under the lock lets Dispose run only once. Reset takes _sync again, which
    /// works because Monitor locks are re-entrant.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            Reset();
        }

        _cancellation.Cancel();
        // Completing the writer makes further notifications fail to enqueue. Cancelling the token
        // ends ReadAllAsync in the loop.
        _oiChannel.Writer.TryComplete();
    }

    internal static bool IsOpenInterestSymbol(string? ticker) =>
        ticker?.StartsWith(SymbolPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// With a mask of 0, GetSourceSymbols picks the single default exchange from settings. An
    /// unknown ticker or missing source gives an empty string.
    /// </summary>
    internal string GetDefaultExchange(string ticker)
    {
        var chartSymbol = ResolveChartSymbol(ticker);
        var sources = GetSourceSymbols(chartSymbol, 0);
        return sources.Length == 0 ? string.Empty : sources[0].Exchange.GetBaseExchangeType().ToString();
    }

    /// <summary>
    /// Only the ticker format is checked here. The chart symbol is resolved later, in
    /// SubscribeState.
    /// </summary>
    internal TradingViewSymbol? Resolve(string ticker)
    {
        if (!TryParseOpenInterestTicker(ticker, out _, out _, out var hasUsdtInterest))
            return null;

        var symbol = new TradingViewSymbol(null)
        {
            name = "Open Interest",
            full_name = ticker,
            ticker = ticker,
            description = "Open Interest",
            exchange = "OI",
            type = "index",
            session = "24x7",
            timezone = "UTC",
            currency_code = hasUsdtInterest ? "USDT" : string.Empty,
            pricescale = 100m,
            minmov = 1,
            has_intraday = true,
            has_daily = true,
            has_weekly_and_monthly = true,
            has_seconds = false,
            has_empty_bars = false,
            seconds_multipliers = [],
            intraday_multipliers = ["1", "5", "15", "30", "60", "120", "240"],
            daily_multipliers = ["1"],
            weekly_multipliers = ["1"],
            monthly_multipliers = ["1"],
            supported_resolutions = Enum.GetValues<TradingViewKLineIntervalType>()
                .Where(timeFrame => (int)timeFrame >= 60)
                .Select(timeFrame => timeFrame.GetDescription())
                .ToArray()
        };
        return symbol;
    }

    /// <summary>
    /// Arguments are in seconds and bars are returned in milliseconds. The method asks the manager
    /// for missing history and then waits for notifications until the data is judged complete or 10
    /// seconds pass.
    /// </summary>
    internal async Task<BarItem[]> GetBarsAsync(string ticker, string resolution, long from, long to, int countBack = 0)
    {
        var state = SubscribeState(ticker, resolution);
        if (state is null)
            return [];

        var fromMs = from * 1000L;
        var toMs = to * 1000L;
        countBack = Math.Max(0, countBack);
        // Extends the range start back far enough to cover countBack bars before the end. Example:
        // a one-minute timeframe (60) with countBack 300 reaches 60*1000*300 = 18,000,000 ms, five
        // hours before toMs, if that is earlier than fromMs.
        var previousFromMs = Math.Min(
            fromMs,
            toMs - (int)state.TimeFrame * 1000L * countBack);
        HashSet<Symbol> pendingSymbols;
        Dictionary<Symbol, int> previousHistoryAnswers;
        lock (_sync)
        {
            // The snapshot of answer counts lets the loop tell whether a history reply arrived
            // after this call started.
            previousHistoryAnswers = new Dictionary<Symbol, int>(state.HistoryAnswers);
            // While RequestGroup is above zero, the notification loop does not send chart resets,
            // which keeps a reset from racing this pending answer.
            state.RequestGroup++;
        }

        pendingSymbols = RequestMissingHistory(state, previousFromMs, toMs);
        var deadline = Environment.TickCount64 + 10_000L;
        BarItem[] bars;
        int barsVersion;
        while (true)
        {
            Task ready;
            bool hasHistoryAnswers;
            bool waitingForHistory;
            lock (_sync)
            {
                // The state may have been erased or replaced while waiting, so the call gives up
                // with no bars.
                if (!_states.TryGetValue(state.Key, out var live) || !ReferenceEquals(live, state))
                {
                    state.RequestGroup--;
                    return [];
                }

                ready = state.Ready.Task;
                hasHistoryAnswers = state.HistoryAnswers.Count > 0;
                // Keeps waiting while any source lacks ready history. It also waits while a
                // history request from this call is neither newly answered nor finished, but only
                // if history can be loaded at all.
                waitingForHistory = state.Symbols.Any(symbol =>
                    !ProgramCore.OpenInterestManager.IsHistoryReady(symbol, state.TimeFrame) ||
                    ProgramCore.OpenInterestManager.CanLoadHistory &&
                    pendingSymbols.Contains(symbol) &&
                    (state.HistoryAnswers.GetValueOrDefault(symbol) <=
                     previousHistoryAnswers.GetValueOrDefault(symbol) ||
                     ProgramCore.OpenInterestManager.HasPendingHistory(symbol, state.TimeFrame)));
            }

            bars = GetInterestBars(state, out barsVersion);
            var remaining = deadline - Environment.TickCount64;
            // Stops once nothing is awaited and there is something to answer with, or when the
            // deadline has passed. Because the last operand sits outside the parentheses, a passed
            // deadline always ends the loop.
            if (!waitingForHistory &&
                (bars.Length > 0 || hasHistoryAnswers || state.Symbols.Length == 0 ||
                 ProgramCore.OpenInterestManager.CanLoadHistory) || remaining <= 0)
            {
                break;
            }

            try
            {
                // Ready is completed by the notification loop on each matching notification.
                // EraseLocked cancels it, which surfaces as OperationCanceledException and ends
                // the call with no bars.
                await ready.WaitAsync(TimeSpan.FromMilliseconds(remaining), _cancellation.Token)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                bars = GetInterestBars(state, out barsVersion);
                break;
            }
            catch (OperationCanceledException)
            {
                lock (_sync)
                    state.RequestGroup--;
                return [];
            }
        }

        // Bars are sorted by time, so the end is the first bar at or after toMs, which makes toMs
        // exclusive.
        var endIndex = Array.FindIndex(bars, bar => bar.time >= toMs);
        if (endIndex < 0)
            endIndex = bars.Length;
        var startIndex = Array.FindIndex(bars, bar => bar.time >= fromMs);
        if (startIndex < 0)
            startIndex = endIndex;
        // Pulls the start back so up to countBack bars precede the end. Example: 100 bars, from
        // matching index 90, no bar at or after to, countBack 30: end is 100, and start is min(90,
        // 100, 70) = 70, giving 30 bars.
        startIndex = Math.Min(Math.Min(startIndex, endIndex), Math.Max(0, endIndex - countBack));
        var result = bars[startIndex..endIndex];
        lock (_sync)
        {
            state.RequestGroup--;
            state.Subscribed = true;
            state.PublishedVersion = barsVersion;
            // An empty answer sets RequestedLow to long.MinValue. Any bar that later appears
            // before BarFrom then counts as a gap, and the loop resets the chart.
            state.RequestedLow = result.Length == 0
                ? long.MinValue
                : Math.Min(state.RequestedLow, fromMs);
            if (result.Length != 0)
            {
                state.BarFrom = Math.Min(state.BarFrom, result[0].time);
                state.BarTo = Math.Max(state.BarTo, result[^1].time);
            }
        }

        return result;
    }

    /// <summary>
    /// The reset version is read before any work. An update posted here is then dropped if Reset
    /// runs while this call is in progress.
    /// </summary>
    internal void Subscribe(string ticker, string resolution, string uid)
    {
        var startedVersion = Volatile.Read(ref _resetVersion);
        var state = SubscribeState(ticker, resolution);
        if (state is null)
            return;

        lock (_sync)
            state.Listeners.Add(uid);
        var bars = GetInterestBars(state, out var barsVersion);
        if (bars.Length == 0)
            return;

        bool needsReset;
        lock (_sync)
        {
            // A reset is needed when nothing has been published yet (BarFrom still at its
            // sentinel) or when the history changed since the last publish. Otherwise only the
            // newest bar is pushed.
            needsReset = state.BarFrom == long.MaxValue || state.PublishedVersion != barsVersion;
            state.BarFrom = Math.Min(state.BarFrom, bars[0].time);
            state.PublishedVersion = barsVersion;
            state.BarTo = needsReset ? long.MinValue : bars[^1].time;
        }

        if (needsReset)
            HandleChartOiReset([uid], startedVersion);
        else
            HandleChartOiBar([uid], bars[^1], startedVersion);
    }

    internal void Unsubscribe(string uid)
    {
        lock (_sync)
        {
            foreach (var state in _states.Values.ToArray())
            {
                // An emptied state is erased after a delay rather than at once. The incremented
                // ReleaseVersion lets a later SubscribeState for the same key cancel that erase.
                if (state.Listeners.Remove(uid) && state.Listeners.Count <= 0)
                    _ = EraseAsync(state, ++state.ReleaseVersion);
            }
        }
    }

    internal void Reset()
    {
        lock (_sync)
        {
            // Incremented under the lock before erasing, so any UI post already queued for these
            // states is ignored when it runs.
            Interlocked.Increment(ref _resetVersion);
            foreach (var state in _states.Values.ToArray())
                EraseLocked(state);
        }
    }

    private static bool TryParseOpenInterestTicker(
        string? ticker,
        out string chartTicker,
        out int exchanges,
        out bool hasUsdtInterest)
    {
        chartTicker = string.Empty;
        exchanges = 0;
        hasUsdtInterest = false;
        if (!IsOpenInterestSymbol(ticker))
            return false;

        // Uses the last two underscores, so underscores inside the chart ticker stay part of it. A
        // separator not past the prefix means an empty chart ticker and fails the parse.
        var suffix = ticker!.LastIndexOf('_');
        var exchangesSeparator = suffix > SymbolPrefix.Length ? ticker.LastIndexOf('_', suffix - 1) : -1;
        if (exchangesSeparator <= SymbolPrefix.Length ||
            !int.TryParse(ticker.AsSpan(exchangesSeparator + 1, suffix - exchangesSeparator - 1),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out exchanges) ||
            exchanges is < 0 or > 31)
        {
            return false;
        }

        var interestType = ticker[(suffix + 1)..];
        if (interestType != "Coin" && interestType != "USDT")
            return false;

        hasUsdtInterest = string.Equals(interestType, "USDT", StringComparison.Ordinal);
        // The chart ticker is percent-unescaped, so characters that clash with the ticker layout
        // can be carried escaped.
        chartTicker = Uri.UnescapeDataString(ticker[SymbolPrefix.Length..exchangesSeparator]);
        return true;
    }

    private static Symbol[] GetSourceSymbols(Symbol? chartSymbol, int exchanges)
    {
        if (chartSymbol is null)
            return [];

        var availableExchanges = ProgramCore.OpenInterestManager.SupportedExchanges;
        if (availableExchanges.Count == 0)
            return [];

        // A zero mask selects only the default exchange from settings. Otherwise it selects each
        // masked exchange the manager supports, in AllExchanges order. Example: mask 3 means
        // Binance and Bybit.
        var exchangeTypes = exchanges != 0
            ? AllExchanges.Where(exchange =>
                (exchanges & exchange.Bit) != 0 && availableExchanges.Contains(exchange.Exchange))
                    .Select(exchange => exchange.Exchange)
            : [TradeApp.Models.Configuration.App.OpenInterestSettings.GetDefaultExchange(chartSymbol)];

        var sources = new List<Symbol>();
        foreach (var exchange in exchangeTypes)
        {
            var source = TradeApp.Models.Configuration.App.OpenInterestSettings.GetSourceSymbol(chartSymbol, exchange);
            // Duplicate source symbols are skipped, so one symbol is never counted twice in the
            // summed bars.
            if (source is not null && !sources.Contains(source))
                sources.Add(source);
        }

        return sources.ToArray();
    }

    private static BarItem[] GetInterestBars(ChartOiState state, out int barsVersion)
    {
        // Locks the state object itself rather than _sync, so callers can build bars without
        // holding the bridge-wide lock.
        lock (state)
        {
            var candles = state.Symbols.Select(symbol =>
                ProgramCore.OpenInterestManager.GetSnapshot(symbol, state.TimeFrame)).ToArray();
            // If the manager returns the same snapshot arrays, by reference, as the last build,
            // the cached bars and version are reused without recomputing.
            if (state.UsedCandles.Length == candles.Length &&
                state.UsedCandles.Zip(candles).All(pair => ReferenceEquals(pair.First, pair.Second)))
            {
                barsVersion = state.BarsVersion;
                return state.Bars;
            }

            var combined = new Dictionary<long, BarItem>();
            foreach (var sourceCandles in candles)
            foreach (var candle in sourceCandles)
            {
                var open = state.UsdtInterest ? candle.OpenUsdt : candle.OpenCoin;
                var high = state.UsdtInterest ? candle.HighUsdt : candle.HighCoin;
                var low = state.UsdtInterest ? candle.LowUsdt : candle.LowCoin;
                var close = state.UsdtInterest ? candle.CloseUsdt : candle.CloseCoin;
                // Candles with a non-finite or non-positive value in the chosen unit are dropped
                // entirely, so one bad source does not drag a summed bar down.
                if (!double.IsFinite(open) || !double.IsFinite(high) ||
                    !double.IsFinite(low) || !double.IsFinite(close) ||
                    open <= 0 || high <= 0 || low <= 0 || close <= 0)
                {
                    continue;
                }
                // Bars from different exchanges with the same start time are summed field by
                // field. A bar is closed only if every contributing candle is closed.
                if (!combined.TryGetValue(candle.StartTime, out var item))
                    item = new BarItem { time = candle.StartTime, IsClosed = candle.IsClosed };
                else
                    item.IsClosed &= candle.IsClosed;
                item.open += (decimal)open;
                item.high += (decimal)high;
                item.low += (decimal)low;
                item.close += (decimal)close;
                combined[candle.StartTime] = item;
            }

            var current = combined.Values.OrderBy(bar => bar.time).ToArray();
            // BarsVersion is bumped only when the bar timeline changes beyond prepends and a
            // single appended bar. A changed value alone keeps the version.
            if (HasHistoricalChange(state.Bars, current))
                state.BarsVersion++;
            state.UsedCandles = candles;
            state.Bars = current;
            barsVersion = state.BarsVersion;
            return state.Bars;
        }
    }

    /// <summary>
    /// Compares only bar times, not values. Prepended older bars and one newly appended bar do not
    /// count as a change.
    /// </summary>
    internal static bool HasHistoricalChange(BarItem[] previous, BarItem[] current)
    {
        if (current.Length == 0)
            return previous.Length != 0;
        if (previous.Length == 0)
            return true;

        var shared = 0;
        // Counts the current bars older than the first previous bar. These are prepended history
        // and are skipped.
        while (shared < current.Length && current[shared].time < previous[0].time)
            shared++;
        var comparable = current.Length - shared;
        // The remaining bars must match the previous length or exceed it by exactly one. Example:
        // previous times [10,20,30] and current [0,10,20,30,40] give 1 skipped and 4 comparable,
        // with matching times, so the result is false.
        if (previous.Length > comparable || previous.Length < comparable - 1)
            return true;
        for (var i = 0; i < previous.Length - 1; i++)
        {
            if (previous[i].time != current[shared + i].time)
                return true;
        }

        return previous[^1].time != current[shared + previous.Length - 1].time;
    }

    /// <summary>
    /// Expects bars sorted by time. Returns whether any bar time falls in [from, to) and stops at
    /// the first bar at or past to.
    /// </summary>
    internal static bool HasBarsInRange(BarItem[] bars, long from, long to)
    {
        if (from >= to)
            return false;
        foreach (var bar in bars)
        {
            if (bar.time >= to)
                return false;
            if (bar.time >= from)
                return true;
        }

        return false;
    }

    private Symbol? ResolveChartSymbol(string address)
    {
        // Accepts the exchange value joined directly to the title, or the exchange description
        // joined by ":" or a space, all case-insensitively.
        bool Matches(Symbol symbol) =>
            string.Equals(symbol.Exchange + symbol.Title, address, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(symbol.Exchange.GetDescription() + ":" + symbol.Title, address, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(symbol.Exchange.GetDescription() + " " + symbol.Title, address, StringComparison.OrdinalIgnoreCase);

        // The chart's own symbol and used symbol are tried first, and they also match on a bare
        // title. Only then are all exchanges searched for the first match.
        if (_model.Symbol is { } symbol && Matches(symbol) ||
            string.Equals(_model.Symbol?.Title, address, StringComparison.OrdinalIgnoreCase))
            return _model.Symbol;
        if (_model.UsedSymbol is { } usedSymbol && Matches(usedSymbol) ||
            string.Equals(_model.UsedSymbol?.Title, address, StringComparison.OrdinalIgnoreCase))
            return _model.UsedSymbol;

        return TradingCore.ExchangeStorage.GetAll()
            .SelectMany(exchange => exchange.SymbolStorage.GetSymbols())
            .FirstOrDefault(Matches);
    }

    private ChartOiState? SubscribeState(string ticker, string resolution)
    {
        // Single-letter daily, weekly and monthly resolutions are normalized first, so "D" and
        // "1D" share one state key.
        var timeFrame = resolution switch
        {
            "D" => "1D",
            "W" => "1W",
            "M" => "1M",
            var value => value
        };
        if (!TryParseOpenInterestTicker(ticker, out var chartTicker, out var exchanges, out var hasUsdtInterest) ||
            EnumExtension.FromDescription<TradingViewKLineIntervalType>(timeFrame) is not { } type)
            return null;

        var interestTimeFrame = (KlineIntervalType)type;
        // Sub-minute resolutions fall back to one-minute open-interest data.
        if ((int)interestTimeFrame < 60)
            interestTimeFrame = KlineIntervalType.OneMinute;

        lock (_sync)
        {
            if (_disposed)
                return null;

            var key = ticker + "|" + timeFrame;
            if (_states.TryGetValue(key, out var existing))
            {
                // Reusing a state bumps ReleaseVersion, which makes any pending EraseAsync for it
                // do nothing.
                existing.ReleaseVersion++;
                return existing;
            }

            var symbols = GetSourceSymbols(ResolveChartSymbol(chartTicker), exchanges);
            var state = new ChartOiState(key, symbols, interestTimeFrame, hasUsdtInterest);
            _states.Add(key, state);
            foreach (var symbol in symbols)
            {
                var subscription = (symbol, interestTimeFrame);
                if (_subscriptions.TryGetValue(subscription, out var subscribers))
                    _subscriptions[subscription] = subscribers + 1;
                else
                {
                    _subscriptions.Add(subscription, 1);
                    // Only the first state using a symbol and timeframe subscribes with the
                    // manager. The returned task is not awaited.
                    ProgramCore.OpenInterestManager.SubscribeAsync(this, symbol, interestTimeFrame);
                }
            }

            return state;
        }
    }

    private async Task ReadNotifications()
    {
        try
        {
            await foreach (var notification in _oiChannel.Reader.ReadAllAsync(_cancellation.Token)
                               .ConfigureAwait(false))
            {
                ChartOiState[] states;
                int resetVersion;
                lock (_sync)
                {
                    // The reset version is captured alongside the state list, so bars derived from
                    // this notification are dropped if a Reset follows.
                    resetVersion = _resetVersion;
                    states = _states.Values.Where(state =>
                        state.TimeFrame == notification.TimeFrame &&
                        state.Symbols.Contains(notification.Symbol)).ToArray();
                }

                foreach (var state in states)
                {
                    // Bars are built outside _sync, so the state is re-checked afterwards in case
                    // it was erased meanwhile.
                    var bars = GetInterestBars(state, out var barsVersion);
                    var historicalChange = false;
                    bool needsChartReset;
                    string[] listeners;
                    lock (_sync)
                    {
                        if (!_states.TryGetValue(state.Key, out var live) ||
                            !ReferenceEquals(live, state))
                        {
                            continue;
                        }

                        if (notification.IsHistory)
                        {
                            state.HistoryAnswers[notification.Symbol] =
                                state.HistoryAnswers.GetValueOrDefault(notification.Symbol) + 1;
                        }

                        // Swaps in a fresh completion source before completing the old one. Every
                        // waiting GetBarsAsync wakes once, and later waits block until the next
                        // notification.
                        var waiter = state.Ready;
                        state.Ready = new TaskCompletionSource<bool>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        waiter.TrySetResult(true);
                        listeners = state.Listeners.ToArray();

                        // Nothing is pushed until a GetBarsAsync has completed for this state and
                        // at least one listener exists.
                        if (!state.Subscribed || listeners.Length == 0)
                            continue;

                        // A gap means bars now exist between the lowest requested time and the
                        // earliest bar the chart was given.
                        var hasGap = HasBarsInRange(bars, state.RequestedLow, state.BarFrom);
                        // A reset is sent only when no GetBarsAsync is in progress. The chart then
                        // reloads, which is why BarTo is cleared and RequestedLow is moved up to
                        // BarFrom.
                        needsChartReset = state.RequestGroup == 0 &&
                                          (hasGap || barsVersion != state.PublishedVersion);
                        state.PublishedVersion = barsVersion;
                        if (needsChartReset)
                        {
                            if (bars.Length != 0)
                                state.BarFrom = Math.Min(state.BarFrom, bars[0].time);
                            state.RequestedLow = state.BarFrom;
                            state.BarTo = long.MinValue;
                        }
                        else if (bars.Length != 0)
                        {
                            // If the previous newest bar is now second to last, a new bar has
                            // started. The finished bar is re-sent before the new one.
                            historicalChange = bars.Length > 1 &&
                                               bars[^2].time == state.BarTo;
                            state.BarTo = bars[^1].time;
                        }
                    }

                    if (needsChartReset)
                        HandleChartOiReset(listeners, resetVersion);
                    else if (bars.Length != 0)
                    {
                        if (historicalChange)
                            HandleChartOiBar(listeners, bars[^2], resetVersion);
                        HandleChartOiBar(listeners, bars[^1], resetVersion);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Any other failure ends the loop after logging, and no further notifications are
            // processed.
            ProgramCore.LogManager.Logging(AppNotification.ChartBrowserBusError, e);
        }
    }

    /// <summary>
    /// Requests history only for sources whose snapshot does not already reach back to from, whose
    /// range the manager has not already answered, and for which this state has not already asked
    /// at or before from. Returns the sources actually requested.
    /// </summary>
    private HashSet<Symbol> RequestMissingHistory(ChartOiState state, long from, long to)
    {
        var pending = new HashSet<Symbol>();
        if (!ProgramCore.OpenInterestManager.CanLoadHistory)
            return pending;

        foreach (var symbol in state.Symbols)
        {
            var snapshot = ProgramCore.OpenInterestManager.GetSnapshot(symbol, state.TimeFrame);
            if (snapshot.Length > 0 && snapshot[0].StartTime <= from)
                continue;
            if (ProgramCore.OpenInterestManager.IsHistoryAnswered(symbol, state.TimeFrame, from))
                continue;

            lock (_sync)
            {
                if (state.RequestedFrom.TryGetValue(symbol, out var requested) && requested <= from)
                    continue;
                // The requested start is recorded even if the range check below then skips the
                // request.
                state.RequestedFrom[symbol] = from;
            }

            // Asks only for the span before the oldest candle already held, capped at to.
            var olderThan = snapshot.Length != 0 ? Math.Min(to, snapshot[0].StartTime) : to;
            if (from >= olderThan)
                continue;

            ProgramCore.OpenInterestManager.RequestAdditionalHistory(symbol, state.TimeFrame, from, olderThan);
            pending.Add(symbol);
        }

        return pending;
    }

    private async Task EraseAsync(ChartOiState state, int releaseVersion)
    {
        try
        {
            // A 10-second grace period lets a quick re-subscribe, for example after a chart
            // reload, keep the state and its manager subscriptions.
            await Task.Delay(TimeSpan.FromSeconds(10), _cancellation.Token).ConfigureAwait(false);
            lock (_sync)
            {
                // The erase happens only if nothing reused the state since the release, it still
                // has no listeners, and it is still the live entry for its key.
                if (state.ReleaseVersion == releaseVersion &&
                    state.Listeners.Count == 0 && _states.TryGetValue(state.Key, out var live) &&
                    ReferenceEquals(live, state))
                {
                    EraseLocked(state);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Must be called with _sync held. Cancelling Ready ends pending GetBarsAsync calls for this
    /// state with empty results.
    /// </summary>
    private void EraseLocked(ChartOiState state)
    {
        state.Ready.TrySetCanceled();
        _states.Remove(state.Key);
        state.Listeners.Clear();
        foreach (var symbol in state.Symbols)
        {
            var subscription = (symbol, state.TimeFrame);
            // A missing count is skipped rather than allowed to go negative.
            if (!_subscriptions.TryGetValue(subscription, out var subscribers))
                continue;
            if (subscribers > 1)
                _subscriptions[subscription] = subscribers - 1;
            else
            {
                _subscriptions.Remove(subscription);
                ProgramCore.OpenInterestManager.UnsubscribeAsync(this, symbol, state.TimeFrame);
            }
        }
    }

    /// <summary>
    /// Holds per ticker and resolution data. Times are in milliseconds.
    /// </summary>
    private sealed class ChartOiState(
        string key,
        Symbol[] symbols,
        KlineIntervalType timeFrame,
        bool usdtInterest)
    {
        internal string Key { get; } = key;
        internal Symbol[] Symbols { get; } = symbols;
        internal KlineIntervalType TimeFrame { get; } = timeFrame;
        internal bool UsdtInterest { get; } = usdtInterest;
        internal HashSet<string> Listeners { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Replaced on every matching notification, so it serves as a one-shot signal per
        /// notification.
        /// </summary>
        internal TaskCompletionSource<bool> Ready { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Number of history notifications seen per source symbol, compared by GetBarsAsync against
        /// its starting snapshot.
        /// </summary>
        internal Dictionary<Symbol, int> HistoryAnswers { get; } = [];
        internal int ReleaseVersion { get; set; }
        /// <summary>
        /// Number of GetBarsAsync calls in progress. Chart resets are held back while it is above
        /// zero.
        /// </summary>
        internal int RequestGroup { get; set; }
        /// <summary>
        /// Set once a GetBarsAsync completes. Until then the notification loop pushes nothing.
        /// </summary>
        internal bool Subscribed { get; set; }
        /// <summary>
        /// Earliest history start already requested per source, used to avoid repeat requests.
        /// </summary>
        internal Dictionary<Symbol, long> RequestedFrom { get; } = [];
        /// <summary>
        /// Snapshot arrays the cached Bars were built from, compared by reference to detect new
        /// data.
        /// </summary>
        internal OiCandle[][] UsedCandles { get; set; } = [];
        internal BarItem[] Bars { get; set; } = [];
        /// <summary>
        /// Earliest bar time given to the chart. long.MaxValue means none yet.
        /// </summary>
        internal long BarFrom { get; set; } = long.MaxValue;
        /// <summary>
        /// Lowest time the chart has asked for. It bounds the gap check together with BarFrom.
        /// </summary>
        internal long RequestedLow { get; set; } = long.MaxValue;
        /// <summary>
        /// BarsVersion counts history changes in the built bars. PublishedVersion is the version
        /// last sent to the chart, and a mismatch triggers a reset.
        /// </summary>
        internal int BarsVersion { get; set; }
        internal int PublishedVersion { get; set; }
        /// <summary>
        /// Newest bar time sent. long.MinValue after a reset means nothing has been sent since.
        /// </summary>
        internal long BarTo { get; set; } = long.MinValue;
    }

    private void HandleChartOiBar(IReadOnlyCollection<string> listeners, BarItem bar, int resetVersion)
    {
        // Runs on the UI thread. Values use invariant culture so decimals always print with a dot
        // in the script.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed || resetVersion != Volatile.Read(ref _resetVersion))
                return;
            // The optional call does nothing if the page has not defined the handler.
            _model.ChartBrowser?.ExecuteJavaScript(
                $"window.oiBar?.({JsonSerializer.Serialize(listeners.ToArray())}, {bar.time}, {bar.open.ToString(CultureInfo.InvariantCulture)}, {bar.high.ToString(CultureInfo.InvariantCulture)}, {bar.low.ToString(CultureInfo.InvariantCulture)}, {bar.close.ToString(CultureInfo.InvariantCulture)})");
        });
    }

    private void HandleChartOiReset(IReadOnlyCollection<string> listeners, int resetVersion)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed || resetVersion != Volatile.Read(ref _resetVersion))
                return;
            // Tells the listed chart subscribers to discard their bars and request them again.
            _model.ChartBrowser?.ExecuteJavaScript(
                $"window.oiReset?.({JsonSerializer.Serialize(listeners.ToArray())})");
        });
    }
}

/*
 * Streams live market data and serves history for one exchange symbol type over two TCP channels,
 * one for market data and one for history, both opened with the token from
 * PropExchange.LoginResponse. Subscriptions are kept per instrument in _symbolStates as bit masks.
 * Incoming market frames are routed by mask to per-symbol decoders and surface as ticker,
 * order-book and trade updates on the symbol. History calls send a request with a fresh id, park a
 * PendingGetDataRequest in _pendingRequests, and the history frame handler completes it once all
 * parts arrive. Two reconnect schedulers reopen a channel after it drops, and the two channel
 * statuses are folded into one Status that drives the OnConnect and OnStatusChanged events.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.WebSockets;
using EnumsNET;
using global::Braroro.Enums;
using global::Braroro.Utils;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Clients;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData.History;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using PropBraroroInstrument = TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments.PropBraroroSymbol;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

internal sealed class PropBraroroMarketDataByTypeProvider : IMarketDataProvider, IAsyncDisposable, TradeApp.Core.Interfaces.IBusSender
{
    /// <summary>
    /// One permit only, so each read-modify-send of a symbol's subscription mask in
    /// UpdateSymbolsSubscriptionAsync finishes before the next one starts, even across awaits.
    /// </summary>
    private readonly SemaphoreSlim _subscriptionLock = new(1, 1);
    /// <summary>
    /// Taken where _symbolStates is snapshotted or cleared as a whole (UnsubscribeAllAsync,
    /// ResubscribeAllAsync, DisconnectAsync). Single-entry reads and writes go straight through the
    /// concurrent dictionary.
    /// </summary>
    private readonly Lock _symbolSyncRoot = new();
    /// <summary>
    /// Keyed by instrument Id, which is also the symbol id carried in market frames. A frame whose
    /// id has no entry here is dropped. An entry is removed once its subscription mask falls to
    /// zero.
    /// </summary>
    private readonly ConcurrentDictionary<long, MarketDataState> _symbolStates = [];
    /// <summary>
    /// Keyed by "symbolId|cycleBase|cycleRepeat". Each key holds the bars of one archive date only,
    /// and a later write for the same key replaces the earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Date, List<PropBraroroHistoryBar> Bars)> _historyBarsCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the 32-character hex request id from NewRequestId. An entry lives only for the time
    /// RequestHistoryAsync is waiting on it.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingGetDataRequest> _pendingRequests = new(StringComparer.Ordinal);
    private readonly PropBraroroReconnectScheduler _marketReconnectScheduler;
    private readonly PropBraroroReconnectScheduler _historyReconnectScheduler;
    private PropBraroroTcpChannel? _marketSocket;
    private PropBraroroTcpChannel? _historySocket;
    private bool _disposed;
    /// <summary>
    /// Set once the aggregate status first reaches Connected. Nothing here resets it, so OnConnect
    /// fires at most once per provider instance.
    /// </summary>
    private bool _onConnectInvoked;
    /// <summary>
    /// Last market-channel status seen by UpdateStatus. It is used only to detect changes worth
    /// reporting through OnSocketStatusChanged.
    /// </summary>
    private ConnectionStatus _lastStatus = ConnectionStatus.Disconnected;
    private EventHandler? _onConnect;
    private EventHandler? _onDisconnect;
    private EventHandler<ConnectionStatus>? _onStatusChanged;
    private EventHandler<ConnectionStatus>? _onSocketStatusChanged;
    private readonly ServerTimeSyncer _timeSyncer;
    private bool _isBanned = false;
    private readonly IExchange _exchange;
    private ExchangeCredential? _exchangeCredential;
    private ConnectionStatus _marketDataStatus = ConnectionStatus.Disconnected;
    private ConnectionStatus _historyStatus = ConnectionStatus.Disconnected;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private readonly MarketDataProviderType _type;
    private readonly SymbolType _symbolType;

    public PropBraroroMarketDataByTypeProvider(MarketDataProviderType type, SymbolType symbolType, IExchange exchange, HttpMessageHandler? handler = null)
    {
        _type = type;
        _exchange = exchange;
        _symbolType = symbolType;
        _marketReconnectScheduler = new(PropBraroroConsts.ReconnectDelay);
        _historyReconnectScheduler = new(PropBraroroConsts.ReconnectDelay);
        _exchangeCredential = null;
    }

    public event EventHandler OnConnect { add => _onConnect += value; remove => _onConnect -= value; }
    public event EventHandler OnDisconnect { add => _onDisconnect += value; remove => _onDisconnect -= value; }
    public event EventHandler<ConnectionStatus> OnStatusChanged { add => _onStatusChanged += value; remove => _onStatusChanged -= value; }
    public event EventHandler<ConnectionStatus> OnSocketStatusChanged { add => _onSocketStatusChanged += value; remove => _onSocketStatusChanged -= value; }

    public int MaxSymbolSubscribedCount => 512;
    public ServerTimeSyncer TimeSyncer => _timeSyncer;

    public bool IsBanned { get => _isBanned; set => _isBanned = value; }
    public IExchange Exchange => _exchange;
    public PropBraroroExchange PropExchange => (PropBraroroExchange)Exchange;
    /// <summary>
    /// A proxy is exposed only when the exchange routes all traffic through it. Any other ProxyType
    /// yields null.
    /// </summary>
    public ExchangeProxy? Proxy => (Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null);
    public ExchangeCredential? Credential { get => _exchangeCredential; set => _exchangeCredential = value; }
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;
    public ConnectionStatus MarketDataConnectionStatus
    {
        get => _marketDataStatus;
        // Every real change recomputes the aggregate through UpdateStatus and then raises
        // OnStatusChanged with it. If the aggregate also moved, the Status setter has already
        // raised the event, so listeners can get the same value twice.
        private set
        {
            if (_marketDataStatus == value)
                return;

            _marketDataStatus = value;

            UpdateStatus();
            _onStatusChanged?.Invoke(this, Status);
        }
    }
    public ExchangeStatus ShortMarketDataStatus => ToExchangeStatus(MarketDataConnectionStatus);
    public ConnectionStatus HistoryConnectionStatus
    {
        get => _historyStatus;
        private set
        {
            if (_historyStatus == value)
                return;

            _historyStatus = value;

            UpdateStatus();
            _onStatusChanged?.Invoke(this, Status);
        }
    }
    public ExchangeStatus ShortHistoryStatus => ToExchangeStatus(HistoryConnectionStatus);
    public ConnectionStatus Status
    {
        get => _status;
        // Raises OnStatusChanged only when the aggregate value actually changes. Setting the same
        // value again is ignored.
        private set
        {
            if (value == _status)
                return;

            _status = value;
            _onStatusChanged?.Invoke(this, _status);
        }
    }
    public ExchangeStatus ShortStatus => ToExchangeStatus(Status);
    public MarketDataProviderType Type => _type;
    public bool KlinesHasCloseState => true;
    public bool CacheSavingEnabled => true;
    public bool HasCombinedDepth => true;
    public string DefaultAsset => "USDT";
    public string BaseURL => string.Empty;
    /// <summary>
    /// Host and port come from the first endpoint PropBraroroServerEndpointSelector picks out of
    /// the login response. These getters need PropExchange.LoginResponse to be set before a channel
    /// is created.
    /// </summary>
    public string MarketHost => PropBraroroServerEndpointSelector.SelectFirst(PropExchange.LoginResponse.MdServers)?.Host ?? string.Empty;
    public int MarketPort => PropBraroroServerEndpointSelector.SelectFirst(PropExchange.LoginResponse.MdServers)?.Port ?? 9;
    public string HistoryHost => PropBraroroServerEndpointSelector.SelectFirst(PropExchange.LoginResponse.HistServers)?.Host ?? string.Empty;
    public int HistoryPort => PropBraroroServerEndpointSelector.SelectFirst(PropExchange.LoginResponse.HistServers)?.Port ?? 0;
    private SymbolType SymbolType => _symbolType;

    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    public int KlinesCountLimit(KlineIntervalType interval) => 500;
    public int StartDayTimeframe(Symbol symbol) => 0;
    public long StartWeekTimeframe(Symbol symbol) => 345600L;

    /// <summary>
    /// Returns true at once when both channels are already up. Otherwise the result reflects only
    /// the market channel.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_disposed)
            return false;

        if (MarketDataConnectionStatus == ConnectionStatus.Connected &&
            HistoryConnectionStatus == ConnectionStatus.Connected)
        {
            return true;
        }

        // The history connect is not awaited. Its failure is not reported here:
        // ConnectHistoryAsync schedules its own retry.
        _ = ConnectHistoryAsync(cancellationTokenSource);
        return await ConnectMarketDataAsync(cancellationTokenSource).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when both channels are already Disconnected, or when any step below throws. In
    /// the throwing case both statuses stay Disconnecting and OnDisconnect is not raised.
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        if (MarketDataConnectionStatus == ConnectionStatus.Disconnected && HistoryConnectionStatus == ConnectionStatus.Disconnected)
            return false;

        // The schedulers are cancelled first so a queued reconnect cannot reopen a channel while
        // it is being shut down.
        _marketReconnectScheduler.Cancel();
        _historyReconnectScheduler.Cancel();
        MarketDataConnectionStatus = ConnectionStatus.Disconnecting;
        HistoryConnectionStatus = ConnectionStatus.Disconnecting;

        try
        {
            // Unsubscribing must come before the market channel closes, because the zero masks are
            // sent over that channel.
            await UnsubscribeAllAsync().ConfigureAwait(false);
            await DisconnectMarketDataAsync().ConfigureAwait(false);
            await DisconnectHistoryAsync().ConfigureAwait(false);

            lock (_symbolSyncRoot)
                _symbolStates.Clear();

            // Waiters in RequestHistoryAsync receive a null result, so pending history calls end
            // now instead of running to their timeout.
            foreach (KeyValuePair<string, PendingGetDataRequest> pair in _pendingRequests)
                pair.Value.CompletionSource.TrySetResult(null);

            _pendingRequests.Clear();
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, new object[] { SymbolType, Type }, ex);
            return false;
        }

        MarketDataConnectionStatus = ConnectionStatus.Disconnected;
        HistoryConnectionStatus = ConnectionStatus.Disconnected;
        _onDisconnect?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null) =>
        Task.FromResult(new List<Symbol>());

    public void SaveToDB(ExchangeDBContext context)
    {
    }

    public void LoadFromDB(ExchangeDBContext context)
    {
    }

    /// <summary>
    /// Matching is by ServerHashCode, checking every stored symbol against the whole remove list.
    /// Stored symbols with no match are left untouched.
    /// </summary>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        Symbol[] symbols = Storage.GetSymbols(false);
        for (int i = 0; i < symbols.Length; i++)
        {
            Symbol ss = symbols[i];
            if (removeList.Exists(x => x.ServerHashCode.Equals(ss.ServerHashCode)))
                Storage.Remove(ss);
        }
    }

    /// <summary>
    /// Each symbol is bound to this provider through Initialize before the whole batch is handed to
    /// Storage in one AddRange call. An empty list returns before Storage is touched.
    /// </summary>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        if (addList.Count == 0)
            return;

        Symbol[] symbols = new Symbol[addList.Count];
        int i = 0;
        for (int j = 0; j < addList.Count; j++)
        {
            Symbol s = addList[j];
            s.Initialize(this);
            symbols[i++] = s;
        }

        Storage.AddRange(symbols, SymbolType, insertMode);
    }

    /// <summary>
    /// Logs and does nothing unless the market channel is Connected. The subscription runs without
    /// being awaited, so its failures reach only the log.
    /// </summary>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        if (MarketDataConnectionStatus != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, new object[] { SubscriptionType.Tickers, Type, SymbolType }, null);
            return;
        }

        _ = UpdateSymbolsSubscriptionAsync(symbols, SubscriptionType.Tickers, true);
    }

    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // Has no connection check, so the per-symbol counts are still lowered while the provider
        // is disconnected.
        _ = UpdateSymbolsSubscriptionAsync(symbols, SubscriptionType.Tickers, false);
    }

    /// <summary>
    /// Returns false without touching subscription state when the market channel is down. Otherwise
    /// the result is that of UpdateSymbolsSubscriptionAsync for this one symbol.
    /// </summary>
    public Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        if (MarketDataConnectionStatus != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, new object[] { subscriptionParams.Type, Type, SymbolType }, null);
            return Task.FromResult(false);
        }

        return UpdateSymbolsSubscriptionAsync(new[] { symbol }, subscriptionParams.Type, true);
    }

    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams) =>
        UpdateSymbolsSubscriptionAsync(new[] { symbol }, subscriptionParams.Type, false);

    public void SubscribeListing(List<Symbol> symbols) { }

    public void UnsubscribeListing(Symbol symbol) { }

    /// <summary>
    /// Sends a zero mask for every known symbol id, but only when the market channel is up. If a
    /// send throws, the method returns false and the states are kept.
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        List<long> ids;
        lock (_symbolSyncRoot)
            ids = _symbolStates.Keys.ToList();

        if (ids.Count > 0 && MarketDataConnectionStatus == ConnectionStatus.Connected &&
            _marketSocket is { IsConnected: true })
        {
            try
            {
                foreach (long id in ids)
                    await SendSubscriptionMaskAsync(id, 0, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, new object[] { SymbolType, Type }, ex);
                return false;
            }
        }

        // The states are cleared even when nothing could be sent, so a later reconnect has nothing
        // to resubscribe.
        lock (_symbolSyncRoot)
            _symbolStates.Clear();

        return true;
    }

    /// <summary>
    /// Loads bars in three steps: the list of archive dates, the dates overlapping [start, end],
    /// then the bars of those dates. Bars are fetched in batches of up to eight dates, starting
    /// from the end of the date list. Each non-empty batch is passed to asyncUpdateKlines as it
    /// arrives, and all of them are joined in the returned KlineData. Cancellation and other
    /// failures return whatever was built so far, which may be an empty KlineData. A symbol that is
    /// not a PropBraroroInstrument returns an empty result at once.
    /// </summary>
    public async Task<KlineData?> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        KlineData klineData = new() { IntervalType = intervalType };
        if (symbol is not PropBraroroInstrument instrument)
            return klineData;

        CancellationToken token = cancellationToken ?? CancellationToken.None;
        string symbolId = instrument.HistorySymbolId;
        // The interval's enum value is treated as seconds. A value of 300 gives cycle base 1 with
        // repeat 5, and 3600 gives base 2 with repeat 1.
        int cycleBase = IntervalToCycleBase(intervalType);
        int cycleRepeat = IntervalToCycleRepeat(intervalType);

        try
        {
            List<PropBraroroHistoryDate> allDates =
                await RequestBarDatesAsync(symbolId, cycleBase, cycleRepeat, token).ConfigureAwait(false);

            if (allDates.Count == 0)
                return klineData;

            List<PropBraroroHistoryDate> relevant = FilterRelevantDates(allDates, start, end);
            if (relevant.Count == 0)
            {
                // When the archive exists but every parsed date starts after end, the caller gets
                // an empty page flagged true. A window that falls between archive days gets no
                // callback.
                if (IsBeforeArchive(allDates, end))
                    asyncUpdateKlines?.Invoke([], true);

                return klineData;
            }

            // Example with 20 relevant dates: the batches cover indexes 12–19, then 4–11, then
            // 0–3, and the loop stops when endIndex reaches 0.
            const int parallelism = 8;
            List<Kline[]> pages = [];

            int endIndex = relevant.Count;
            int collected = 0;
            while (endIndex > 0)
            {
                int startIndex = Math.Max(0, endIndex - parallelism);
                List<PropBraroroHistoryDate> batch = relevant.GetRange(startIndex, endIndex - startIndex);

                List<PropBraroroHistoryBar> batchBars =
                    await RequestBarsForDatesAsync(symbolId, cycleBase, cycleRepeat, batch, token).ConfigureAwait(false);

                // Bars stamped after end are dropped. An empty page is neither added nor reported,
                // so a batch with no usable bars leaves no trace.
                Kline[] page = ConvertBars(symbol, intervalType, batchBars, end);
                if (page.Length > 0)
                {
                    pages.Add(page);
                    collected += page.Length;
                    asyncUpdateKlines?.Invoke(page, false);
                }

                endIndex = startIndex;
            }

            if (collected == 0)
                return klineData;

            // Страницы копятся из самой свежей в самую старую — выдаём их развёрнутыми.
            List<Kline> klines = new(collected);
            for (int p = pages.Count - 1; p >= 0; p--)
                klines.AddRange(pages[p]);

            klineData.Klines = klines;
        }
        catch (OperationCanceledException)
        {
            // Отмена пользователем — не ошибка.
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, new object[] { intervalType, Type, SymbolType }, ex);
        }

        return klineData;
    }

    /// <summary>
    /// Оставляет архивные даты, чьи сутки пересекают окно [<paramref name="start"/>, <paramref name="end"/>].
    /// </summary>
    private static List<PropBraroroHistoryDate> FilterRelevantDates(List<PropBraroroHistoryDate> dates, long start, long end)
    {
        List<PropBraroroHistoryDate> result = new(dates.Count);
        foreach (PropBraroroHistoryDate date in dates)
        {
            if (!TryParseDate(date?.Date, out DateTime dayUtc))
                continue;

            // The archive day starts at midnight of its date, run through PropServerTimeConverter.
            // The date is kept when that day overlaps the window. Example: with the day starting
            // at S, the date is kept for start = S + 86,399,999 but not for start = S +
            // 86,400,000, because archiveEnd must be strictly greater than start.
            long archiveStart = new DateTimeOffset(PropServerTimeConverter.ToUtc(dayUtc)).ToUnixTimeMilliseconds();
            long archiveEnd = archiveStart + (long)TimeSpan.FromDays(1).TotalMilliseconds;
            if (archiveEnd > start && archiveStart <= end)
                result.Add(date);
        }

        return result;
    }

    /// <summary>
    /// Returns true only when at least one date parses and every parsed date starts after end.
    /// Unparseable dates are skipped. An empty or wholly unparseable list returns false.
    /// </summary>
    internal static bool IsBeforeArchive(List<PropBraroroHistoryDate> dates, long end)
    {
        bool found = false;
        foreach (PropBraroroHistoryDate date in dates)
        {
            if (!TryParseDate(date?.Date, out DateTime dayUtc))
                continue;

            long archiveStart = new DateTimeOffset(PropServerTimeConverter.ToUtc(dayUtc)).ToUnixTimeMilliseconds();
            if (archiveStart <= end)
                return false;

            found = true;
        }

        return found;
    }

    /// <summary>
    /// Bar times go through PropServerTimeConverter before being compared with end. Bars are kept
    /// in the order the reader produced them.
    /// </summary>
    private static Kline[] ConvertBars(Symbol symbol, KlineIntervalType intervalType, List<PropBraroroHistoryBar> bars, long end)
    {
        List<Kline> result = new(bars.Count);
        foreach (PropBraroroHistoryBar bar in bars)
        {
            if (new DateTimeOffset(PropServerTimeConverter.ToUtc(bar.Time)).ToUnixTimeMilliseconds() > end)
                continue;

            result.Add(ConvertBar(symbol, intervalType, bar));
        }

        return result.ToArray();
    }

    /// <summary>
    /// Цена = сырой PxInt × Step; объём = Bid + Ask.
    /// </summary>
    private static Kline ConvertBar(Symbol symbol, KlineIntervalType intervalType, PropBraroroHistoryBar bar)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The interval's enum value is taken as seconds, so 60 gives a 60,000 ms period. A bar is
        // closed once its start plus that period is at or before the current UTC time. With a
        // start of T and a period of 60,000 ms, the bar reads as open until T + 60,000.
        long periodMilliseconds = (int)intervalType * 1000L;
        long startLocal = new DateTimeOffset(PropServerTimeConverter.ToUtc(bar.Time)).ToUnixTimeMilliseconds();
        decimal priceStep = Convert.ToDecimal(bar.Step, CultureInfo.InvariantCulture);
        return new Kline
        {
            StartTime = startLocal,
            OpenPrice = bar.Open * priceStep,
            HighPrice = bar.High * priceStep,
            LowPrice = bar.Low * priceStep,
            ClosePrice = bar.Close * priceStep,
            Volume = bar.Bid + bar.Ask,
            IsClosed = (startLocal + periodMilliseconds) <= now,
            IntervalType = intervalType,
        };
    }

    public Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken) =>
        Task.FromResult(Array.Empty<Tick>());

    public Task<bool> RequestOrderBookSnapshot(Symbol symbol) => Task.FromResult(false);
    public Task<bool> ResubscribeOrderBookAsync(SymbolType type) => Task.FromResult(true);
    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol) => Task.FromResult(true);

    public List<DomDepthInfo> GetDomDepthInfos(SymbolType type) => [];

    public List<string> GetDomDepthDescriptions(SymbolType type) => [];

    public DomDepthInfo? GetDomDepthInfo(Symbol symbol) => null;

    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return KlineIntervalEquals(klineInterval, timeFrame);
    }

    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return klineInterval == timeFrame;
    }

    public Task<long?> GetServerTimeAsync() => Task.FromResult<long?>(null);

    public OrderBook CreateOrderBook(Symbol symbol) => new PropBraroroOrderBook(symbol);

    /// <summary>
    /// _disposed is set first so ConnectAsync and the socket-drop handlers refuse to act while the
    /// disconnect runs. The schedulers and the lock are disposed only after the channels are
    /// closed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        _disposed = true;
        await DisconnectAsync().ConfigureAwait(false);
        _marketReconnectScheduler.Dispose();
        _historyReconnectScheduler.Dispose();
        _subscriptionLock.Dispose();
    }

    /// <summary>
    /// Unlike RequestKlines, dates are fetched one at a time in list order and nothing is cached.
    /// Each day's clusters are filtered to [start, end], with both ends inclusive, and each
    /// non-empty day is reported through asyncUpdate before moving on. Cancellation or an error
    /// returns the clusters gathered so far.
    /// </summary>
    public async Task<List<PropBraroroHistoryCluster>> RequestClustersAsync(Symbol symbol, TimeFrame timeFrame, long start, long end, Action<IReadOnlyList<PropBraroroHistoryCluster>>? asyncUpdate, CancellationToken? cancellationToken)
    {
        List<PropBraroroHistoryCluster> clusters = [];
        if (symbol is not PropBraroroInstrument instrument)
            return clusters;

        CancellationToken token = cancellationToken ?? CancellationToken.None;
        string symbolId = instrument.HistorySymbolId;
        int cycleBase = TimeFrameToCycleBase(timeFrame);
        int cycleRepeat = TimeFrameToCycleRepeat(timeFrame);

        try
        {
            List<PropBraroroHistoryDate> allDates =
                await RequestClusterDatesAsync(symbolId, cycleBase, cycleRepeat, token).ConfigureAwait(false);

            if (allDates.Count == 0)
                return clusters;

            List<PropBraroroHistoryDate> relevant = FilterRelevantDates(allDates, start, end);
            if (relevant.Count == 0)
                return clusters;

            foreach (PropBraroroHistoryDate date in relevant)
            {
                if (string.IsNullOrEmpty(date?.Date))
                    continue;

                List<PropBraroroHistoryCluster> dayClusters =
                    await RequestClustersForDateAsync(symbolId, cycleBase, cycleRepeat, date.Date, token).ConfigureAwait(false);

                if (dayClusters.Count == 0)
                    continue;

                List<PropBraroroHistoryCluster> inRange = new(dayClusters.Count);
                foreach (PropBraroroHistoryCluster cluster in dayClusters)
                {
                    // Cluster times are converted directly with DateTimeOffset, without
                    // PropServerTimeConverter.
                    long time = new DateTimeOffset(cluster.Time).ToUnixTimeMilliseconds();
                    if (time >= start && time <= end)
                        inRange.Add(cluster);
                }

                if (inRange.Count == 0)
                    continue;

                clusters.AddRange(inRange);
                asyncUpdate?.Invoke(inRange);
            }
        }
        catch (OperationCanceledException)
        {
            // Отмена пользователем — не ошибка.
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, new object[] { timeFrame, Type, SymbolType }, ex);
        }

        return clusters;
    }

    /// <summary>
    /// Folds the detailed status into three buckets. Any value outside the listed ones, Disabled
    /// for example, throws.
    /// </summary>
    private static ExchangeStatus ToExchangeStatus(ConnectionStatus status)
    {
        return status switch
        {
            ConnectionStatus.None or ConnectionStatus.Disconnected or ConnectionStatus.Disposed => ExchangeStatus.Disconnected,
            ConnectionStatus.Connected => ExchangeStatus.Connected,
            ConnectionStatus.Connecting or ConnectionStatus.Disconnecting or ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
            _ => throw new InvalidOperationException($"Unsupported connection status: {status}")
        };
    }

    /// <summary>
    /// A failed attempt here sets Disconnected and returns false. No reconnect is scheduled; only a
    /// socket drop after a connection triggers one.
    /// </summary>
    private async Task<bool> ConnectMarketDataAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_disposed)
            return false;

        if (MarketDataConnectionStatus == ConnectionStatus.Connected &&
            _marketSocket is { IsConnected: true })
        {
            return true;
        }

        // While the reconnect scheduler owns the channel, a manual connect backs off so that two
        // connection attempts do not race.
        if (MarketDataConnectionStatus == ConnectionStatus.Reconnecting)
            return false;

        // Any stale socket is torn down first so that its Disconnected handler cannot fire into
        // the new connection.
        await DisconnectMarketDataAsync().ConfigureAwait(false);
        MarketDataConnectionStatus = ConnectionStatus.Connecting;

        bool connected = await InitializeMarketConnectionAsync(cancellationTokenSource)
            .ConfigureAwait(false);

        if (!connected)
        {
            MarketDataConnectionStatus = ConnectionStatus.Disconnected;
            return false;
        }

        MarketDataConnectionStatus = ConnectionStatus.Connected;
        return true;
    }

    /// <summary>
    /// Mirrors ConnectMarketDataAsync, except that a failed attempt also queues a delayed retry
    /// through the history scheduler.
    /// </summary>
    private async Task<bool> ConnectHistoryAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_disposed)
            return false;

        if (HistoryConnectionStatus == ConnectionStatus.Connected &&
            _historySocket is { IsConnected: true })
        {
            return true;
        }

        if (HistoryConnectionStatus == ConnectionStatus.Reconnecting)
            return false;

        await DisconnectHistoryAsync().ConfigureAwait(false);
        HistoryConnectionStatus = ConnectionStatus.Connecting;

        bool connected = await InitializeHistoryConnectionAsync(cancellationTokenSource).ConfigureAwait(false);

        if (!connected)
        {
            HistoryConnectionStatus = ConnectionStatus.Disconnected;
            _historyReconnectScheduler.Schedule(ReconnectHistoryAfterDelayAsync);
            return false;
        }

        HistoryConnectionStatus = ConnectionStatus.Connected;
        return true;
    }

    /// <summary>
    /// The channel gets the login-payload factory and the frame handler as callbacks. Disconnected
    /// is hooked before ConnectAsync so that a drop during connection is seen. On any exception the
    /// half-built socket is unhooked, disposed and cleared, and the method returns false.
    /// </summary>
    private async Task<bool> InitializeMarketConnectionAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            CancellationToken token = cancellationTokenSource?.Token ?? CancellationToken.None;
            _marketSocket = new PropBraroroTcpChannel(
                MarketHost,
                MarketPort,
                16777216,
                100,
                CreateMarketLoginPayloadAsync,
                HandleMarketFrameAsync);
            _marketSocket.Disconnected += OnMarketSocketDisconnected;
            return await _marketSocket.ConnectAsync(token).ConfigureAwait(false);
        }
        catch (SocketException socketException)
        {
            LogManager.Logging(
                AppNotification.MarketDataProviderConnectionError,
                new object[]
                {
                    Type,
                    SymbolType,
                    $"Socket error {socketException.SocketErrorCode} on {MarketHost}:{MarketPort}: {socketException.Message}"
                },
                socketException);

            // The handler is detached before disposal so that disposing cannot raise a reconnect
            // for a socket that never came up.
            if (_marketSocket is not null)
            {
                _marketSocket.Disconnected -= OnMarketSocketDisconnected;
                await _marketSocket.DisposeAsync().ConfigureAwait(false);
                _marketSocket = null;
            }

            return false;
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.MarketDataProviderConnectionError, new object[] { Type, SymbolType }, ex);
            if (_marketSocket is not null)
            {
                _marketSocket.Disconnected -= OnMarketSocketDisconnected;
                await _marketSocket.DisposeAsync().ConfigureAwait(false);
                _marketSocket = null;
            }

            return false;
        }
    }

    /// <summary>
    /// Same steps as the market version, but on the history endpoint with the history login and
    /// frame handler.
    /// </summary>
    private async Task<bool> InitializeHistoryConnectionAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            CancellationToken token = cancellationTokenSource?.Token ?? CancellationToken.None;
            _historySocket = new PropBraroroTcpChannel(
                HistoryHost,
                HistoryPort,
                33554432,
                100,
                CreateHistoryLoginPayloadAsync,
                HandleHistoryFrameAsync);
            _historySocket.Disconnected += OnHistorySocketDisconnected;
            return await _historySocket.ConnectAsync(token).ConfigureAwait(false);
        }
        catch (SocketException socketException)
        {
            LogManager.Logging(
                AppNotification.MarketDataProviderConnectionError,
                new object[]
                {
                    Type,
                    SymbolType,
                    $"History socket error {socketException.SocketErrorCode} on {HistoryHost}:{HistoryPort}: {socketException.Message}"
                },
                socketException);

            if (_historySocket is not null)
            {
                _historySocket.Disconnected -= OnHistorySocketDisconnected;
                await _historySocket.DisposeAsync().ConfigureAwait(false);
                _historySocket = null;
            }

            return false;
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.MarketDataProviderConnectionError, new object[] { Type, SymbolType }, ex);
            if (_historySocket is not null)
            {
                _historySocket.Disconnected -= OnHistorySocketDisconnected;
                await _historySocket.DisposeAsync().ConfigureAwait(false);
                _historySocket = null;
            }

            return false;
        }
    }

    /// <summary>
    /// _disposed is checked first so that teardown does not start a new connection. Otherwise the
    /// status goes to Reconnecting and the retry is queued.
    /// </summary>
    private void OnMarketSocketDisconnected(object? sender, EventArgs e)
    {
        if (_disposed)
            return;

        MarketDataConnectionStatus = ConnectionStatus.Reconnecting;
        _marketReconnectScheduler.Schedule(ReconnectMarketAfterDelayAsync);
    }

    private void OnHistorySocketDisconnected(object? sender, EventArgs e)
    {
        if (_disposed)
            return;

        HistoryConnectionStatus = ConnectionStatus.Reconnecting;
        _historyReconnectScheduler.Schedule(ReconnectHistoryAfterDelayAsync);
    }

    /// <summary>
    /// The login frame is the byte 100 followed by the token. BinaryWriter writes the string with a
    /// 7-bit-encoded length prefix before its UTF-8 bytes. The stream is read out before the using
    /// blocks dispose it.
    /// </summary>
    private Task<byte[]> CreateMarketLoginPayloadAsync(CancellationToken token)
    {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write((byte)100);
            writer.Write(PropExchange.LoginResponse.Token);
            writer.Flush();
            return Task.FromResult(stream.ToArray());
        }
    }

    /// <summary>
    /// The history login uses the history message writer rather than a hand-built frame, and
    /// carries the same token as the market login.
    /// </summary>
    private Task<byte[]> CreateHistoryLoginPayloadAsync(CancellationToken token)
    {
        PropBraroroHistoryClientMsgLogin message = new()
        {
            Token = PropExchange.LoginResponse.Token
        };

        return Task.FromResult(PropBraroroHistoryMsgWriter.Write(message));
    }

    /// <summary>
    /// Only frames that start with 101 are decoded. Any other frame is logged as UTF-8 text, and an
    /// empty frame is ignored.
    /// </summary>
    private Task HandleMarketFrameAsync(byte[] payload, CancellationToken token)
    {
        if (payload.Length == 0)
            return Task.CompletedTask;

        switch (payload[0])
        {
            case 101:
                HandleMarketDataEvent(payload);
                break;

            default:
                LogManager.Logging(
                    AppNotification.BadSocketMessage,
                    System.Text.Encoding.UTF8.GetString(payload),
                    null);
                break;
        }

        return Task.CompletedTask;
    }

    private Task HandleHistoryFrameAsync(byte[] payload, CancellationToken token)
    {
        HandleHistoryResponse(payload);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Payloads that fail to parse are logged and dropped. Only get-data results are routed on; any
    /// other message type is logged with its first byte.
    /// </summary>
    private void HandleHistoryResponse(byte[] payload)
    {
        if (payload.Length == 0)
            return;

        PropBraroroHistoryMessage message;
        try
        {
            message = PropBraroroHistoryMsgReader.Read(payload);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.BadSocketMessage,
                $"History: failed to parse message", ex);
            return;
        }

        switch (message)
        {
            case PropBraroroHistoryServerMsgGetDataResult getDataResult:
                {
                    FulfillHistoryRequest(getDataResult);
                    return;
                }

            default:
                LogManager.Logging(AppNotification.BadSocketMessage,
                    $"History: unknown MsgType {payload[0]}", null);
                return;
        }
    }

    /// <summary>
    /// Results for ids no longer pending, such as after a timeout or a disconnect, are silently
    /// dropped. The waiter is completed only when the last expected part has arrived.
    /// </summary>
    private void FulfillHistoryRequest(PropBraroroHistoryServerMsgGetDataResult result)
    {
        if (!_pendingRequests.TryGetValue(result.RequestID, out PendingGetDataRequest? pendingRequest))
            return;

        pendingRequest.AddPart(result);
        if (!pendingRequest.IsReady)
            return;

        pendingRequest.CompletionSource.TrySetResult(pendingRequest.CreateResult());
    }

    /// <summary>
    /// Frame layout: byte 0 is the type, byte 1 the mask, then a PropSignedLeb128 symbol id and a
    /// second PropSignedLeb128 value. Frames shorter than three bytes, or for symbols with no
    /// state, are dropped. The decoders are handed the whole frame, not just the remainder.
    /// </summary>
    private void HandleMarketDataEvent(byte[] frame)
    {
        if (frame.Length < 3)
            return;

        byte mask = frame[1];
        int offset = 2;
        long symbolId = PropSignedLeb128.Read(frame.AsSpan(), ref offset);

        if (!_symbolStates.TryGetValue(symbolId, out MarketDataState? state))
            return;

        // The second value is read only to move the offset past it; it is not used.
        PropSignedLeb128.Read(frame.AsSpan(), ref offset);

        // Mask values are routed in pairs: 1 and 4 to the ticker decoder, 2 and 5 to the order
        // book, 3 and 6 to trades. Other values are ignored.
        switch (mask)
        {
            case 1:
            case 4:
                HandleWatchlist(state, frame);
                break;

            case 2:
            case 5:
                HandleOrderBook(state, frame);
                break;

            case 3:
            case 6:
                HandleTrades(state, frame);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Decoding happens under the symbol's own lock, so decoder state is never advanced by two
    /// frames at once. Results that are not applied or need resynchronization produce no update.
    /// </summary>
    private void HandleWatchlist(MarketDataState state, byte[] frame)
    {
        PropSecurityDecodeResult result;
        lock (state.Sync)
        {
            result = state.TickersDecoder.Decode(frame);
        }

        if (result.RequiresResynchronization || !result.IsApplied)
            return;

        PropBraroroInstrument symbol = state.Symbol;
        // Throws out of the frame handler when the symbol has no positive tick size. Every price
        // here is a raw integer multiplied by that step.
        if (symbol.TickSize <= 0m)
            throw new InvalidOperationException("A Prop symbol must have a positive price step.");

        // A raw zero means no value, so last, turnover, bid and ask become null instead of a zero
        // price.
        long? lastPrice = result.LastPrice != 0 ? (long?)symbol.GetLongPrice(result.LastPrice * symbol.TickSize) : null;
        decimal? turnover = result.Value != 0 ? result.Value : null;
        decimal? bid = result.BidPrice != 0 ? result.BidPrice * symbol.TickSize : null;
        decimal? ask = result.AskPrice != 0 ? result.AskPrice * symbol.TickSize : null;
        // Change is divided by 100 and PriceStepValue by 10,000. A raw Change of 250 becomes 2.5,
        // and a raw PriceStepValue of 12,500 becomes 1.25.
        Ticker ticker = new(
            symbol,
            lastPrice,
            turnover,
            result.Trades,
            result.Change / 100m,
            bid,
            ask,
            UpdateType.Snapshot,
            PriceMin: symbol.GetLongPrice(result.PriceMin * symbol.TickSize),
            PriceMax: symbol.GetLongPrice(result.PriceMax * symbol.TickSize),
            PriceStepValue: result.PriceStepValue / 10000m);

        symbol.OnTickersUpdate(ticker);
        symbol.OnAuctionPriceUpdate(result.AuctionPrice != 0 ? (long?)symbol.GetLongPrice(result.AuctionPrice * symbol.TickSize) : null);
    }

    /// <summary>
    /// A snapshot result calls StartProcess on the order book before the update is applied.
    /// Incremental results go straight to OnOrderBookUpdate.
    /// </summary>
    private void HandleOrderBook(MarketDataState state, byte[] frame)
    {
        PropMarketDepthDecodeResult result;
        lock (state.Sync)
        {
            result = state.OrderBookDecoder.Decode(frame);
        }

        if (result.RequiresResynchronization || !result.IsApplied)
            return;

        if (result.IsSnapshot)
            state.Symbol.OrderBook.StartProcess();

        PropOrderBookUpdate update = PropOrderBookUpdate.FromDecodeResult(state.Symbol, result);

        state.Symbol.OnOrderBookUpdate(update);
    }

    /// <summary>
    /// The trade side comes from IsBuy and the time goes through PropServerTimeConverter.
    /// </summary>
    private void HandleTrades(MarketDataState state, byte[] frame)
    {
        PropTickDecodeResult result;
        lock (state.Sync)
        {
            result = state.TradeDecoder.Decode(frame);
        }

        if (result.RequiresResynchronization || !result.IsApplied)
            return;

        if (state.Symbol.TickSize <= 0m)
            throw new InvalidOperationException("A Prop symbol must have a positive price step.");

        OrderSide side = result.IsBuy ? OrderSide.Buy : OrderSide.Sell;
        // Example: a raw price of 12,345 with a tick size of 0.01 gives 123.45, which GetLongPrice
        // then turns into the symbol's long price form.
        decimal price = result.RawPrice * state.Symbol.TickSize;
        DateTime localTime = PropServerTimeConverter.ToUtc(result.Time);
        Tick tick = new(state.Symbol,
                        state.Symbol.GetLongPrice(price),
                        result.Size,
                        localTime,
                        side);

        state.Symbol.OnTickUpdate(tick);
    }

    /// <summary>
    /// For each instrument this adds or removes each flag in types through SubscriptionState.Apply
    /// with +1 or -1. It sends a new mask only when the resulting flags differ from the old ones.
    /// The first failure, including a non-Prop symbol, stops the batch: symbols already sent stay
    /// sent, and the result is false.
    /// </summary>
    private async Task<bool> UpdateSymbolsSubscriptionAsync(IEnumerable<Symbol> symbols, SubscriptionType types, bool subscribe)
    {
        await _subscriptionLock.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (Symbol item in symbols)
            {
                // This cast throws for any symbol that is not a PropBraroro instrument. The
                // exception is caught below and the whole batch is reported as failed.
                PropBraroroInstrument symbol = (PropBraroroInstrument)item;

                int id = symbol.Id;
                // Instruments with Id 0 are skipped without error.
                if (id == 0)
                    continue;

                if (!_symbolStates.TryGetValue(id, out MarketDataState? state))
                {
                    state = new MarketDataState(symbol);
                    _symbolStates[id] = state;
                }

                // The flags are taken before and after applying the change. Only a change in the
                // flag byte leads to a decoder reset and a send.
                SubscriptionState oldState = state.SubscriptionState;
                byte oldFlags = oldState.ToFlags();
                foreach (SubscriptionType type in types.GetFlags())
                    oldState.Apply(type, subscribe ? 1 : -1);

                byte newFlags = oldState.ToFlags();
                if (newFlags == oldFlags)
                    continue;

                // Decoders are reset for the bits set in the new mask, so each stream starts clean
                // after the subscription changes.
                ResetDecoders(state, newFlags);
                // The state is removed before the zero mask is sent, so frames still in flight for
                // this id are dropped.
                if (newFlags == 0)
                    _symbolStates.TryRemove(id, out _);

                await SendSubscriptionMaskAsync(id, newFlags, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, new object[] { types, Type, SymbolType }, ex);
            return false;
        }
        finally
        {
            _subscriptionLock.Release();
        }

        return true;
    }

    /// <summary>
    /// Bit 2 resets the ticker decoder, bit 4 the order-book decoder and bit 8 the trade decoder.
    /// Bits not set leave their decoder as it is.
    /// </summary>
    private static void ResetDecoders(MarketDataState state, byte mask)
    {
        if ((mask & 2) != 0)
            state.TickersDecoder.Reset();

        if ((mask & 4) != 0)
            state.OrderBookDecoder.Reset();

        if ((mask & 8) != 0)
            state.TradeDecoder.Reset();
    }

    /// <summary>
    /// Frame: the byte 101, the symbol id as PropSignedLeb128, then the one-byte mask. A mask of 0
    /// is what UnsubscribeAllAsync and the last unsubscribe send.
    /// </summary>
    private Task SendSubscriptionMaskAsync(long symbolId, byte mask, CancellationToken cancellationToken)
    {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write((byte)101);
            PropSignedLeb128.Write(writer, symbolId);
            writer.Write(mask);
            writer.Flush();
            return SendMarketFrameAsync(stream.ToArray(), cancellationToken);
        }
    }

    private Task SendMarketFrameAsync(byte[] payload, CancellationToken cancellationToken)
    {
        // With no market socket the send is a completed no-op, so callers see success even though
        // nothing was sent.
        return _marketSocket?.SendFrameAsync(payload, cancellationToken) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Returns an empty list on no connection, timeout, failure, an empty flag or missing data.
    /// Otherwise it reads dates in the order the server sent them.
    /// </summary>
    private async Task<List<PropBraroroHistoryDate>> RequestBarDatesAsync(string symbolId, int cycleBase, int cycleRepeat, CancellationToken token)
    {
        PropBraroroHistoryGetDataRequest request = PropBraroroHistoryGetDataRequest.GetBarDates(NewRequestId(), symbolId, cycleBase, cycleRepeat);
        PropBraroroHistoryServerMsgGetDataResult? result = await RequestHistoryAsync(request, token).ConfigureAwait(false);
        if (result?.Data is not { Length: > 0 } || result.IsFail || result.IsEmpty)
            return [];

        List<PropBraroroHistoryDate> dates = [];
        using PropBraroroHistoryDateReader reader = new(result.Data);
        while (reader.Read())
            dates.Add(reader.LastItem);

        return dates;
    }

    /// <summary>
    /// Same as RequestBarDatesAsync, but asks for the cluster archive dates.
    /// </summary>
    private async Task<List<PropBraroroHistoryDate>> RequestClusterDatesAsync(string symbolId, int cycleBase, int cycleRepeat, CancellationToken token)
    {
        PropBraroroHistoryGetDataRequest request = PropBraroroHistoryGetDataRequest.GetClusterDates(NewRequestId(), symbolId, cycleBase, cycleRepeat);
        PropBraroroHistoryServerMsgGetDataResult? result = await RequestHistoryAsync(request, token).ConfigureAwait(false);
        if (result?.Data is not { Length: > 0 } || result.IsFail || result.IsEmpty)
            return [];

        List<PropBraroroHistoryDate> dates = [];
        using PropBraroroHistoryDateReader reader = new(result.Data);
        while (reader.Read())
            dates.Add(reader.LastItem);

        return dates;
    }

    /// <summary>
    /// Fetches each date's bars on the thread pool, with at most eight history requests in flight.
    /// Results are stored by index, so the output keeps the order of dates no matter which request
    /// finishes first. Dates with an empty value are skipped. A date matching the one cached for
    /// this key reuses the cached bars without a request.
    /// </summary>
    private async Task<List<PropBraroroHistoryBar>> RequestBarsForDatesAsync(string symbolId, int cycleBase, int cycleRepeat, List<PropBraroroHistoryDate> dates, CancellationToken token)
    {
        if (dates == null || dates.Count == 0)
            return [];

        using SemaphoreSlim limiter = new(8, 8);

        List<PropBraroroHistoryBar>?[] perDate = new List<PropBraroroHistoryBar>?[dates.Count];
        Task[] tasks = new Task[dates.Count];

        string key = string.Create(CultureInfo.InvariantCulture, $"{symbolId}|{cycleBase}|{cycleRepeat}");
        // The cache is read once before the loop. Only a date equal to the single cached one is
        // served from it.
        _historyBarsCache.TryGetValue(key, out var cache);

        for (int i = 0; i < dates.Count; i++)
        {
            int index = i;
            PropBraroroHistoryDate currentDate = dates[index];

            if (string.IsNullOrEmpty(currentDate?.Date))
                continue;

            if (cache.Bars is not null && string.Equals(cache.Date, currentDate.Date, StringComparison.Ordinal))
            {
                perDate[index] = cache.Bars;
                continue;
            }

            // Tasks for skipped or cached dates stay null in the array and are filtered out before
            // waiting. Cancellation surfaces as OperationCanceledException from WhenAll, which
            // RequestKlines catches.
            tasks[index] = Task.Run(async () =>
            {
                await limiter.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    PropBraroroHistoryGetDataRequest request = PropBraroroHistoryGetDataRequest.GetBarData(
                        NewRequestId(), symbolId, cycleBase, cycleRepeat, currentDate.Date);
                    PropBraroroHistoryServerMsgGetDataResult? result = await RequestHistoryAsync(request, token).ConfigureAwait(false);
                    // A failed or empty answer leaves that date's slot null, and the date then
                    // adds no bars.
                    if (result?.Data is not { Length: > 0 } || result.IsFail || result.IsEmpty)
                        return;

                    List<PropBraroroHistoryBar> bars = [];
                    using PropBraroroHistoryBarReader reader = new(result.Data);
                    while (reader.Read())
                        bars.Add(reader.LastItem);

                    perDate[index] = bars;
                }
                finally
                {
                    limiter.Release();
                }
            }, token);
        }

        await Task.WhenAll(tasks.Where(taskItem => taskItem is not null)).ConfigureAwait(false);

        // Кэшируем первую дату, только если её биржевые сутки уже закончились.
        List<PropBraroroHistoryBar>? firstDate = perDate[0];
        if (firstDate is not null && firstDate.Count > 0)
        {
            string? firstDateValue = dates[0]?.Date;
            // Example: a first date whose day starts at T is cached only when T plus one day is at
            // or before the current UTC time. A date for the current day is therefore fetched
            // again on every call.
            if (firstDateValue is not null &&
                TryParseDate(firstDateValue, out DateTime firstDay) &&
                PropServerTimeConverter.ToUtc(firstDay).AddDays(1) <= DateTime.UtcNow)
            {
                _historyBarsCache[key] = (firstDateValue, firstDate);
            }
        }

        // Lists are joined in date order, and null or empty slots are skipped.
        List<PropBraroroHistoryBar> all = new();
        foreach (List<PropBraroroHistoryBar>? list in perDate)
            if (list is not null && list.Count > 0)
                all.AddRange(list);

        return all;
    }

    /// <summary>
    /// Returns an empty list on any failed, empty or missing answer. Otherwise it returns clusters
    /// in reader order.
    /// </summary>
    private async Task<List<PropBraroroHistoryCluster>> RequestClustersForDateAsync(string symbolId, int cycleBase, int cycleRepeat, string date, CancellationToken token)
    {
        List<PropBraroroHistoryCluster> found = [];
        PropBraroroHistoryGetDataRequest request = PropBraroroHistoryGetDataRequest.GetClusterData(NewRequestId(), symbolId, cycleBase, cycleRepeat, date);
        PropBraroroHistoryServerMsgGetDataResult? result = await RequestHistoryAsync(request, token).ConfigureAwait(false);
        if (result?.Data is not { Length: > 0 } || result.IsFail || result.IsEmpty)
            return found;

        using PropBraroroHistoryClusterReader reader = new(result.Data);
        while (reader.Read())
            found.Add(reader.LastItem);

        return found;
    }

    /// <summary>
    /// A GUID in "N" format: 32 hex digits without hyphens, unique per request.
    /// </summary>
    private string NewRequestId() => Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sends one get-data request and waits for its assembled answer. Returns null when the history
    /// socket is not connected, on timeout, on caller cancellation, or when DisconnectAsync
    /// completes the waiter with null. Callers therefore only need to check for null.
    /// </summary>
    private async Task<PropBraroroHistoryServerMsgGetDataResult?> RequestHistoryAsync(
        PropBraroroHistoryGetDataRequest request, CancellationToken token)
    {
        byte[] payload = PropBraroroHistoryMsgWriter.Write(new PropBraroroHistoryClientMsgGetData
        {
            DataType = request.DataType,
            RequestID = request.RequestID,
            SymbolID = request.SymbolID,
            CycleBase = request.CycleBase,
            CycleRepeat = request.CycleRepeat,
            Dates = request.Dates ?? string.Empty
        });

        // The field is read once so that a disconnect swapping it mid-call cannot change which
        // socket the request goes to.
        PropBraroroTcpChannel? socket = _historySocket;
        if (socket is not { IsConnected: true })
            return null;

        PendingGetDataRequest pendingRequest = new();
        // The waiter is registered before the send so that a reply arriving before the send call
        // returns still finds it.
        _pendingRequests[request.RequestID] = pendingRequest;

        try
        {
            await socket.SendFrameAsync(payload, token).ConfigureAwait(false);

            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The timeout is linked to the caller's token, so either one ends the wait. The send
            // itself uses only the caller's token.
            timeoutSource.CancelAfter(PropBraroroConsts.HistoryRequestTimeout);

            return await pendingRequest.CompletionSource.Task
                .WaitAsync(timeoutSource.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            // The entry is removed on every exit path, so late parts for this id are ignored by
            // FulfillHistoryRequest.
            _pendingRequests.TryRemove(request.RequestID, out _);
        }
    }

    /// <summary>
    /// Run by the market scheduler. It tears down the dead socket, opens a new one and replays all
    /// saved masks. Status becomes Connected only after the resubscription, so callers never see
    /// Connected with no active subscriptions. A failed attempt returns false and leaves the status
    /// at Reconnecting.
    /// </summary>
    private async Task<bool> ReconnectMarketAfterDelayAsync(CancellationToken token)
    {
        await DisconnectMarketDataAsync().ConfigureAwait(false);

        if (_disposed || token.IsCancellationRequested)
            return false;

        if (!await InitializeMarketConnectionAsync().ConfigureAwait(false))
            return false;

        await ResubscribeAllAsync().ConfigureAwait(false);
        MarketDataConnectionStatus = ConnectionStatus.Connected;
        return true;
    }

    /// <summary>
    /// The masks are snapshotted under the lock and sent outside it, because the sends await. Zero
    /// masks are left out.
    /// </summary>
    private async Task ResubscribeAllAsync()
    {
        List<(long Id, byte Mask)> subscriptions;
        lock (_symbolSyncRoot)
        {
            subscriptions = _symbolStates
                .Select(pair => (Id: pair.Key, Mask: pair.Value.SubscriptionState.ToFlags()))
                .Where(x => x.Mask != 0)
                .ToList();
        }

        if (subscriptions.Count == 0)
            return;

        foreach ((long id, byte mask) in subscriptions)
            await SendSubscriptionMaskAsync(id, mask, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as the market reconnect, but there is nothing to resubscribe on the history channel.
    /// </summary>
    private async Task<bool> ReconnectHistoryAfterDelayAsync(CancellationToken token)
    {
        await DisconnectHistoryAsync().ConfigureAwait(false);

        if (_disposed || token.IsCancellationRequested)
            return false;

        if (!await InitializeHistoryConnectionAsync().ConfigureAwait(false))
            return false;

        HistoryConnectionStatus = ConnectionStatus.Connected;
        return true;
    }

    /// <summary>
    /// The field is cleared and the handler detached before awaiting, so this deliberate close does
    /// not trigger a reconnect and new calls do not use the closing socket. Errors are logged and
    /// not rethrown.
    /// </summary>
    private async Task DisconnectMarketDataAsync()
    {
        PropBraroroTcpChannel? socket = _marketSocket;
        if (socket is null)
            return;

        _marketSocket = null;
        socket.Disconnected -= OnMarketSocketDisconnected;
        try
        {
            await socket.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, new object[] { SymbolType, Type }, ex);
        }

        // Disposal runs even when DisconnectAsync threw.
        try
        {
            await socket.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, new object[] { SymbolType, Type }, ex);
        }
    }

    private async Task DisconnectHistoryAsync()
    {
        PropBraroroTcpChannel? socket = _historySocket;
        if (socket is null)
            return;

        _historySocket = null;
        socket.Disconnected -= OnHistorySocketDisconnected;
        try
        {
            await socket.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, new object[] { SymbolType, Type }, ex);
        }

        try
        {
            await socket.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, new object[] { SymbolType, Type }, ex);
        }
    }

    /// <summary>
    /// Does nothing after disposal, or while _status equals its default value or Disabled. Reports
    /// market-channel changes to Connected, Disconnected or Reconnecting through
    /// OnSocketStatusChanged. It then recomputes the aggregate Status and fires OnConnect the first
    /// time that aggregate reaches Connected.
    /// </summary>
    private void UpdateStatus()
    {
        if (_disposed || _status == default || _status == ConnectionStatus.Disabled)
            return;

        if (_lastStatus != MarketDataConnectionStatus)
        {
            _lastStatus = MarketDataConnectionStatus;
            if (_lastStatus == ConnectionStatus.Connected ||
                _lastStatus == ConnectionStatus.Disconnected ||
                _lastStatus == ConnectionStatus.Reconnecting)
            {
                _onSocketStatusChanged?.Invoke(this, MarketDataConnectionStatus);
            }
        }

        ConnectionStatus newStatus = RefreshStatus();
        Status = newStatus;
        if (newStatus == ConnectionStatus.Connected && !_onConnectInvoked)
        {
            _onConnectInvoked = true;
            _onConnect?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Rules apply in this order: both channels connected gives Connected, both down gives
    /// Disconnected, then any channel Reconnecting, Disconnecting or Connecting. Example: market
    /// Connected with history Disconnected matches none of these, so the fallback returns
    /// Reconnecting.
    /// </summary>
    private ConnectionStatus RefreshStatus()
    {
        if (MarketDataConnectionStatus == ConnectionStatus.Connected && HistoryConnectionStatus == ConnectionStatus.Connected)
            return ConnectionStatus.Connected;

        bool isMarketDisconnected = MarketDataConnectionStatus is ConnectionStatus.None or
                                                            ConnectionStatus.Disconnected or
                                                            ConnectionStatus.Disposed;

        bool isHistoryDisconnected = HistoryConnectionStatus is ConnectionStatus.None or
                                                     ConnectionStatus.Disconnected or
                                                     ConnectionStatus.Disposed;
        if (isMarketDisconnected && isHistoryDisconnected)
            return ConnectionStatus.Disconnected;

        if (MarketDataConnectionStatus == ConnectionStatus.Reconnecting || HistoryConnectionStatus == ConnectionStatus.Reconnecting)
            return ConnectionStatus.Reconnecting;

        if (MarketDataConnectionStatus == ConnectionStatus.Disconnecting || HistoryConnectionStatus == ConnectionStatus.Disconnecting)
            return ConnectionStatus.Disconnecting;

        if (MarketDataConnectionStatus == ConnectionStatus.Connecting || HistoryConnectionStatus == ConnectionStatus.Connecting)
            return ConnectionStatus.Connecting;

        return ConnectionStatus.Reconnecting;
    }

    /// <summary>
    /// The enum value is read as a count of seconds.
    /// </summary>
    private int IntervalToCycleBase(KlineIntervalType intervalType)
    {
        int value = (int)intervalType;
        return SecondsToCycleBase(value);
    }

    /// <summary>
    /// Dividing the frame's ticks by 10,000,000 turns 100-nanosecond ticks into whole seconds, with
    /// any fraction dropped.
    /// </summary>
    private int TimeFrameToCycleBase(TimeFrame timeFrame)
    {
        int value = (int)(DateTimeUtility.FrameToTicks(timeFrame) / 10_000_000L);
        return SecondsToCycleBase(value);
    }

    /// <summary>
    /// Picks the largest whole unit: 86,400 gives 3, 7,200 gives 2, 300 gives 1 and 90 gives 0.
    /// Zero seconds is divisible by everything, so it returns 3.
    /// </summary>
    private int SecondsToCycleBase(int seconds)
    {
        if (seconds % (60 * 60 * 24) == 0)
            return 3;

        if (seconds % (60 * 60) == 0)
            return 2;

        if (seconds % 60 == 0)
            return 1;

        return 0;
    }

    private int IntervalToCycleRepeat(KlineIntervalType intervalType)
    {
        int value = (int)intervalType;
        return SecondsToRepeat(value);
    }

    private int TimeFrameToCycleRepeat(TimeFrame timeFrame)
    {
        int value = (int)(DateTimeUtility.FrameToTicks(timeFrame) / 10_000_000L);
        return SecondsToRepeat(value);
    }

    /// <summary>
    /// Counts the units chosen by SecondsToCycleBase: 604,800 gives 7, 7,200 gives 2, 300 gives 5
    /// and 90 gives 90. Zero gives 0.
    /// </summary>
    private int SecondsToRepeat(int seconds)
    {
        if (seconds % (60 * 60 * 24) == 0)
            return seconds / (60 * 60 * 24);

        if (seconds % (60 * 60) == 0)
            return seconds / (60 * 60);

        if (seconds % 60 == 0)
            return seconds / 60;

        return seconds;
    }

    /// <summary>
    /// Tries the exact yyyy-MM-dd form first, then a general invariant-culture parse. Both read the
    /// value as UTC. Null or blank input returns false with date left at default.
    /// </summary>
    private static bool TryParseDate(string? value, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date) ||
               DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date);
    }

    /// <summary>
    /// Collects the parts of one multi-part history answer and completes a single waiter once all
    /// of them are in. It is written from the history frame handler and read by RequestHistoryAsync
    /// through CompletionSource.
    /// </summary>
    private sealed class PendingGetDataRequest
    {
        /// <summary>
        /// Continuations run asynchronously, so the waiting request does not resume on the history
        /// channel's frame-handling thread.
        /// </summary>
        private readonly TaskCompletionSource<PropBraroroHistoryServerMsgGetDataResult?> _completionSource =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly SortedDictionary<int, PropBraroroHistoryServerMsgGetDataResult> _parts = new();
        /// <summary>
        /// -1 means no part has arrived yet. The first part to arrive fixes the total, and later
        /// parts cannot change it.
        /// </summary>
        private int _totalParts = -1;

        public TaskCompletionSource<PropBraroroHistoryServerMsgGetDataResult?> CompletionSource => _completionSource;

        public SortedDictionary<int, PropBraroroHistoryServerMsgGetDataResult> Parts => _parts;

        public int TotalParts
        {
            get => _totalParts;
            private set => _totalParts = value;
        }

        /// <summary>
        /// A total of 0 or 1 needs just one part. Otherwise the count of distinct PartNum values
        /// must reach the total. Example: with a total of 3, parts 0, 2 and 1 arriving in any order
        /// make it ready on the third.
        /// </summary>
        public bool IsReady
        {
            get
            {
                if (TotalParts <= 1)
                    return Parts.Count >= 1;

                return Parts.Count >= TotalParts;
            }
        }

        /// <summary>
        /// A repeated PartNum overwrites the earlier part, so duplicates do not inflate the count.
        /// A first part with TotalParts of 0 or less is taken as a total of 1.
        /// </summary>
        public void AddPart(PropBraroroHistoryServerMsgGetDataResult part)
        {
            if (TotalParts < 0)
                TotalParts = part.TotalParts > 0 ? part.TotalParts : 1;

            Parts[part.PartNum] = part;
        }

        public PropBraroroHistoryServerMsgGetDataResult? CreateResult()
        {
            if (Parts.Count == 0)
                return null;

            // The parts are joined in PartNum order through the sorted dictionary, and the header
            // fields come from the lowest-numbered part. Parts with no data add nothing. The joined
            // block is unzipped as one (the readers read one step header).
            PropBraroroHistoryServerMsgGetDataResult first = Parts.Values.First();
            // A single part is returned as received, without the Unzip step applied to joined
            // parts.
            if (Parts.Count == 1)
                return first;

            int totalLength = 0;
            foreach (PropBraroroHistoryServerMsgGetDataResult part in Parts.Values)
                totalLength += part.Data?.Length ?? 0;

            byte[] data = new byte[totalLength];
            int offset = 0;
            foreach (PropBraroroHistoryServerMsgGetDataResult part in Parts.Values)
            {
                if (part.Data is null)
                    continue;

                Buffer.BlockCopy(part.Data, 0, data, offset, part.Data.Length);
                offset += part.Data.Length;
            }

            return new PropBraroroHistoryServerMsgGetDataResult
            {
                DataType = first.DataType,
                RequestID = first.RequestID,
                IsFail = first.IsFail,
                IsEmpty = first.IsEmpty,
                Date = first.Date,
                Hash = first.Hash,
                Cache = first.Cache,
                TotalParts = first.TotalParts,
                PartNum = first.PartNum,
                Data = PropBraroroHistoryMsgReader.Unzip(data)
            };
        }
    }
}

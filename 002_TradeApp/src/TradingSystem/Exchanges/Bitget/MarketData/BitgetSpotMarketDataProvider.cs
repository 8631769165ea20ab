/*
 * Supplies Bitget spot market data. REST calls fetch symbols, candles, recent trades and server
 * time, and public WebSockets stream order book, trade and ticker updates into Symbol objects.
 * ConnectAsync must run first: it builds the REST service, checks server time, loads symbols, sets
 * Status to Connected and starts a 20-second loop that re-reads server time, and the subscribe
 * methods log and return unless Status is Connected. Sockets live in three lists guarded by
 * _socketLock: one combined socket per symbol, ticker watchlist sockets and trade listing sockets,
 * the last two batched up to 230 symbols per socket. Incoming frames are routed by channel name to
 * normalizers, and kline page requests share a process-wide limit of 15 starts per second.
 */
using System.Text;
using EnumsNET;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bitget.MarketData;

internal sealed class BitgetSpotMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// Shared by every instance in the process: the queue holds Environment.TickCount64 stamps of
    /// recent kline requests, and the lock guards it inside TrackSymbolStart.
    /// </summary>
    private static readonly Lock _symbolStartLock = new();
    private static readonly Queue<long> _symbolStartTimestamps = new();
    /// <summary>
    /// 90 days is 7,776,000,000 ms, and KlinesCountLimit never lets one page span more than this.
    /// </summary>
    private static readonly long _maxTimeSpanMs = (long)TimeSpan.FromDays(90).TotalMilliseconds;
    public event EventHandler? OnConnect;
    public event EventHandler? OnDisconnect;
    public event EventHandler<ConnectionStatus>? OnStatusChanged;
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;
    
    public IExchange Exchange { get; private set; }
    /// <summary>
    /// A proxy is applied only when the exchange's proxy type is All; otherwise REST and sockets
    /// receive null and connect without one.
    /// </summary>
    public ExchangeProxy Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;
    public ServerTimeSyncer TimeSyncer { get; } = new();
    public ExchangeCredential Credential { get; set; }
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;
    
    public bool KlinesHasCloseState => false;
    public bool CacheSavingEnabled => true;
    public bool HasCombinedDepth => false;
    public string DefaultAsset => "USDT";
    public ConnectionStatus Status
    {
        get => _status;
        // OnStatusChanged fires only on a real change, so setting the same value twice raises it
        // once.
        private set
        {
            if (value != _status)
            {
                _status = value;
                OnStatusChanged?.Invoke(this, _status);
            }
        }
    }
    /// <summary>
    /// Folds the detailed status into three values. A status outside the seven listed, such as
    /// Disabled which ConnectAsync checks for, throws InvalidOperationException when read.
    /// </summary>
    public ExchangeStatus ShortStatus => Status switch
    {
        ConnectionStatus.None => ExchangeStatus.Disconnected,
        ConnectionStatus.Disconnected => ExchangeStatus.Disconnected,
        ConnectionStatus.Disposed => ExchangeStatus.Disconnected,
        ConnectionStatus.Connected => ExchangeStatus.Connected,
        ConnectionStatus.Connecting => ExchangeStatus.InProgress,
        ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
        ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
        _ => throw new InvalidOperationException($"Unsupported connection status: {Status}")
    };
    public MarketDataProviderType Type => _type;
    /// <summary>
    /// Also the batch size for watchlist and listing subscriptions: a new socket is opened each
    /// time 230 symbols accumulate, and a remainder joins an existing socket only if that socket's
    /// total stays at or below 230.
    /// </summary>
    public int MaxSymbolSubscribedCount => 230;
    public bool IsBanned { get; set; }

    /// <summary>
    /// Caches the RequestKlineOpenState answer per symbol hash code. Reads and writes lock the
    /// dictionary, and the semaphore lets only one probe run at a time, so a burst of callers for
    /// one symbol makes a single REST call.
    /// </summary>
    private readonly Dictionary<int, bool> _dayKlinesHasOpenState = new();
    private readonly SemaphoreSlim _dayKlineSupportSemaphore = new(1, 1);
    private readonly MarketDataProviderType _type;
    private readonly List<WatchlistWebSocketWrapper> _watchlistSockets = new();
    private readonly List<CombinedWebSocketWrapper> _combinedSockets = new();
    private readonly List<ListingWebSocketWrapper> _listingSockets = new();
    private readonly Lock _socketLock = new();
    private readonly BitgetTickerThrottle _tickerThrottle = new();
    private readonly HttpMessageHandler _httpMessageHandler;
    /// <summary>
    /// Passed with the symbol hashes to each watchlist and listing socket's Connect.
    /// </summary>
    private readonly int _watchlistSymbolBatchSize = 100;
    private BitgetRestService _restService;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private CancellationTokenSource _pingCts;
    private Task _pingTask;
    /// <summary>
    /// Set after the first successful symbol load, so later reconnects of this instance skip that
    /// first load in ConnectAsync.
    /// </summary>
    private bool _unsupportedSpotSymbolsUpdated;

    public BitgetSpotMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler handler = null)
    {
        _type = type;
        Exchange = exchange;
        Credential = null;
        _httpMessageHandler = handler;
    }

    /// <summary>
    /// Fixed to Spot, and used for every storage lookup, log entry and REST error report in this
    /// class.
    /// </summary>
    private static SymbolType SymbolType => SymbolType.Spot;

    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    /// <summary>
    /// Both offsets depend on KlineDayHasOpenState, which on a cache miss makes a blocking REST
    /// call on the calling thread.
    /// </summary>
    public int StartDayTimeframe(Symbol symbol) => KlineDayHasOpenState(symbol, CancellationToken.None) ? 28_800 : 0;
    public long StartWeekTimeframe(Symbol symbol) => KlineDayHasOpenState(symbol, CancellationToken.None) ? 316_800 : 345_600;

    /// <summary>
    /// Returns false without changes when already Connected or Disabled. The steps run in order: a
    /// fresh REST service, a server-time round trip that proves the endpoint answers and seeds
    /// TimeSyncer, a one-time symbol load unless symbols came over gRPC, then Connected, the
    /// keep-alive loop and OnConnect. A failed check before Connected sets Status back to
    /// Disconnected and returns false, and so does any exception in the body.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource cancellationTokenSource = null)
    {
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
            return false;

        Status = ConnectionStatus.Connecting;

        try
        {
            // The previous service is disposed before a new one is built, so each connect picks up
            // the current Proxy.
            _restService?.Dispose();
            _restService = CreateRestService();

            var serverTime = await GetServerTimeAsync().ConfigureAwait(false);
            if (!serverTime.HasValue)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_unsupportedSpotSymbolsUpdated)
            {
                if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false))
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }

                _unsupportedSpotSymbolsUpdated = true;
            }

            Status = ConnectionStatus.Connected;
            await StartKeepAlivePingingLoop().ConfigureAwait(false);

            OnConnect?.Invoke(this, EventArgs.Empty);

            // Needs Status already Connected, because SubscribeListing returns early otherwise. It
            // watches trades of pre-trading spot symbols so NormalizeListingBuffer can promote
            // them once they trade.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));

            // When the symbols manager is not yet Connected, symbols are requested again; a
            // failure here returns false without touching Status.
            if (TradingCore.SymbolsManager.State != ConnectionStatus.Connected &&
                !await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, null).ConfigureAwait(false))
                return false;

            return true;
        }
        catch (DefaultRestException ex)
        {
            // REST exceptions go to ProcessException for exchange-specific handling, and anything
            // else is logged.
            ex.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError, [Type, SymbolType], ex);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
    }

    /// <summary>
    /// Returns false only when Status is exactly Disconnected, so None and Disposed still run the
    /// teardown. The ping loop is stopped before the REST service it calls is disposed. Then all
    /// sockets close, the lists empty and the REST service is disposed. If any step throws, Status
    /// stays Disconnecting and OnDisconnect is not raised.
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        if (Status == ConnectionStatus.Disconnected)
            return false;

        Status = ConnectionStatus.Disconnecting;

        try
        {
            await StopPingingLoop().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // UnsubscribeAllAsync works on copies and leaves the lists intact, so they are emptied
            // here.
            using (_socketLock.EnterScope())
            {
                _combinedSockets.Clear();
                _watchlistSockets.Clear();
                _listingSockets.Clear();
            }

            _restService?.Dispose();
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, [SymbolType, Type], ex);
            return false;
        }

        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Copies the three lists under the lock and awaits the disconnects outside it, so the lock is
    /// never held across an await. All sockets close in parallel. Only combined sockets detach
    /// HandleSocketStatusChanged, because only they were attached in SubscribeAsync. The result is
    /// always false.
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        List<BaseWebSocketWrapper> webSockets;
        List<BaseWebSocketWrapper> watchlistWebSockets;
        List<BaseWebSocketWrapper> listingSockets;

        using (_socketLock.EnterScope())
        {
            webSockets = new List<BaseWebSocketWrapper>(_combinedSockets);
            watchlistWebSockets = new List<BaseWebSocketWrapper>(_watchlistSockets);
            listingSockets = new List<BaseWebSocketWrapper>(_listingSockets);
        }

        await Task.WhenAll(webSockets
            .Select(x => DisconnectAndDisposeSocketAsync(x, true))
            .Concat(watchlistWebSockets.Select(x => DisconnectAndDisposeSocketAsync(x, false)))
            .Concat(listingSockets.Select(x => DisconnectAndDisposeSocketAsync(x, false)))
            .ToList()).ConfigureAwait(false);

        return false;
    }

    /// <summary>
    /// Disposal is a plain disconnect, so Status ends as Disconnected, not Disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Nothing is saved or loaded for this provider, and both database hooks are empty.
    /// </summary>
    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
    }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
    }

    /// <summary>
    /// Subscribes tickers for many symbols at once. A symbol is skipped when a watchlist socket
    /// already holds its hash and reports it subscribed. The rest are batched: with 500 new
    /// symbols, two new sockets get 230 each, and the last 40 go to the first Connected or
    /// Connecting socket with room for 40 more, or to a third new socket if none has room. Does
    /// nothing but log unless Connected.
    /// </summary>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Tickers, Type, SymbolType], null);
            return;
        }

        var subscriptionArgs = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);

        using (_socketLock.EnterScope())
        {
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                var socket = _watchlistSockets.Find(x => x.Contains(symbolHash));
                if (socket != null && socket.IsSubscribed(symbolHash))
                    continue;

                var newSubscriptionArgs = new WatchlistSocketSubscriptionArgs(symbolHash,
                    BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol,
                    new SubscriptionParams(SubscriptionType.Tickers)));

                subscriptionArgs.Add(newSubscriptionArgs);
                if (subscriptionArgs.Count == MaxSymbolSubscribedCount)
                {
                    // Only argument lists of type List<Dictionary<string, string>> are merged, and
                    // any other Args value contributes nothing to the request.
                    var args = subscriptionArgs.SelectMany(x => x.Args as List<Dictionary<string, string>> ?? []).ToList();
                    var request = ToRequest("subscribe", args);
                    // A full batch always gets its own socket, which connects with the subscribe
                    // request and the batch's symbol hashes.
                    socket = new WatchlistWebSocketWrapper(null, BitgetConsts.GetPeriodicPingArgs());
                    _watchlistSockets.Add(socket);
                    socket.Connect(BitgetConsts.SocketPublicUrl, [request], subscriptionArgs.Select(x => x.SymbolHash),
                        Proxy, OnMessage, _watchlistSymbolBatchSize);
                    // Clearing lets the next 230 symbols start a new batch.
                    subscriptionArgs.Clear();
                }
            }

            if (subscriptionArgs.Count > 0)
            {
                var args = subscriptionArgs.SelectMany(x => x.Args as List<Dictionary<string, string>> ?? []).ToList();
                var request = ToRequest("subscribe", args);
                // An existing socket is reused only if it is Connected or Connecting and would
                // stay within 230 symbols after taking this remainder.
                var socket = _watchlistSockets.Find(x => x.WebSocket is { Status: ConnectionStatus.Connected or ConnectionStatus.Connecting } &&
                                                        x.SubscriptionsCount + subscriptionArgs.Count <= MaxSymbolSubscribedCount);

                if (socket == null)
                {
                    socket = new WatchlistWebSocketWrapper(null, BitgetConsts.GetPeriodicPingArgs());
                    _watchlistSockets.Add(socket);
                    socket.Connect(BitgetConsts.SocketPublicUrl, [request], subscriptionArgs.Select(x => x.SymbolHash),
                        Proxy, OnMessage, _watchlistSymbolBatchSize);
                    // Returning here disposes the lock scope, so the lock is released.
                    return;
                }

                foreach (var subscriptionArg in subscriptionArgs)
                    socket.IsSubscribed(subscriptionArg.SymbolHash);

                socket.Subscribe(request);
            }
        }
    }

    /// <summary>
    /// For each symbol, only the first socket holding its hash is considered, and if that socket's
    /// IsUnsubscribed returns false the symbol is skipped. Unsubscribe arguments are grouped per
    /// socket so each socket gets a single request. A socket left with no subscriptions is
    /// disconnected, dropped from the list and disposed.
    /// </summary>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        using (_socketLock.EnterScope())
        {
            var watchlistSocketToArgs = new Dictionary<WatchlistWebSocketWrapper, List<Dictionary<string, string>>>(_watchlistSockets.Count);
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                foreach (var socket in _watchlistSockets)
                {
                    if (!socket.Contains(symbolHash))
                        continue;
                    
                    if (!socket.IsUnsubscribed(symbolHash))
                        break;

                    if (!watchlistSocketToArgs.TryGetValue(socket, out var args))
                    {
                        args = new List<Dictionary<string, string>>(MaxSymbolSubscribedCount);
                        watchlistSocketToArgs.Add(socket, args);
                    }
                    args.AddRange(BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.Tickers)));
                    break;
                }
            }

            // The loop walks the dictionary, not _watchlistSockets, so removing from the list
            // inside it is allowed.
            foreach (var (key, value) in watchlistSocketToArgs)
            {
                var request = ToRequest("unsubscribe", value);
                key.Unsubscribe(request);
                if (key.SubscriptionsCount == 0)
                {
                    key.Disconnect();
                    _watchlistSockets.Remove(key);
                    key.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// An order book counts as new only when the request has the OrderBook flag and no combined
    /// socket owned by this symbol already carries it. This is checked before SubscribeAsync adds
    /// the subscription. Processing then starts for a new book or for one that is not processing.
    /// </summary>
    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var isNewOrderBook = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);
        if (isNewOrderBook)
        {
            using (_socketLock.EnterScope())
            {
                foreach (var socket in _combinedSockets)
                {
                    if (socket.OwnerHash == symbol.GetHashCode() && socket.Contains(SubscriptionType.OrderBook))
                    {
                        isNewOrderBook = false;
                        break;
                    }
                }
            }
        }

        var isSubscribed = await SubscribeAsync(symbol, subscriptionParams, OnMessage).ConfigureAwait(false);

        if (isNewOrderBook || !symbol.OrderBook.IsProcessing)
            symbol.OrderBook.StartProcess();

        return isSubscribed;
    }

    /// <summary>
    /// Sends the unsubscribes first, then lets StopOrderbook act on the combined sockets under the
    /// lock. The returned value is Unsubscribe's result.
    /// </summary>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var result = Unsubscribe(symbol, subscriptionParams);
        
        using (_socketLock.EnterScope())
            BaseRootMarketDataProvider.StopOrderbook(_combinedSockets, symbol, subscriptionParams.Type);

        return Task.FromResult(result);
    }

    /// <summary>
    /// Uses the same batching as SubscribeWatchlist, but for the trades channel on listing sockets,
    /// with OnListingMessage as handler. ConnectAsync passes the pre-trading symbols here, and the
    /// first non-snapshot trade frame for a symbol promotes it to Trading.
    /// </summary>
    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Tickers, Type, SymbolType], null);
            return;
        }
        
        var subscriptionArgs = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);

        using (_socketLock.EnterScope())
        {
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                var socket = _listingSockets.Find(x => x.Contains(symbolHash));
                if (socket != null && socket.IsSubscribed(symbolHash))
                    continue;

                var newSubscriptionArgs = new WatchlistSocketSubscriptionArgs(symbolHash,
                    BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol,
                    new SubscriptionParams(SubscriptionType.Trades)));

                subscriptionArgs.Add(newSubscriptionArgs);
                if (subscriptionArgs.Count == MaxSymbolSubscribedCount)
                {
                    var args = subscriptionArgs.SelectMany(x => x.Args as List<Dictionary<string, string>> ?? []).ToList();
                    var request = ToRequest("subscribe", args);
                    socket = new ListingWebSocketWrapper(null, BitgetConsts.GetPeriodicPingArgs());
                    _listingSockets.Add(socket);
                    socket.Connect(BitgetConsts.SocketPublicUrl, [request], subscriptionArgs.Select(x => x.SymbolHash),
                        Proxy, OnListingMessage, _watchlistSymbolBatchSize);
                    subscriptionArgs.Clear();
                }
            }

            if (subscriptionArgs.Count > 0)
            {
                var args = subscriptionArgs.SelectMany(x => x.Args as List<Dictionary<string, string>> ?? []).ToList();
                var request = ToRequest("subscribe", args);
                var socket = _listingSockets.Find(x => x.WebSocket is { Status: ConnectionStatus.Connected or ConnectionStatus.Connecting } &&
                                                        x.SubscriptionsCount + subscriptionArgs.Count <= MaxSymbolSubscribedCount);

                if (socket == null)
                {
                    socket = new ListingWebSocketWrapper(null, BitgetConsts.GetPeriodicPingArgs());
                    _listingSockets.Add(socket);
                    socket.Connect(BitgetConsts.SocketPublicUrl, [request], subscriptionArgs.Select(x => x.SymbolHash),
                        Proxy, OnListingMessage, _watchlistSymbolBatchSize);
                    return;
                }

                foreach (var subscriptionArg in subscriptionArgs)
                    socket.IsSubscribed(subscriptionArg.SymbolHash);

                socket.Subscribe(request);
            }
        }
    }

    /// <summary>
    /// Called from NormalizeListingBuffer once a listed symbol trades. Only the first listing
    /// socket holding the symbol is used, and nothing is sent when its IsUnsubscribed returns
    /// false. A socket left empty is disconnected, removed and disposed.
    /// </summary>
    public void UnsubscribeListing(Symbol symbol)
    {
        using (_socketLock.EnterScope())
        {
            var watchlistSocketToArgs = new Dictionary<ListingWebSocketWrapper, List<Dictionary<string, string>>>(_listingSockets.Count);
            var symbolHash = symbol.GetHashCode();
            foreach (var socket in _listingSockets)
            {
                if (!socket.Contains(symbolHash))
                    continue;

                if (!socket.IsUnsubscribed(symbolHash))
                    break;

                if (!watchlistSocketToArgs.TryGetValue(socket, out var args))
                {
                    args = new List<Dictionary<string, string>>(MaxSymbolSubscribedCount);
                    watchlistSocketToArgs.Add(socket, args);
                }
                args.AddRange(BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.Trades)));
                break;
            }

            foreach (var (key, value) in watchlistSocketToArgs)
            {
                var request = ToRequest("unsubscribe", value);
                key.Unsubscribe(request);
                if (key.SubscriptionsCount == 0)
                {
                    key.Disconnect();
                    _listingSockets.Remove(key);
                    key.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Finds the combined socket carrying this symbol's order book and has it unsubscribe and
    /// subscribe again with the same arguments, so the book channel restarts. No REST call is made.
    /// Returns false with a log entry when no such socket exists.
    /// </summary>
    public Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        using (_socketLock.EnterScope())
        {
            var socket = BaseRootMarketDataProvider.GetSocketBySubscription(_combinedSockets, symbol.GetHashCode(), new SubscriptionParams(SubscriptionType.OrderBook));
            if (socket == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, [symbol, SubscriptionType.OrderBook], null);
                return Task.FromResult(false);
            }

            var args = BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol,
                new SubscriptionParams(SubscriptionType.OrderBook));

            var unsubscribe = ToRequest("unsubscribe", args);
            var subscribe = ToRequest("subscribe", args);
            return Task.FromResult(socket.ReSubscribe(unsubscribe, subscribe));
        }
    }

    /// <summary>
    /// Resubscription by type or by symbol is not supported here, and both overloads complete with
    /// false.
    /// </summary>
    public Task<bool> ResubscribeOrderBookAsync(SymbolType type)
    {
        return Task.FromResult(false);
    }

    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// The depth queries return null rather than empty collections, so callers must check for null.
    /// </summary>
    public List<DomDepthInfo> GetDomDepthInfos(SymbolType type)
    {
        return null;
    }

    public List<string> GetDomDepthDescriptions(SymbolType type)
    {
        return null;
    }

    public DomDepthInfo GetDomDepthInfo(Symbol symbol)
    {
        return null;
    }

    /// <summary>
    /// Loads candles between start and end in pages whose span is intervalMs. Example for an
    /// interval value of 60: KlinesCountLimit gives 1000, so one page covers 60 × 1000 × 1000 =
    /// 60,000,000 ms, and a range of 86,400,000 ms needs 2 pages. A zero or negative range returns
    /// a result with only IntervalType set, and a banned provider returns a completely empty one.
    /// Day-or-longer intervals page backward one at a time; shorter ones fetch all pages in
    /// parallel.
    /// </summary>
    public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        if (IsBanned)
            return new();

        var ct = cancellationToken ?? CancellationToken.None;
        ct.ThrowIfCancellationRequested();

        var klineInterval = end - start;
        var limit = KlinesCountLimit(intervalType);
        var intervalMs = (long)intervalType * limit * 1000L;
        // Decimal division and Ceiling count a partial last page as a whole one, so 1.44 pages
        // becomes 2.
        var requestIterationsCount = (int)Math.Ceiling((decimal)klineInterval / intervalMs);
        if (requestIterationsCount <= 0)
            return new() { IntervalType = intervalType };

        var klines = new List<Kline>(4096);
        var maxErrorCount = 10;

        // In this sequential branch, each step requests the page ending at klineIntervalEnd and
        // starting intervalMs earlier, clamped to start, then moves the end back. For an interval
        // value of 86,400 the limit is 90 candles. Each page is tried up to 10 times, waiting 100
        // × attempt ms after each failure. An empty page ends loading and is reported to the
        // callback with true. Cancellation in this branch throws out of RequestKlines.
        if ((int)intervalType >= 86_400)
        {
            var klineIntervalEnd = end;
            while (klineIntervalEnd > start)
            {
                ct.ThrowIfCancellationRequested();
                var maxIntervalStart = Math.Max(start, klineIntervalEnd - intervalMs);
                Kline[]? entries = null;

                for (var attempt = 1; attempt <= maxErrorCount && !IsBanned; attempt++) // Повторные попытки в случае падения запросов
                {
                    ct.ThrowIfCancellationRequested();
                    entries = await RequestKlinesAsync(symbol, intervalType, maxIntervalStart, klineIntervalEnd, ct).ConfigureAwait(false);
                    if (entries != null)
                        break;

                    await Task.Delay(100 * attempt, ct).ConfigureAwait(false);
                }

                // If every retry failed (entries still null) or the provider is banned, loading
                // stops and the candles gathered so far are returned.
                if (entries != null)
                {
                    if (entries.Length == 0)
                    {
                        asyncUpdateKlines?.Invoke(entries, true);
                        break;
                    }

                    klines.AddRange(entries);
                    asyncUpdateKlines?.Invoke(entries, false);
                    // Pages are collected newest first, so in this branch klines runs from the end
                    // of the range backward, page by page.
                    klineIntervalEnd = maxIntervalStart;
                }
                else
                    break;
            }
            return new KlineData { Klines = klines, IntervalType = intervalType };
        }

        // In the parallel branch, each page has its own completion source.
        // RunContinuationsAsynchronously keeps the awaiting loop below from running inline on the
        // thread that completes a page. Every page starts at once, but TrackSymbolStart still
        // holds their REST calls to 15 starts per second across the process.
        var completionSources = new TaskCompletionSource<Kline[]?>[requestIterationsCount];
        for (var i = 0; i < requestIterationsCount; i++)
            completionSources[i] = new TaskCompletionSource<Kline[]?>(TaskCreationOptions.RunContinuationsAsynchronously);

        var results = new Kline[requestIterationsCount][];
        for (var i = 0; i < requestIterationsCount; i++)
        {
            var index = i;
            var iterationStart = start + intervalMs * index;
            var iterationEnd = Math.Min(end, iterationStart + intervalMs);
            _ = Task.Run(() => LoadPage(iterationStart, iterationEnd, index));
        }

        try
        {
            // Pages are awaited from the last to the first, so asyncUpdateKlines receives the
            // newest page first. A page that came back null is retried here up to 10 times with
            // growing delays, and a page that still fails is left out.
            for (var i = requestIterationsCount - 1; i >= 0; i--)
            {
                ct.ThrowIfCancellationRequested();
                var r = await completionSources[i].Task.ConfigureAwait(false);
                if (r is null)
                {
                    for (var attempt = 1; attempt <= maxErrorCount && !IsBanned; attempt++) // Повторные попытки в случае падения запросов
                    {
                        ct.ThrowIfCancellationRequested();
                        await Task.Delay(100 * attempt, ct).ConfigureAwait(false);
                        long iterationStart = start + intervalMs * i,
                            iterationEnd = Math.Min(end, iterationStart + intervalMs);
                        r = await RequestKlinesAsync(symbol, intervalType, iterationStart, iterationEnd, ct).ConfigureAwait(false);
                        if (r is not null)
                            break;
                    }
                }
                
                if (r is not null)
                {
                    results[i] = r;
                    asyncUpdateKlines?.Invoke(r, false);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
             ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, ex);
        }
        finally
        {
            // Runs after cancellation or an error too, so the result keeps every page received.
            // Pages join in index order, which gives ascending page start times.
            for (var i = 0; i < requestIterationsCount; i++)
            {
                if (results[i] != null)
                    klines.AddRange(results[i]!);
            }
        }

        return new KlineData { Klines = klines, IntervalType = intervalType };
        // Every outcome becomes a completion. A failure gives null, and so does a cancellation not
        // caused by ct, so the waiting loop retries the page. A cancellation through ct gives a
        // cancelled task, which ends the waiting loop through its catch.
        async Task LoadPage(long iterationStart, long iterationEnd, int index)
        {
            try
            {
                var r = await RequestKlinesAsync(symbol, intervalType, iterationStart, iterationEnd, ct).ConfigureAwait(false);
                completionSources[index].TrySetResult(r);
            }
            catch (OperationCanceledException)
            {
                if (!ct.IsCancellationRequested)
                    completionSources[index].TrySetResult(null);
                else
                    completionSources[index].TrySetCanceled(ct);
            }
            catch
            {
                completionSources[index].TrySetResult(null);
            }
        }
    }

    public OrderBook CreateOrderBook(Symbol symbol)
    {
        return new BitgetOrderBook(symbol);
    }

    /// <summary>
    /// Returns an empty list when the REST service is missing or disposed, or on any error. The
    /// call is bounded to 120 seconds and linked to the caller's token when one is given. Items the
    /// mapper cannot turn into a Symbol are skipped, and each kept symbol is initialized with this
    /// provider.
    /// </summary>
    public async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_restService is null or { IsDisposed: true })
            return [];

        try
        {
            using var cts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(120));

            var result = await _restService
                .SendPublicAsync<BitgetRestResponse<BitgetSpotSymbol[]>>("/api/v2/spot/public/symbols", HttpMethod.Get, cts.Token)
                .ConfigureAwait(false);

            var symbols = new List<Symbol>();
            if (result?.Data is null)
                return symbols;

            foreach (var item in result.Data)
            {
                var symbol = BitgetSymbolMapper.ToSymbol(item, Exchange);
                if (symbol is null)
                    continue;

                symbols.Add(symbol);
                symbol.Initialize(this);
            }

            return symbols;
        }
        catch (DefaultRestException ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], ex);
            ex.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], ex);
        }

        return [];
    }

    /// <summary>
    /// Delegates to the provider registered for the given type through the exchange's indexer.
    /// </summary>
    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame) =>
        this[type].KlineIntervalEquals(klineInterval, timeFrame);

    /// <summary>
    /// One-hour klines are accepted for a two-hour timeframe, and every other pair must match
    /// exactly.
    /// </summary>
    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        if (timeFrame == KlineIntervalType.TwoHours && klineInterval == KlineIntervalType.OneHour)
            return true;

        return klineInterval == timeFrame;
    }

    /// <summary>
    /// The interval value is treated as seconds. A page is 1000 candles unless that would span more
    /// than 90 days. Interval 60: min(7,776,000,000, 60,000,000) / 60,000 = 1000. Interval 86,400:
    /// 7,776,000,000 / 86,400,000 = 90. Interval 604,800: 7,776,000,000 / 604,800,000 = 12.857,
    /// truncated to 12. Any interval up to 7,776 seconds gets the full 1000.
    /// </summary>
    public int KlinesCountLimit(KlineIntervalType intervalType)
    {
        var intervalMs = (int)intervalType * 1000L;
        var timeSpanMs = intervalMs * 1000L;
        return (int)(Math.Min(_maxTimeSpanMs, timeSpanMs) / intervalMs);
    }

    /// <summary>
    /// Fetches up to 500 recent trades for the symbol. The call is cancelled after 15 seconds or
    /// when the caller's token fires, whichever comes first. A successful response clears IsBanned.
    /// A missing Data, a REST exception or any other error yields an empty array.
    /// </summary>
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (_restService is null or { IsDisposed: true })
            return [];

        try
        {
            var parameters = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
            {
                { "symbol", symbol.Name },
                { "limit", 500 }
            };

            var ct = cancellationToken ?? CancellationToken.None;
            using var localCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct, localCancellationTokenSource.Token);
            var result = await _restService
                .SendPublicAsync<BitgetRestResponse<BitgetTrade[]>>("/api/v2/spot/market/fills", HttpMethod.Get, cancellationTokenSource.Token, parameters)
                .ConfigureAwait(false);
            IsBanned = false;

            if (result.Data is null)
                return [];

            var ticks = new Tick[result.Data.Length];
            for (var i = 0; i < result.Data.Length; i++)
            {
                ticks[i] = BitgetTradeMapper.ToTick(result.Data[i], symbol);
            }

            return ticks;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
            return [];
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, [Type, "MarketData", symbol.Type], ex);
        }

        return [];
    }

    /// <summary>
    /// Serves as the connectivity check in ConnectAsync and as the keep-alive call. The round trip
    /// is timed with the local clock, and the offset assumes the server stamped its time halfway
    /// through. Example: before 1,000,000, after 1,000,200 and server 1,000,350 give rtt 200 and
    /// offset 1,000,350 − 1,000,100 = 250. Only samples with rtt up to 500 ms reach TimeSyncer, and
    /// a negative rtt skips the sample but still returns the server time. Null means no usable
    /// service or a failed call.
    /// </summary>
    public async Task<long?> GetServerTimeAsync()
    {
        if (_restService is null or { IsDisposed: true })
            return null;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var localTimeBefore = TradingCore.GetFastUnixTimeMs();
            var result = await _restService
                .SendPublicAsync<BitgetRestResponse<BitgetServerTime>>("/api/v2/public/time", HttpMethod.Get, cts.Token)
                .ConfigureAwait(false);

            var localTimeAfter = TradingCore.GetFastUnixTimeMs();
            var serverTime = new DateTimeOffset(result.Data.ServerTime).ToUnixTimeMilliseconds();
            var rtt = localTimeAfter - localTimeBefore;
            if (rtt < 0)
                return serverTime;

            var estimatedServerTime = serverTime - (localTimeBefore + rtt / 2);

            if (rtt <= 500)
            {
                TimeSyncer.AddSample(rtt, estimatedServerTime);
            }

            return serverTime;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Exchange.Type, SymbolType, "Market"], ex);
        }

        return null;
    }

    /// <summary>
    /// Removes every stored symbol whose ServerHashCode matches any symbol in removeList. The
    /// storage is scanned once, and each entry is checked against the whole list.
    /// </summary>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        var symbols = Storage.GetSymbols(false);

        foreach (var item in symbols)
        {
            if (removeList.Exists(_=>_.ServerHashCode.Equals(item.ServerHashCode)))
                Storage.Remove(item);
        }
    }

    /// <summary>
    /// Adds only the spot symbols from addList. A first pass counts them so the array has the exact
    /// size, and when none qualify the storage is left untouched. Each one is copied into a new
    /// Symbol for this exchange, filled via Map and initialized with this provider, and the whole
    /// array then goes to storage in one AddRange with the given insert mode.
    /// </summary>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        var count = 0;
        foreach (var item in addList)
        {
            if (item.Type == SymbolType)
                count++;
        }

        if (count == 0)
            return;

        var symbolsToAdd = new Symbol[count];
        var counter = 0;

        for (var i = 0; i < addList.Count; i++)
        {
            var s = addList[i];
            if (s.Type != SymbolType)
                continue;

            var newS = new Symbol(s.Name, Exchange.Type, s.Type);
            s.Map(newS);
            newS.Initialize(this);
            symbolsToAdd[counter++] = newS;
        }

        Storage.AddRange(symbolsToAdd, SymbolType, insertMode);
    }

    /// <summary>
    /// Fetches one page of candles. Null means failure so callers retry, while an empty array means
    /// the exchange returned no candles, which the sequential branch of RequestKlines treats as the
    /// end of data. The granularity depends on KlineDayHasOpenState, which can block on first use
    /// for a symbol. A zero start or end is left out of the query.
    /// </summary>
    private async Task<Kline[]?> RequestKlinesAsync(Symbol symbol,
        KlineIntervalType intervalType,
        long start,
        long end,
        CancellationToken? cancellationToken)
    {
        if (_restService is null or { IsDisposed: true })
            return null;

        try
        {
            var interval = BitgetEnumConverters.ConvertToKlineIntervalType(intervalType);
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "granularity", BitgetEnumConverters.GetSpotKlineDescription(KlineDayHasOpenState(symbol, cancellationToken ?? CancellationToken.None), interval) },
                { "limit", KlinesCountLimit(intervalType) }
            };

            if (start != 0)
                parameters.Add("startTime", start);

            if (end != 0)
                parameters.Add("endTime", end);

            var ct = cancellationToken ?? CancellationToken.None;
            // The limiter wait comes before the 15-second timeout source is created, so time spent
            // queued does not count against the request timeout. A cancellation during the wait is
            // caught below and turns into null.
            await TrackSymbolStart(ct).ConfigureAwait(false);

            using var localCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct, localCancellationTokenSource.Token);
            var result = await _restService
                .SendPublicAsync<BitgetRestResponse<BitgetSpotKline[]>>("/api/v2/spot/market/candles", HttpMethod.Get,
                    cancellationTokenSource.Token, parameters)
                .ConfigureAwait(false);
            // A successful response clears the banned flag, which RequestKlines checks before
            // loading and between retries.
            IsBanned = false;

            if (result.Data is null)
                return null;

            if (result.Data.Length == 0)
                return [];

            var klines = new Kline[result.Data.Length];
            for (var i = 0; i < result.Data.Length; i++)
            {
                klines[i] = BitgetKlineMapper.ToKline(result.Data[i], intervalType);
            }

            return klines;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
            return null;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, [intervalType, Type, SymbolType, "MarketData"], ex);
        }

        return null;
    }

    /// <summary>
    /// Decides the day-candle variant used in the granularity and in the day and week offsets. Base
    /// assets starting with 'r' return true without a probe. Otherwise a cached answer is read
    /// under the dictionary lock. On a miss the semaphore serializes probes, and the cache is
    /// checked again so waiting callers reuse the first probe's answer. A probe returning null is
    /// not cached and yields true, so a later call probes again. The semaphore wait blocks the
    /// thread.
    /// </summary>
    private bool KlineDayHasOpenState(Symbol symbol, CancellationToken cancellationToken)
    {
        if (symbol.BaseAsset.StartsWith('r'))
            return true;

        var hash = symbol.GetHashCode();
        bool found, result;
        lock (_dayKlinesHasOpenState)
            found = _dayKlinesHasOpenState.TryGetValue(hash, out result);
        if (found)
            return result;

        _dayKlineSupportSemaphore.Wait(cancellationToken);
        try
        {
            if (_dayKlinesHasOpenState.TryGetValue(hash, out result))
                return result;

            var hasOpenState = RequestKlineOpenState(symbol, cancellationToken);
            if (!hasOpenState.HasValue)
                return true;

            lock (_dayKlinesHasOpenState)
                _dayKlinesHasOpenState[hash] = hasOpenState.Value;
            return hasOpenState.Value;
        }
        finally
        {
            _dayKlineSupportSemaphore.Release();
        }
    }

    /// <summary>
    /// Probes the symbol with a weekly candle request and blocks on the result. A response without
    /// Data means true, and any Data, even empty, means false. Errors also give true, which the
    /// caller caches. Null, returned when no usable service exists or on
    /// OperationCanceledException, is not cached.
    /// </summary>
    private bool? RequestKlineOpenState(Symbol symbol, CancellationToken cancellationToken)
    {
        if (_restService is null or { IsDisposed: true })
            return null;

        try
        {
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "granularity", "1Wutc" },
                { "limit", KlinesCountLimit(KlineIntervalType.OneWeek) }
            };

            using var localCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, localCancellationTokenSource.Token);
            var result = _restService
                .SendPublicAsync<BitgetRestResponse<BitgetSpotKline[]>>("/api/v2/spot/market/candles", HttpMethod.Get,
                    cancellationTokenSource.Token, parameters)
                .Result;

            return result.Data == null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (DefaultRestException)
        {
            return true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Implements a sliding one-second window shared by all instances. Stamps older than 1000 ms
    /// are dropped, and a caller proceeds and records its stamp when fewer than 15 remain.
    /// Otherwise it sleeps at least 1000 ms, even if the oldest stamp expires sooner, then checks
    /// again. Example: with 15 stamps and the oldest 200 ms old, delay is 800 but the wait is 1000.
    /// A token cancelled before the loop returns at once without recording, and cancellation during
    /// the wait throws.
    /// </summary>
    private static async Task TrackSymbolStart(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            long delay;
            lock (_symbolStartLock)
            {
                var now = Environment.TickCount64;
                while (_symbolStartTimestamps.Count > 0 && now - _symbolStartTimestamps.Peek() >= 1000)
                    _symbolStartTimestamps.Dequeue();

                if (_symbolStartTimestamps.Count < 15)
                {
                    _symbolStartTimestamps.Enqueue(now);
                    break;
                }

                delay = _symbolStartTimestamps.Peek() + 1000 - now;
            }

            await Task.Delay((int)Math.Max(1000, delay), cancellationToken).ConfigureAwait(false);
        }
    }

    private BitgetSocketRequest ToRequest(string op, List<Dictionary<string, string>> args) =>
        new(op, args);

    /// <summary>
    /// Handles order book frames. A payload that does not deserialize is logged, and frames without
    /// data or for unknown symbols are dropped. The action is read from the raw bytes: a snapshot
    /// restarts the book and is pushed as a forced update, and anything else is pushed as an
    /// incremental update. If one entry cannot be converted, the rest of the frame is dropped.
    /// </summary>
    private void NormalizeOrderBookBuffer(ReadOnlySpan<byte> payload, long localTimestampMs)
    {
        var message = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetOrderBookMessage[]>>(payload);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, new[] { "BitgetSpotOrderbookMessage", Encoding.UTF8.GetString(payload) }, null);
            return;
        }

        if (message.Data is null)
            return;

        var symbol = Exchange.SymbolStorage[message.Args.InstrumentId, SymbolType];
        if (symbol == null)
            return;

        var actionValue = BitgetMarketDataProviderHelper.ExtractActionValue(payload);
        foreach (var item in message.Data)
        {
            var orderBookUpdate = item.ToOrderBookUpdate(symbol);
            if (orderBookUpdate == null)
                return;
            
            if (actionValue.StartsWith(BitgetConsts.SnapshotActionBytes))
            {
                symbol.OrderBook.RestartProcess(false);
                orderBookUpdate.IsSnapshot = true;
                symbol.OnForceOrderBookUpdate(orderBookUpdate);
            }
            else
            {
                symbol.OnOrderBookUpdate(orderBookUpdate);

                // The receive time shifted by the TimeSyncer offset estimates the exchange's
                // current time, and subtracting the entry's timestamp gives latency. Only positive
                // values count, and snapshots are never measured. The first sample for a symbol
                // only stamps LastPingUIUpdate. The symbol warms up 5000 ms later, and then UI
                // pings go out at most every 300 ms. Example: first sample at 10,000, warmed up at
                // the first sample at or after 15,000, and the next sample sends at once because
                // the stamp is still 10,000.
                if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
                {
                    var estimatedExchangeTimeMs = localTimestampMs + TimeSyncer.OffsetMs;
                    var latencyMs = estimatedExchangeTimeMs - item.Timestamp;
                    if (latencyMs > 0)
                    {
                        PingHandler.AddMarketSample(symbol, latencyMs);
                        if (symbol.IsPingWarmedUp)
                        {
                            if (localTimestampMs - symbol.LastPingUIUpdate >= 300)
                            {
                                TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                                symbol.LastPingUIUpdate = localTimestampMs;
                            }
                        }
                        else if (localTimestampMs - symbol.LastPingUIUpdate >= 5000)
                        {
                            if (symbol.LastPingUIUpdate == 0)
                            {
                                symbol.LastPingUIUpdate = localTimestampMs;
                                // continue moves on to the next entry of the same frame without
                                // marking the symbol warmed up.
                                continue;
                            }

                            symbol.IsPingWarmedUp = true;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Snapshot trade frames are skipped by checking the raw action bytes before any
    /// deserialization. Ticks are pushed from the last array entry to the first. A frame for an
    /// unknown symbol is logged with its first trade.
    /// </summary>
    private void NormalizeTradeBuffer(ReadOnlySpan<byte> payload)
    {
        var actionValue = BitgetMarketDataProviderHelper.ExtractActionValue(payload);
        if (actionValue.StartsWith(BitgetConsts.SnapshotActionBytes))
            return;

        var message = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetTradeMessage[]>>(payload);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, new[] { "BitgetSpotTradeMessage", Encoding.UTF8.GetString(payload) }, null);
            return;
        }

        var data = message.Data;
        if (data == null || data.Length == 0)
            return;

        var symbol = Exchange.SymbolStorage[message.Args.InstrumentId, SymbolType];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, [Exchange.Type, message.Data.FirstOrDefault()], null);
            return;
        }

        for (var i = data.Length - 1; i >= 0; i--)
        {
            var tick = BitgetTradeMapper.ToTick(data[i], symbol);
            symbol.OnTickUpdate(tick);
        }
    }

    /// <summary>
    /// Each ticker entry names its own symbol, so entries are looked up one by one and unknown
    /// symbols are skipped. Entries the mapper cannot convert produce no update.
    /// NormalizeMessageBuffer calls this only when the throttle lets the frame through.
    /// </summary>
    private void NormalizeTickersBuffer(ReadOnlySpan<byte> payload)
    {
        var message = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketDataMessage<BitgetSpotTickerMessage[]>>(payload);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, new[] { "BitgetSpotTickerMessage", Encoding.UTF8.GetString(payload) }, null);
            return;
        }

        if (message.Data is null)
            return;

        foreach (var item in message.Data)
        {
            var symbol = Exchange.SymbolStorage[item.Symbol, SymbolType];
            if (symbol == null)
                continue;

            var p = BitgetTradeMapper.ToTicker(item, Exchange, SymbolType);
            if (p.HasValue)
                symbol.OnTickersUpdate(p.Value);
        }
    }

    /// <summary>
    /// Keeps at most one loop: a running loop is stopped before a new token source is made. Every
    /// 20 seconds the loop calls GetServerTimeAsync, which feeds TimeSyncer with new samples.
    /// Cancelling the delay ends the loop.
    /// </summary>
    private async Task StartKeepAlivePingingLoop()
    {
        if (_pingTask is not null && !_pingTask.IsCompleted)
            await StopPingingLoop().ConfigureAwait(false);

        _pingCts = new CancellationTokenSource();

        // The token is copied into a local so the loop keeps its own token after StopPingingLoop
        // sets _pingCts to null.
        var pingTokenSource = _pingCts.Token;
        _pingTask = Task.Run(async () =>
        {
            while (!pingTokenSource.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(20), pingTokenSource).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                await GetServerTimeAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Cancels and disposes the token source, then waits at most one second for the loop to finish.
    /// The task reference is dropped either way, and its outcome is not observed.
    /// </summary>
    private async Task StopPingingLoop()
    {
        if (_pingCts is not null && !_pingCts.IsCancellationRequested)
        {
            await _pingCts.CancelAsync().ConfigureAwait(false);
            _pingCts.Dispose();
            _pingCts = null;
        }

        if (_pingTask is not null)
        {
            _ = await Task.WhenAny(_pingTask, Task.Delay(1000)).ConfigureAwait(false);
            _pingTask = null;
        }
    }

    /// <summary>
    /// Listing frames ignore the socket and the receive time.
    /// </summary>
    private void OnListingMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        NormalizeListingBuffer(data);
    }
    

    private void OnMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        NormalizeMessageBuffer(data, receivedAtMs);
    }

    /// <summary>
    /// Routes a frame by the channel-name prefix read from the raw bytes: order book, trades, or
    /// tickers after the throttle check. Frames with no channel name or another channel are
    /// ignored. Any exception is logged with the payload as text, so none escapes to the socket
    /// callback.
    /// </summary>
    private void NormalizeMessageBuffer(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            var channelName = BitgetMarketDataProviderHelper.ExtractChannelName(data);
            if (channelName.IsEmpty)
                return;

            if (channelName.StartsWith(BitgetConsts.OrderBookChannelNameBytes))
                NormalizeOrderBookBuffer(data, receivedAtMs);
            else if (channelName.StartsWith(BitgetConsts.TradeChannelNameBytes))
                NormalizeTradeBuffer(data);
            else if (channelName.StartsWith(BitgetConsts.TickerChannelNameBytes))
            {
                if (_tickerThrottle.ShouldHandle(data, receivedAtMs))
                    NormalizeTickersBuffer(data);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
        }
    }

    /// <summary>
    /// On a listing socket, any non-snapshot trade frame for a stored symbol means it has started
    /// trading. Its listing subscription is dropped, and a copy of the symbol with status Trading
    /// is written to storage in Modify mode. Snapshot frames are skipped so they do not count as
    /// trading, and unknown symbols are ignored.
    /// </summary>
    private void NormalizeListingBuffer(ReadOnlySpan<byte> data)
    {
        try
        {
            var channelName = BitgetMarketDataProviderHelper.ExtractChannelName(data);
            if (channelName.IsEmpty)
                return;

            var actionValue = BitgetMarketDataProviderHelper.ExtractActionValue(data);
            if (actionValue.StartsWith(BitgetConsts.SnapshotActionBytes))
                return;

            var message = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetTradeMessage[]>>(data);
            if (message == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, new[] { "BitgetSpotTradeMessage", Encoding.UTF8.GetString(data) }, null);
                return;
            }

            var symbol = Exchange.SymbolStorage[message.Args.InstrumentId, SymbolType];
            if (symbol != null)
            {
                UnsubscribeListing(symbol);

                var newSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(newSymbol);
                newSymbol.Status = TradeStatus.Trading;
                Storage.AddRange([newSymbol], SymbolType, SymbolsStorageInsertMode.Modify);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
        }
    }

    /// <summary>
    /// Each symbol gets one combined socket, found by an OwnerHash equal to its hash code. Every
    /// flag in the requested type becomes its own subscribe request unless the socket already has
    /// that flag. A new socket attaches HandleSocketStatusChanged and connects with the requests,
    /// while an existing one just subscribes. Returns true whenever Status is Connected, even if
    /// nothing new was requested.
    /// </summary>
    private Task<bool> SubscribeAsync(Symbol symbol, SubscriptionParams subscriptionParams,
        ExchangeWebSocket.OnMessageReceivedEventHandler handler)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [subscriptionParams.Type, Type, SymbolType], null);
            return Task.FromResult(false);
        }

        var isNewSocket = false;
        CombinedWebSocketWrapper socket;
        var requests = new List<ISocketRequest>();

        using (_socketLock.EnterScope())
        {
            var symbolHash = symbol.GetHashCode();
            socket = _combinedSockets.Find(item => item.OwnerHash == symbolHash);
            if (socket is null)
            {
                socket = new CombinedWebSocketWrapper(symbolHash, null, BitgetConsts.GetPeriodicPingArgs());
                socket.StatusChanged += HandleSocketStatusChanged;
                isNewSocket = true;
                _combinedSockets.Add(socket);
            }

            foreach (var subType in subscriptionParams.Type.GetUniqueFlags())
            {
                if (socket.IsSubscribed(subType))
                    continue;

                var args = BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(subType, subscriptionParams));
                requests.Add(new BitgetSocketRequest("subscribe", args));
            }

            if (isNewSocket)
                socket.Connect(BitgetConsts.SocketPublicUrl, requests, Proxy, handler);
            else
                socket.Subscribe(requests);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Sends an unsubscribe only for flags whose IsUnsubscribed returns true. When the socket has
    /// no subscription left, it is detached from HandleSocketStatusChanged, disconnected, disposed
    /// and removed. Returns false only when the symbol has no combined socket.
    /// </summary>
    private bool Unsubscribe(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        using (_socketLock.EnterScope())
        {
            var symbolHash = symbol.GetHashCode();
            var socket = _combinedSockets.Find(item => item.OwnerHash == symbolHash);
            if (socket is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, [symbol, subscriptionParams.Type], null);
                return false;
            }

            foreach (var subType in subscriptionParams.Type.GetUniqueFlags())
            {
                if (!socket.IsUnsubscribed(subType))
                    continue;

                var args = BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(subType, subscriptionParams));
                var request = new BitgetSocketRequest("unsubscribe", args);
                socket.Unsubscribe(request);
            }

            if (!socket.HasSubscription)
            {
                socket.StatusChanged -= HandleSocketStatusChanged;
                socket.Disconnect();
                socket.Dispose();
                _combinedSockets.Remove(socket);
            }
        }
        
        return true;
    }

    /// <summary>
    /// Forwards with the socket as sender, so listeners can tell which combined socket changed.
    /// </summary>
    private void HandleSocketStatusChanged(object sender, ConnectionStatus status)
    {
        OnSocketStatusChanged?.Invoke(sender, status);
    }

    /// <summary>
    /// Builds the REST client from the injected handler and the current Proxy. ConnectAsync calls
    /// this on every connect, and failures reach ConnectAsync's catch blocks.
    /// </summary>
    private BitgetRestService CreateRestService()
    {
        try
        {
            return new(
                HttpUtility.Create(_httpMessageHandler, Proxy, null), BitgetConsts.DefaultBaseRESTUrl,
                Proxy != null || _httpMessageHandler != null);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Only combined sockets were attached to HandleSocketStatusChanged, so only they detach here.
    /// The disconnect is awaited before Dispose.
    /// </summary>
    private async Task DisconnectAndDisposeSocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        if (unsubscribeStatusChanged)
            webSocket.StatusChanged -= HandleSocketStatusChanged;

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);

        webSocket.Dispose();
    }
}

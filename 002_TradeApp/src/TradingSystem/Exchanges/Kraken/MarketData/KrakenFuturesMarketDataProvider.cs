/*
 * Supplies market data for Kraken futures symbols over REST and websockets, on behalf of an
 * exchange whose symbol storage it reads and updates. ConnectAsync must run first: it builds the
 * REST service, checks server time, loads symbols when needed, marks the provider Connected and
 * starts a 20-second server-time loop, and every subscribe method refuses to work until then.
 * Subscriptions are spread over three lists of websocket wrappers guarded by one lock: watchlist
 * ticker sockets and listing trade sockets, each batched up to 100 symbols per socket, and one
 * combined socket per symbol for order book and other per-symbol feeds. Incoming socket frames are
 * routed by their feed name to handlers that deserialize them and push updates into the matching
 * Symbol, while kline, tick and symbol requests go through the REST service.
 */
using EnumsNET;
using TradeApp.Models.TradingSystem.Exchanges.Kraken;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Futures;
using TradeApp.TradingSystem.Trading;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Core.Utils;
using TradeApp.Core.Configuration.Contexts;
using Braroro.Enums;
using System.Security.Cryptography;
using System.Text;
using TradeApp.Core;
using TradeApp.Models.Notification;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Kraken.MarketData;

/// <summary>
/// Class providing market data access for the exchange using Futures API
/// </summary>
sealed internal class KrakenFuturesMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// List of websocket wrappers containing tick subscriptions.
    /// Each wrapper has limited symbol list size.
    /// </summary>
    readonly List<WatchlistWebSocketWrapper> _watchlistWrapperList = [];

    /// <summary>
    /// List of websocket wrappers containing order book subscriptions.
    /// Each wrapper has limited symbol list size.
    /// </summary>
    readonly List<CombinedWebSocketWrapper> _combinedWrapperList = [];

    /// <summary>
    /// List of websocket wrappers containing listing subscriptions.
    /// Each wrapper has limited symbol list size.
    /// </summary>
    readonly List<ListingWebSocketWrapper> _listingWrapperList = [];

    /// <summary>
    /// Websocket wrapper list lock object.
    /// </summary>
    readonly Lock LOCKER = new();

    /// <summary>
    /// Event of successful socket connection
    /// </summary>
    public event EventHandler? OnConnect;

    /// <summary>
    /// Event of successful socket disconnection
    /// </summary>
    public event EventHandler? OnDisconnect;

    /// <summary>
    /// Event of market data connection status change
    /// </summary>
    public event EventHandler<ConnectionStatus>? OnStatusChanged;

    /// <summary>
    /// Event of websocket connection status change
    /// </summary>
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    /// <summary>
    /// Connection timeout in ms
    /// </summary>
    readonly int connectTimeout = 100;

    /// <summary>
    /// Rest client of the exchange
    /// </summary>
    KrakenRestService? service;

    /// <summary>
    /// Market data connection status
    /// </summary>
    ConnectionStatus status = ConnectionStatus.Disconnected;

    /// <summary>
    /// Cancellation token source used to stop the server time loop
    /// </summary>
    CancellationTokenSource? serverTimeLoop;

    /// <summary>
    /// Task of getting server time periodically
    /// </summary>
    Task? serverTimeTask;

    /// <summary>
    /// Indicates that symbols have already been retrieved
    /// </summary>
    bool serverTimeAlreadyRetrieved = false;

    /// <summary>
    /// Handler to enable/disable exchange proxy
    /// </summary>
    readonly HttpMessageHandler? _handler;

    /// <summary>
    /// Class constructor
    /// </summary>
    /// <param name="type">Market data type</param>
    /// <param name="exchange">Exchange</param>
    /// <param name="handler">Handler to enable/disable exchange proxy</param>
    public KrakenFuturesMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null)
    {
        // Credential starts null because every REST call here goes through SendPublicAsync.
        Type = type;
        Exchange = exchange;
        Credential = null;
        // The handler is only passed on to HttpUtility.Create when ConnectAsync builds the REST
        // service; a non-null handler also sets the service's third constructor argument.
        _handler = handler;
    }

    /// <summary>
    /// Connected exchange
    /// </summary>
    public IExchange Exchange { get; private set; }

    /// <summary>
    /// Connected exchange proxy
    /// </summary>
    public ExchangeProxy? Proxy { get { return Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null; } }

    /// <summary>
    /// Server time of exchange
    /// </summary>
    public ServerTimeSyncer TimeSyncer { get { return _serverTimeSyncer; } }

    /// <summary>
    /// Credentials
    /// </summary>
    public ExchangeCredential? Credential { get; set; }

    /// <summary>
    /// Symbol storage
    /// </summary>
    public ExchangeSymbolStorage Storage
    {
        get
        {
            // Storage is read from the exchange on every access, so symbol lookups follow whatever
            // storage the exchange holds at the time.
            return Exchange.SymbolStorage;
        }
    }

    /// <summary>
    /// Indicates whether the kline is closed
    /// </summary>
    public bool KlinesHasCloseState
    {
        // Reporting false means no kline from this provider is ever flagged as closed.
        get { return false; }
    }

    /// <summary>
    /// Indicates that 1m candles are cached
    /// </summary>
    public bool CacheSavingEnabled
    {
        get { return true; }
    }

    /// <summary>
    /// Indicates whether the order book shows closed positions
    /// </summary>
    public bool HasCombinedDepth
    {
        get { return false; }
    }

    /// <summary>
    /// Default asset for portfolio
    /// </summary>
    public string DefaultAsset
    {
        get { return "USD"; }
    }

    /// <summary>
    /// Market data connection status
    /// </summary>
    public ConnectionStatus Status
    {
        // Reads the backing field directly, so reading it never raises OnStatusChanged.
        get { return status; }
        private set
        {
            // Assigning the same value is ignored, so OnStatusChanged fires only on real
            // transitions; ConnectAsync setting Disconnected twice in a row raises a single event.
            if (status == value)
                return;

            status = value;
            OnStatusChanged?.Invoke(this, status);
        }
    }

    /// <summary>
    /// Short market data connection status
    /// </summary>
    public ExchangeStatus ShortStatus
    {
        get
        {
            // Maps the detailed status onto three coarse states: None, Disconnected and Disposed
            // count as Disconnected, the three transitional states count as InProgress, and any
            // status not listed throws InvalidOperationException.
            return Status switch
            {
                ConnectionStatus.None => ExchangeStatus.Disconnected,
                ConnectionStatus.Disconnected => ExchangeStatus.Disconnected,
                ConnectionStatus.Disposed => ExchangeStatus.Disconnected,
                ConnectionStatus.Connected => ExchangeStatus.Connected,
                ConnectionStatus.Connecting => ExchangeStatus.InProgress,
                ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
                ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
                _ => throw new InvalidOperationException($"Unsupported connection status: {Status}"),
            };
        }
    }

    /// <summary>
    /// Set once in the constructor and reported in log entries alongside the symbol type.
    /// </summary>
    public MarketDataProviderType Type { get; }

    /// <summary>
    /// Every storage lookup, symbol filter and log call here passes this value, so this provider
    /// only ever handles Future symbols.
    /// </summary>
    static SymbolType SymbolType { get { return SymbolType.Future; } }

    /// <summary>
    /// Maximum number of symbol subscriptions in one socket
    /// </summary>
    public int MaxSymbolSubscribedCount { get { return 100; } }

    /// <summary>
    /// Indicates whether the exchange connection has been lost under suspicious circumstances
    /// </summary>
    public bool IsBanned { get; set; }

    /// <summary>
    /// Time syncer
    /// </summary>
    readonly ServerTimeSyncer _serverTimeSyncer = new();

    /// <summary>
    /// Market provider used by the exchange
    /// </summary>
    /// <param name="type">Symbol type</param>
    public IMarketDataProvider this[SymbolType type] { get { return Exchange.MarketDataProvider[type]; } }

    /// <summary>
    /// https://docs.kraken.com/api/docs/guides/futures-rest#candles
    /// </summary>
    public int StartDayTimeframe(Symbol symbol)
    {
        return 0;
    }

    /// <summary>
    /// https://docs.kraken.com/api/docs/guides/futures-rest#candles
    /// </summary>
    public long StartWeekTimeframe(Symbol symbol)
    {
        return 345600;
    }

    /// <summary>
    /// Maximum number of klines allowed per request
    /// </summary>
    public int KlinesCountLimit(KlineIntervalType interval)
    {
        // The same value is sent as the "count" parameter of every kline request, and it is the
        // per-slice limit for every interval except day, week and month.
        return 720;
    }

    /// <summary>
    /// Number of klines covered by one request period
    /// </summary>
    int KlinesIterationLimit(KlineIntervalType interval)
    {
        // Sets how many klines one request slice spans; for example OneDay gives 300, so a slice
        // spans 300 days, while intervals not listed fall back to 720 from KlinesCountLimit.
        return interval switch
        {
            KlineIntervalType.OneDay => 300,
            KlineIntervalType.OneWeek => 100,
            KlineIntervalType.OneMonth => 100,
            _ => KlinesCountLimit(interval),
        };
    }

    /// <summary>
    /// Market data for the exchange is getting
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // The property is copied once so both checks test the same value; a provider that is
        // already Connected or Disabled returns false without touching the service.
        var status = Status;
        if (status == ConnectionStatus.Connected || status == ConnectionStatus.Disabled)
            return false;

        // Setting Connecting raises OnStatusChanged before any network call, so listeners see the
        // attempt even if it fails right away.
        Status = ConnectionStatus.Connecting;

        try
        {
            // Any service left from an earlier connection is disposed before a new one replaces
            // it, so reconnecting never keeps two HTTP clients alive.
            service?.Dispose();

            service = CreateService();

            // The server-time call also serves as a reachability test: a null result means the
            // service was disposed or the request failed, and the connection is abandoned as
            // Disconnected.
            var serverTime = await GetServerTimeAsync().ConfigureAwait(false);
            if (serverTime == null)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // Symbols are fetched over REST only when they did not come from gRPC and only on the
            // first successful connect; after that the flag skips this step on every reconnect.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !serverTimeAlreadyRetrieved)
            {
                if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false))
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }

                // The flag is set only after the symbol fetch succeeds, so a failed fetch is
                // retried on the next ConnectAsync.
                serverTimeAlreadyRetrieved = true;
            }

            // Status must be Connected before SubscribeListing below, because SubscribeListing and
            // the other subscribe methods refuse to run in any other state.
            Status = ConnectionStatus.Connected;

            // Awaiting this only starts the background loop; it returns once the loop task is
            // scheduled, not when the loop ends.
            await PeriodicServerTimeAsync().ConfigureAwait(false);

            OnConnect?.Invoke(this, EventArgs.Empty);

            // Symbols still in PreTrading are watched on the trade feed so that
            // OnListingTradeMessageReceived can switch them to Trading when their first trade
            // arrives.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));

            // If the symbols manager is not yet Connected, symbols are requested again; when that
            // fails the method returns false, but Status has already been set to Connected and
            // stays so.
            if (TradingCore.SymbolsManager.State != ConnectionStatus.Connected && !await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false))
                return false;
        }
        catch (DefaultRestException ex)
        {
            // REST errors are handed to the exception's own processing with the exchange and
            // symbol type before the provider falls back to Disconnected.
            ex.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure, including one raised while building the service, is logged and
            // leaves the provider Disconnected.
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: ex);
            Status = ConnectionStatus.Disconnected;
            return false;
        }

        return true;

        // Builds the HTTP client from the optional handler and the proxy, which is only non-null
        // when the exchange proxies all traffic; construction errors are rethrown so the catch
        // blocks of ConnectAsync handle them.
        KrakenRestService CreateService()
        {
            try
            {
                var httpClient = HttpUtility.Create(_handler, Proxy);
                // The third argument is true whenever a proxy or a custom handler is in use.
                var service = new KrakenRestService(httpClient, KrakenConsts.DefaultFuturesRESTUrl, Proxy != null || _handler != null);
                return service;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Periodic server request
    /// </summary>
    async Task PeriodicServerTimeAsync()
    {
        // After a reconnect restart checking server time
        if (serverTimeTask != null && !serverTimeTask.IsCompleted)
            await StopPeriodicServerTimeAsync().ConfigureAwait(false);

        // A fresh token source is created for every loop, so a source cancelled by
        // StopPeriodicServerTimeAsync is never reused.
        serverTimeLoop = new CancellationTokenSource();
        var ct = serverTimeLoop.Token;
        // The loop waits 20 seconds before each request, so the first periodic call happens 20
        // seconds after connecting; GetServerTimeAsync catches its own errors, so a failed request
        // never ends the loop.
        serverTimeTask = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token during the delay throws TaskCanceledException, which
                    // ends the loop at once instead of waiting out the rest of the 20 seconds.
                    await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException) { break; }

                // The result is discarded; the call is made for its side effect of feeding
                // TimeSyncer with latency and offset samples.
                await GetServerTimeAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Stopping the periodic server request
    /// </summary>
    async Task StopPeriodicServerTimeAsync()
    {
        // Cancelling only when not already cancelled makes repeated calls harmless; the source is
        // disposed and cleared so PeriodicServerTimeAsync will build a new one.
        if (serverTimeLoop != null && !serverTimeLoop.IsCancellationRequested)
        {
            await serverTimeLoop.CancelAsync().ConfigureAwait(false);
            serverTimeLoop?.Dispose();
            serverTimeLoop = null;
        }

        if (serverTimeTask != null)
        {
            // Waits at most one second for the loop to notice cancellation; if a server-time
            // request is still in flight, the task is dropped after that second and finishes on
            // its own.
            await Task.WhenAny(serverTimeTask, Task.Delay(1000)).ConfigureAwait(false);
            serverTimeTask = null;
        }
    }

    /// <summary>
    /// Market data for the exchange was lost
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        // Only an exact Disconnected status short-circuits; a provider that is Connecting or
        // Connected goes through the full teardown.
        if (Status == ConnectionStatus.Disconnected)
            return false;

        Status = ConnectionStatus.Disconnecting;

        try
        {
            // The time loop stops first so it makes no more REST calls on a service that is about
            // to be disposed.
            await StopPeriodicServerTimeAsync().ConfigureAwait(false);

            // Sockets are closed before the lists are cleared, because UnsubscribeAllAsync works
            // from copies of these lists.
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // Clearing under the lock keeps subscribe and unsubscribe calls from other threads
            // from seeing half-emptied lists.
            lock (LOCKER)
            {
                _combinedWrapperList.Clear();
                _watchlistWrapperList.Clear();
                _listingWrapperList.Clear();
            }

            service?.Dispose();
        }
        catch (Exception ex)
        {
            // On failure the method returns before the final status change, so Status stays
            // Disconnecting and OnDisconnect is not raised.
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, SymbolType, Type, exception: ex);
            return false;
        }
        // Disconnected is set only after teardown has finished, and OnDisconnect follows the
        // OnStatusChanged event that this assignment raises.
        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);

        return true;
    }

    /// <summary>
    /// Unsubscription from all sockets for the exchange
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        // Copies of the three lists are taken under the lock and the sockets are then closed
        // outside it, because the closes are awaited and awaiting is not allowed while a lock
        // scope is held.
        List<BaseWebSocketWrapper> combinedList;
        List<BaseWebSocketWrapper> watchlistList;
        List<BaseWebSocketWrapper> listingList;
        using (LOCKER.EnterScope())
        {
            combinedList = new List<BaseWebSocketWrapper>(_combinedWrapperList);
            watchlistList = new List<BaseWebSocketWrapper>(_watchlistWrapperList);
            listingList = new List<BaseWebSocketWrapper>(_listingWrapperList);
        }

        // All sockets close concurrently; only combined wrappers are passed true, since
        // TrySubscribeAsync is the only place that attaches OnWebSocketStatusChanged.
        await Task.WhenAll(combinedList.Select((item) => CloseWebSocketAsync(item, true))
            .Concat(watchlistList.Select((item) => CloseWebSocketAsync(item, false)))
            .Concat(listingList.Select((item) => CloseWebSocketAsync(item, false)))
            .ToList()).ConfigureAwait(false);

        // The method returns false once every close has completed.
        return false;
    }

    /// <summary>
    /// Disconnecting and disposing a websocket wrapper
    /// </summary>
    async Task CloseWebSocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        // Detaching the handler first keeps the disconnect itself from being reported through
        // OnSocketStatusChanged.
        if (unsubscribeStatusChanged)
            webSocket.StatusChanged -= OnWebSocketStatusChanged;

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        // Disposal follows the awaited disconnect, so the wrapper is never disposed while its
        // socket is still closing.
        webSocket.Dispose();
    }

    /// <summary>
    /// Disposing the provider is the same as disconnecting it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Intentionally empty: this provider keeps nothing in the exchange database.
    /// </summary>
    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
    }

    /// <summary>
    /// Intentionally empty, matching SaveToDB: nothing is restored from the database.
    /// </summary>
    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
    }

    #region Subscribe/Unsubscribe
    /// <summary>
    /// Top-of-Order-Book Stream
    /// Subscribe to watchlist.
    /// docs: https://docs.kraken.com/api/docs/futures-api/websocket/ticker
    /// </summary>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // Subscriptions made before ConnectAsync completes are logged and dropped, not queued.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type, SymbolType);
            return;
        }

        // The buffer collects symbols that are not yet subscribed and is flushed to a new socket
        // every time it reaches MaxSymbolSubscribedCount, which is 100.
        var symbolBuffer = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);
        using (LOCKER.EnterScope())
        {
            // For example, 250 new symbols open two new sockets of 100 each inside this loop, and
            // the last 50 are handled by the remainder block below.
            foreach (var symbol in symbols)
            {
                // Symbols are tracked in wrappers by their hash code, so the same hash is used for
                // lookup, subscription and later unsubscription.
                var hash = symbol.GetHashCode();
                var wrapper = _watchlistWrapperList.Find(x => x.Contains(hash));
                // A symbol is skipped only when a wrapper already holds it and IsSubscribed
                // returns true for it.
                if (wrapper != null && wrapper.IsSubscribed(hash))
                    continue;

                var args = new WatchlistSocketSubscriptionArgs(hash, symbol);
                symbolBuffer.Add(args);

                if (symbolBuffer.Count < MaxSymbolSubscribedCount)
                    continue;

                var subType = KrakenMarketDataProviderHelper.GetFuturesSubscriptionFeed(SubscriptionType.Tickers);
                // One subscribe request carries every buffered symbol name, so a full batch of 100
                // costs a single message.
                var request = CreateFuturesSocketRequest("subscribe", subType, symbolBuffer.Select(x => ((Symbol)x.Args).Name).ToList());

                // A full batch always goes to a new socket, which opens with the batch's
                // subscription request plus the heartbeat request.
                wrapper = new WatchlistWebSocketWrapper(null);
                _watchlistWrapperList.Add(wrapper);
                wrapper.Connect(
                    KrakenConsts.FuturesMarketDataStreamUrl,
                    [request, CreateFuturesHeartbeatRequest()],
                    symbolBuffer.Select((x) => x.SymbolHash),
                    Proxy,
                    OnFuturesMessageReceived,
                    connectTimeout
                );
                // The buffer is cleared after each flush so the next 100 symbols start a new
                // batch.
                symbolBuffer.Clear();
            }

            // The remainder, fewer than 100 symbols, is first offered to an existing socket.
            if (symbolBuffer.Count > 0)
            {
                var subType = KrakenMarketDataProviderHelper.GetFuturesSubscriptionFeed(SubscriptionType.Tickers);
                var request = CreateFuturesSocketRequest("subscribe", subType, symbolBuffer.Select(x => ((Symbol)x.Args).Name).ToList());

                var wrapper = _watchlistWrapperList.Find(x =>
                {
                    // Only sockets that are Connected or Connecting and that can take the whole
                    // remainder without going over the 100 limit qualify; in the 250-symbol
                    // example the 50 left over fit into a socket only if its SubscriptionsCount
                    // plus 50 is at most 100.
                    if (x.WebSocket != null && (x.WebSocket.Status == ConnectionStatus.Connected || x.WebSocket.Status == ConnectionStatus.Connecting))
                        return x.SubscriptionsCount + symbolBuffer.Count <= MaxSymbolSubscribedCount;
                    return false;
                });

                // With no socket that fits, the remainder opens its own socket with the same
                // subscribe-plus-heartbeat requests as a full batch.
                if (wrapper == null)
                {
                    wrapper = new WatchlistWebSocketWrapper(null);
                    _watchlistWrapperList.Add(wrapper);
                    wrapper.Connect(
                        KrakenConsts.FuturesMarketDataStreamUrl,
                        [request, CreateFuturesHeartbeatRequest()],
                        symbolBuffer.Select((x) => x.SymbolHash),
                        Proxy,
                        OnFuturesMessageReceived,
                        connectTimeout
                    );
                    // Returning here skips the Subscribe call below, since the new socket already
                    // sends the request when it connects.
                    return;
                }
                else
                {
                    foreach (var item in symbolBuffer)
                        wrapper.IsSubscribed(item.SymbolHash);
                }
                // An existing socket receives the remainder as one extra subscribe message.
                wrapper.Subscribe(request);
            }
        }
    }

    /// <summary>
    /// Unsubscribe from watchlist.
    /// docs: https://docs.kraken.com/api/docs/futures-api/websocket/ticker
    /// </summary>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        using (LOCKER.EnterScope())
        {
            // Symbols to drop are grouped by the wrapper that holds them, so each socket gets one
            // unsubscribe message however many of its symbols are removed.
            var dict = new Dictionary<WatchlistWebSocketWrapper, List<Symbol>>(_watchlistWrapperList.Count);
            foreach (var symbol in symbols)
            {
                var hash = symbol.GetHashCode();
                foreach (var wrapper in _watchlistWrapperList)
                {
                    // Only the first wrapper that contains the hash is considered; the inner loop
                    // breaks after it whether or not the symbol was queued.
                    if (!wrapper.Contains(hash))
                        continue;

                    // When IsUnsubscribed returns false the symbol is left out of every request.
                    if (!wrapper.IsUnsubscribed(hash))
                        break;

                    List<Symbol>? channel;
                    if (!dict.TryGetValue(wrapper, out channel))
                    {
                        channel = new List<Symbol>(MaxSymbolSubscribedCount);
                        dict.Add(wrapper, channel);
                    }
                    channel.Add(symbol);
                    break;
                }
            }

            foreach (var pair in dict)
            {
                var subType = KrakenMarketDataProviderHelper.GetFuturesSubscriptionFeed(SubscriptionType.Tickers);
                // The feed name is the same ticker feed used by SubscribeWatchlist, so each
                // unsubscribe matches its subscribe.
                var request = CreateFuturesSocketRequest("unsubscribe", subType, pair.Value.Select(x => x.Name).ToList());

                pair.Key.Unsubscribe(request);

                // A wrapper left with no subscriptions is disconnected, removed from the list and
                // disposed, so idle sockets do not stay open.
                if (pair.Key.SubscriptionsCount == 0)
                {
                    pair.Key.Disconnect();
                    _watchlistWrapperList.Remove(pair.Key);
                    pair.Key.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Subscribe to updated order book and/or market data
    /// </summary>
    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // hasOrderBook starts as whether order book data was requested and is cleared below if the
        // symbol already has it, so it ends up true only for a new order book subscription.
        var hasOrderBook = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);
        if (hasOrderBook)
        {
            using (LOCKER.EnterScope())
            {
                // Combined wrappers are owned by one symbol each, so only the wrapper whose
                // OwnerHash matches this symbol is checked.
                foreach (var item in _combinedWrapperList)
                {
                    if (item.OwnerHash != symbol.GetHashCode())
                        continue;

                    if (item.Contains(SubscriptionType.OrderBook))
                    {
                        hasOrderBook = false;
                        break;
                    }
                }
            }
        }

        // The lock is released before this call because TrySubscribeAsync takes the same lock
        // itself.
        var result = await TrySubscribeAsync(symbol, subscriptionParams, OnFuturesMessageReceived).ConfigureAwait(false);

        // Launch the update retrieval task for the order book. It will send an update even if subscription fails.
        if (hasOrderBook || !symbol.OrderBook.IsProcessing)
            symbol.OrderBook.StartProcess();

        // The result reflects the subscription attempt only; order book processing may have been
        // started either way.
        return result;
    }

    /// <summary>
    /// Unsubscribe to updated order book and/or market data
    /// </summary>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // Unsubscribing runs first, then order book processing is stopped for the requested types
        // under the lock.
        var result = TryUnsubscribe(symbol, subscriptionParams);

        using (LOCKER.EnterScope())
        {
            BaseRootMarketDataProvider.StopOrderbook(_combinedWrapperList, symbol, subscriptionParams.Type);
        }

        // The work is synchronous; the result is only wrapped in a completed task.
        return Task.FromResult(result);
    }

    /// <summary>
    /// Listing Instruments Stream.
    /// docs: https://docs.kraken.com/api/docs/futures-api/websocket/trade
    /// </summary>
    public void SubscribeListing(List<Symbol> symbols)
    {
        // The log entry reports the tickers subscription type even though this method subscribes
        // to trades.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type, SymbolType);
            return;
        }

        // Batching and socket reuse follow SubscribeWatchlist exactly, but on the trade feed, in
        // the listing wrapper list and with OnListingMessageReceived as the message handler.
        var symbolBuffer = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);
        using (LOCKER.EnterScope())
        {
            foreach (var symbol in symbols)
            {
                var hash = symbol.GetHashCode();
                var wrapper = _listingWrapperList.Find(x => x.Contains(hash));
                if (wrapper != null && wrapper.IsSubscribed(hash))
                    continue;

                var args = new WatchlistSocketSubscriptionArgs(hash, symbol);
                symbolBuffer.Add(args);

                if (symbolBuffer.Count < MaxSymbolSubscribedCount)
                    continue;

                // The trade feed is used because a symbol's first trade is what
                // OnListingTradeMessageReceived treats as the start of trading.
                var subType = KrakenMarketDataProviderHelper.GetFuturesSubscriptionFeed(SubscriptionType.Trades);
                var request = CreateFuturesSocketRequest("subscribe", subType, symbolBuffer.Select(x => ((Symbol)x.Args).Name).ToList());

                wrapper = new ListingWebSocketWrapper(null);
                _listingWrapperList.Add(wrapper);
                wrapper.Connect(
                    KrakenConsts.FuturesMarketDataStreamUrl,
                    [request, CreateFuturesHeartbeatRequest()],
                    symbolBuffer.Select((x) => x.SymbolHash),
                    Proxy,
                    OnListingMessageReceived,
                    connectTimeout
                );
                symbolBuffer.Clear();
            }

            if (symbolBuffer.Count > 0)
            {
                var subType = KrakenMarketDataProviderHelper.GetFuturesSubscriptionFeed(SubscriptionType.Trades);
                var request = CreateFuturesSocketRequest("subscribe", subType, symbolBuffer.Select(x => ((Symbol)x.Args).Name).ToList());

                var wrapper = _listingWrapperList.Find(x =>
                {
                    if (x.WebSocket != null && (x.WebSocket.Status == ConnectionStatus.Connected || x.WebSocket.Status == ConnectionStatus.Connecting))
                        return x.SubscriptionsCount + symbolBuffer.Count <= MaxSymbolSubscribedCount;
                    return false;
                });

                if (wrapper == null)
                {
                    wrapper = new ListingWebSocketWrapper(null);
                    _listingWrapperList.Add(wrapper);
                    wrapper.Connect(
                        KrakenConsts.FuturesMarketDataStreamUrl,
                        [request, CreateFuturesHeartbeatRequest()],
                        symbolBuffer.Select((x) => x.SymbolHash),
                        Proxy,
                        OnListingMessageReceived,
                        connectTimeout
                    );
                    return;
                }
                else
                {
                    foreach (var item in symbolBuffer)
                        wrapper.IsSubscribed(item.SymbolHash);
                }
                wrapper.Subscribe(request);
            }
        }
    }

    /// <summary>
    /// Unsubscribe to listing.
    /// docs: https://docs.kraken.com/api/docs/futures-api/websocket/trade
    /// </summary>
    public void UnsubscribeListing(Symbol symbol)
    {
        using (LOCKER.EnterScope())
        {
            // Although it handles one symbol, it groups by wrapper like UnsubscribeWatchlist; the
            // dictionary ends up with at most one entry.
            var dict = new Dictionary<ListingWebSocketWrapper, List<Symbol>>(_listingWrapperList.Count);
            var hash = symbol.GetHashCode();
            foreach (var wrapper in _listingWrapperList)
            {
                if (!wrapper.Contains(hash))
                    continue;

                // The loop stops at the first wrapper holding the hash; if IsUnsubscribed returns
                // false nothing is sent.
                if (!wrapper.IsUnsubscribed(hash))
                    break;

                List<Symbol>? channel;
                if (!dict.TryGetValue(wrapper, out channel))
                {
                    channel = new List<Symbol>(MaxSymbolSubscribedCount);
                    dict.Add(wrapper, channel);
                }
                channel.Add(symbol);
                break;
            }

            foreach (var pair in dict)
            {
                var subType = KrakenMarketDataProviderHelper.GetFuturesSubscriptionFeed(SubscriptionType.Trades);
                var request = CreateFuturesSocketRequest("unsubscribe", subType, pair.Value.Select(x => x.Name).ToList());

                pair.Key.Unsubscribe(request);

                // Listing sockets with no subscriptions left are closed and disposed, the same
                // cleanup as watchlist sockets.
                if (pair.Key.SubscriptionsCount == 0)
                {
                    pair.Key.Disconnect();
                    _listingWrapperList.Remove(pair.Key);
                    pair.Key.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Resubscription to receiving the order book
    /// </summary>
    public Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        CombinedWebSocketWrapper? wrapper;
        using (LOCKER.EnterScope())
        {
            // Looks up the symbol's combined socket that carries an order book subscription;
            // without one there is nothing to resubscribe, and the miss is logged.
            wrapper = BaseRootMarketDataProvider.GetSocketBySubscription(_combinedWrapperList, symbol.GetHashCode(), new SubscriptionParams(SubscriptionType.OrderBook));
            if (wrapper == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, SubscriptionType.OrderBook);
                return Task.FromResult(false);
            }

            var subType = KrakenMarketDataProviderHelper.GetFuturesSubscriptionFeed(SubscriptionType.OrderBook);
            // An unsubscribe and a subscribe for the same order book feed and symbol are built as
            // a pair and handed to the wrapper together.
            var symbolSnapshotUnsubscribe = CreateFuturesSocketRequest("unsubscribe", subType, [symbol.Name]);
            var symbolSnapshotSubscribe = CreateFuturesSocketRequest("subscribe", subType, [symbol.Name]);
            return Task.FromResult(wrapper.ReSubscribe(symbolSnapshotUnsubscribe, symbolSnapshotSubscribe));
        }
    }

    /// <summary>
    /// Resubscription to receiving the order book
    /// </summary>
    public Task<bool> ResubscribeOrderBookAsync(SymbolType type)
    {
        //No need
        return Task.FromResult(false);
    }

    /// <summary>
    /// Resubscription to receiving the order book
    /// </summary>
    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
    {
        //No need
        return Task.FromResult(false);
    }

    /// <summary>
    /// Getting volume rounding information
    /// </summary>
    /// <returns>List of volume rounding information</returns>
    public List<DomDepthInfo>? GetDomDepthInfos(SymbolType type)
    {
        // Returning null means this provider supplies no depth-rounding table; the other two DOM
        // depth methods below also return null.
        return null;
    }

    /// <summary>
    /// Getting volume rounding information
    /// </summary>
    /// <returns>List of description strings</returns>
    public List<string>? GetDomDepthDescriptions(SymbolType type)
    {
        return null;
    }

    /// <summary>
    /// Getting volume rounding information
    /// </summary>
    /// <returns>Volume rounding information</returns>
    public DomDepthInfo? GetDomDepthInfo(Symbol symbol)
    {
        return null;
    }
    #endregion

    /// <summary>
    /// Getting klines
    /// </summary>
    public async Task<KlineData?> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[]?, bool>? asyncUpdateKlines)
    {
        // A null token becomes CancellationToken.None, so callers may pass null to mean "never
        // cancel".
        var token = cancellationToken ?? CancellationToken.None;
        // While banned the method returns an empty KlineData at once, without touching the
        // network.
        if (IsBanned)
            return new();

        token.ThrowIfCancellationRequested();

        // Slice length is the interval's numeric value times the slice limit times 1000, in the
        // same units as start and end, which are divided by 1000 before being sent; with a value
        // of 60 and the limit of 720, a slice spans 43,200,000.
        var intervalPeriod = (long)intervalType * KlinesIterationLimit(intervalType) * 1000;
        // Continuing that example, end minus start of 100,000,000 gives ceil(2.31) = 3 slices; an
        // empty or reversed range gives zero or fewer and returns no klines.
        var iterationsCount = (int)Math.Ceiling((decimal)(end - start) / intervalPeriod);
        if (iterationsCount <= 0)
            return new() { IntervalType = intervalType };

        // One completion source per slice lets every slice be fetched in parallel while the
        // results are still read back in a fixed order.
        var tasks = new TaskCompletionSource<Kline[]?>[iterationsCount];
        for (var i = 0; i < iterationsCount; i++)
            tasks[i] = new TaskCompletionSource<Kline[]?>(TaskCreationOptions.RunContinuationsAsynchronously);

        List<Kline> klines = new(4096);
        // A slice that comes back null is retried up to 10 more times in the loop below.
        var dirtyRetryMax = 10;
        var endDataArr = new Kline[iterationsCount][];

        for (var i = 0; i < iterationsCount; i++)
        {
            var localI = i;
            // In the example the slices cover [0, 43.2M], [43.2M, 86.4M] and [86.4M, 100M];
            // Math.Min keeps the last slice from passing end.
            var localStart = start + intervalPeriod * localI;
            var localEnd = Math.Min(end, localStart + intervalPeriod);
            // Each slice runs on the thread pool without being awaited; its outcome reaches the
            // caller only through its completion source.
            _ = Task.Run(async () =>
            {
                try
                {
                    var relationPeriodData = await RequestKlines(symbol, intervalType, localStart, localEnd, token).ConfigureAwait(false);
                    tasks[localI].TrySetResult(relationPeriodData);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation caused by the inner 15-second timeout rather than the
                    // caller's token counts as a failed slice, so it gets a null result and is
                    // retried.
                    if (!token.IsCancellationRequested)
                        tasks[localI].TrySetResult(null);
                    else
                        tasks[localI].TrySetCanceled(token);
                }
                catch
                {
                    // Any other exception also becomes null, so one bad slice never faults the
                    // whole request.
                    tasks[localI].TrySetResult(null);
                }
            });
        }

        try
        {
            // Slices are read from last to first, so asyncUpdateKlines receives the newest data
            // before older data.
            for (var i = iterationsCount - 1; i >= 0; i--)
            {
                token.ThrowIfCancellationRequested();

                // A slice marked cancelled makes this await throw OperationCanceledException,
                // which the catch below swallows.
                var data = await tasks[i].Task.ConfigureAwait(false);
                if (data == null)
                {
                    // The retries wait 100, 200, up to 1000 ms, about 5.5 seconds at most, and
                    // stop early if the provider becomes banned.
                    for (var r = 0; r < dirtyRetryMax && !IsBanned; r++)
                    {
                        token.ThrowIfCancellationRequested();

                        await Task.Delay(100 * (r + 1), token).ConfigureAwait(false);

                        // The slice bounds are recomputed here the same way as in the launch loop,
                        // so a retry asks for exactly the same range.
                        var localStart = start + intervalPeriod * i;
                        var localEnd = Math.Min(end, localStart + intervalPeriod);
                        data = await RequestKlines(symbol, intervalType, localStart, localEnd, token).ConfigureAwait(false);
                        if (data != null)
                            break;
                    }
                }

                // An empty array counts as success; only null is treated as a failure.
                if (data != null)
                {
                    endDataArr[i] = data;

                    // The false flag is passed with each slice as it arrives; the combined list is
                    // returned only at the end.
                    asyncUpdateKlines?.Invoke(data, false);
                    // Clearing the variable is done only after the slice is stored in endDataArr,
                    // which keeps the data for the final assembly.
                    data = null;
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
            // Runs even after cancellation or an error, so the caller gets every slice that did
            // arrive, joined in chronological order from first slice to last.
            for (var i = 0; i < iterationsCount; i++)
            {
                if (endDataArr[i] != null)
                    klines.AddRange(endDataArr[i]);
            }
        }

        // The returned KlineData holds the gathered klines even when some slices failed after all
        // retries.
        return new()
        {
            Klines = klines,
            IntervalType = intervalType,
        };

        // Fetches a single slice; it returns null for a disposed service, a cancellation, a REST
        // error or any other failure, and an empty array when the exchange returns no klines.
        async Task<Kline[]?> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken)
        {
            // A missing or disposed service returns null at once, so every slice fails fast after
            // DisconnectAsync.
            if (service?.IsDisposed ?? true)
                return null;

            try
            {
                // The app's interval type is converted to the futures API's resolution before
                // being formatted into the request path.
                var type = intervalType.ConvertToKrakenFuturesKlineIntervalType();

                // Do not pass null parameter
                var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    { "count", KlinesCountLimit(intervalType) },
                };

                // A zero bound is left out of the request rather than sent; start and end are
                // divided by 1000 before being sent.
                if (start != 0)
                    parameters.Add("from", start / 1000);

                if (end != 0)
                    parameters.Add("to", end / 1000);

                var linkedToken = cancellationToken ?? CancellationToken.None;
                // Each request gets its own 15-second limit, linked to the caller's token, so
                // either one cancels it.
                using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(linkedToken, ct.Token);

                var response = await service!.SendPublicAsync<KrakenFuturesKlines>(string.Format(TradeApp.Core.Utils.CultureInfoUtility.DefaultCultureInfo, KrakenConsts.GetFuturesKlinesUri, symbol.Name, type), HttpMethod.Get, linkedCts.Token, parameters).ConfigureAwait(false);
                // A successful response clears the banned flag, so the provider resumes requests
                // after a temporary failure.
                IsBanned = false;
                if (response.Klines.Length == 0)
                    return [];

                var index = 0;
                var localEndDataArr = new Kline[response.Klines.Length];
                foreach (var kline in response.Klines)
                {
                    // Each exchange candle is converted with the requested interval and stored at
                    // the same index.
                    localEndDataArr[index] = kline.ToKline(intervalType);
                    index += 1;
                }

                return localEndDataArr.ToArray();
            }
            catch (OperationCanceledException) { return null; }
            catch (DefaultRestException ex)
            {
                // REST errors go through the exception's own processing, whose extra result is
                // discarded.
                ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
                return null;
            }
            catch (Exception ex)
            {
                // Other errors are logged and fall through to the null return below.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType, "MarketData", exception: ex);
            }

            return null;
        }
    }

    /// <summary>
    /// Creating an order book instance for the exchange
    /// </summary>
    /// <returns>Order book instance</returns>
    public OrderBook CreateOrderBook(Symbol symbol)
    {
        // Each symbol gets its own order book instance of the Kraken futures type.
        return new KrakenFuturesOrderBook(symbol);
    }

    /// <summary>
    /// Getting symbols from the exchange
    /// </summary>
    /// <returns>List of symbols</returns>
    public async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // The field is copied to a local so a concurrent ConnectAsync replacing the service cannot
        // change it partway through this call.
        KrakenRestService? service = this.service;
        if (service?.IsDisposed ?? true)
            return [];

        try
        {
            // The timeout source is linked to the caller's token when one is given and cancels
            // itself after 120 seconds either way.
            using var serverTimeCts = cancellationTokenSource == null ?
                new CancellationTokenSource() :
                CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            serverTimeCts.CancelAfter(TimeSpan.FromSeconds(120));

            var symbols = await service.SendPublicAsync<KrakenFuturesSymbols>("/derivatives/api/v3/instruments", HttpMethod.Get, serverTimeCts.Token).ConfigureAwait(false);
            List<Symbol> dirtySymbols = [];

            // An unsuccessful response gives an empty list, the same as a missing service or an
            // exception.
            if (!symbols.Success)
                return dirtySymbols;

            foreach (var symbol in symbols.Data)
            {
                // Instruments that ToSymbol cannot convert come back null and are skipped.
                var data = symbol.ToSymbol(Exchange);
                if (data != null)
                {
                    dirtySymbols.Add(data);
                    // Each symbol is initialized with this provider before the list is returned.
                    data.Initialize(this);
                }
            }

            return dirtySymbols;
        }
        catch (DefaultRestException ex)
        {
            // REST errors are both logged and passed to the exception's own processing, while
            // other errors are only logged.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: ex);
            ex.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: ex);
        }

        return [];
    }

    /// <summary>
    /// Checking whether the kline interval matches the timeframe for the symbol type
    /// </summary>
    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        // Delegates to whichever provider the exchange holds for the given symbol type, which may
        // be a different provider from this one.
        return this[type].KlineIntervalEquals(klineInterval, timeFrame);
    }

    /// <summary>
    /// Checking whether the kline interval matches the timeframe
    /// </summary>
    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        // A two-hour timeframe accepts one-hour klines: OneHour compared with TwoHours returns
        // true, but TwoHours compared with OneHour does not.
        if (timeFrame == KlineIntervalType.TwoHours && klineInterval == KlineIntervalType.OneHour)
            return true;

        return klineInterval == timeFrame;
    }

    /// <summary>
    /// https://docs.kraken.com/api/docs/guides/spot-rest-intervals
    /// </summary>
    /// <returns>List of tick tranding data</returns>
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (service?.IsDisposed ?? true)
            return Array.Empty<Tick>();

        try
        {
            // The only parameter is the symbol name, and keys are compared without regard to case.
            var parameters = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
            {
                { "symbol", symbol.Name }
            };
            var linkedToken = cancellationToken ?? CancellationToken.None;
            // Each tick request is limited to 15 seconds, linked to the caller's token.
            using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(linkedToken, ct.Token);

            var response = await service.SendPublicAsync<KrakenFuturesTrades>("/derivatives/api/v3/history", HttpMethod.Get, linkedCts.Token, parameters).ConfigureAwait(false);
            IsBanned = false;
            // A null Result means no trades, and an empty array is returned.
            if (response.Result == null)
                return Array.Empty<Tick>();

            // The array matches the response length; an entry whose ToTick returns null stays at
            // its default value instead of being removed.
            Tick[] ticks = new Tick[response.Data.Length];
            for (var i = 0; i < response.Data.Length; i++)
            {
                var tick = response.Data[i].ToTick(symbol);
                if (tick != null)
                    ticks[i] = tick.Value;
            }

            return ticks;
        }
        catch (DefaultRestException ex)
        {
            // REST errors are processed and return an empty array; other exceptions are logged and
            // reach the empty return below.
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
            return Array.Empty<Tick>();
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type, exception: ex);
        }

        return Array.Empty<Tick>();
    }

    /// <summary>
    /// https://docs.kraken.com/api/docs/rest-api/get-system-status/
    /// </summary>
    /// <returns>Server time in miliseconds or null if error occured</returns>
    public async Task<long?> GetServerTimeAsync()
    {
        if (service?.IsDisposed ?? true)
            return null;

        try
        {
            // The request is limited to 15 seconds.
            using var serverTimeCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Local time is read just before and just after the request so that the round-trip
            // latency can be measured.
            var start = TradingCore.GetFastUnixTimeMs();
            var response = await service!.SendPublicAsync<KrakenFuturesRestResponse>("/derivatives/api/v3/instruments/status", HttpMethod.Get, serverTimeCts.Token).ConfigureAwait(false);
            var end = TradingCore.GetFastUnixTimeMs();
            var serverTime = new DateTimeOffset(response.ServerTime).ToUnixTimeMilliseconds();
            var latency = end - start;

            // A negative latency means the local clock went backwards during the call; the server
            // time is still returned but no sample is recorded.
            if (latency < 0)
                return serverTime;

            // The server is assumed to stamp its time halfway through the round trip; for example,
            // start 1000, end 1200 and server time 1150 give latency 200 and offset 1150 - 1100 =
            // 50.
            var offset = serverTime - (start + latency / 2);

            // High latency = noisy sample, skip it
            if (latency <= 500)
                TimeSyncer.AddSample(latency, offset);

            return serverTime;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
            return null;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Exchange.Type, SymbolType, "Market", exception: ex);
            return null;
        }
    }

    #region Utility functions
    /// <summary>
    /// Remove symbols
    /// </summary>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        // Storage symbols are matched against the remove list by ServerHashCode, not by reference,
        // so equal copies from elsewhere also match.
        var symbols = Storage.GetSymbols(false);
        for (var i = 0; i < symbols.Length; i++)
        {
            var symbol = symbols[i];
            if (removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode)))
                Storage.Remove(symbol);
        }
    }

    /// <summary>
    /// Add symbols
    /// </summary>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        // The first pass only counts Future symbols so the array below has exactly the right size;
        // a list with none returns without touching storage.
        var count = 0;
        foreach (var symbol in addList)
        {
            if (symbol.Type != SymbolType)
                continue;

            count++;
        }

        if (count == 0)
            return;

        var symbols = new Symbol[count];

        var symbolCount = 0;
        for (var i = 0; i < addList.Count; i++)
        {
            var symbolOld = addList[i];
            if (symbolOld.Type != SymbolType)
                continue;

            // Each symbol is copied into a new Symbol bound to this exchange's type, filled by Map
            // and initialized with this provider, so storage holds this exchange's own instances
            // rather than the caller's.
            var symbol = new Symbol(symbolOld.Name, Exchange.Type, symbolOld.Type);
            symbolOld.Map(symbol);

            symbol.Initialize(this);
            symbols[symbolCount++] = symbol;
        }

        // All copies are inserted in one call with the caller's insert mode.
        Storage.AddRange(symbols, SymbolType, insertMode);
    }

    // https://docs.kraken.com/api/docs/futures-api/websocket/trade
    /// <summary>
    /// Sending websocket messages every 60 seconds, if no subscription data has been sent in the last 60 seconds
    /// </summary>
    static KrakenFuturesSocketRequest CreateFuturesHeartbeatRequest()
    {
        // The heartbeat request has no symbol list and is sent alongside the subscriptions of
        // every new socket opened here.
        return new KrakenFuturesSocketRequest("subscribe", KrakenConsts.FuturesHeartbeatFeed, null);
    }

    KrakenFuturesSocketRequest CreateFuturesSocketRequest(string type, string subscriptionType, List<string>? symbols)
    {
        // A thin factory; type is "subscribe" or "unsubscribe" and symbols holds the symbol names
        // for the given feed.
        return new KrakenFuturesSocketRequest(type, subscriptionType, symbols);
    }

    /// <summary>
    /// Subscribing to combined market data of the symbol
    /// </summary>
    Task<bool> TrySubscribeAsync(Symbol symbol, SubscriptionParams subscriptionParams, ExchangeWebSocket.OnMessageReceivedEventHandler onMessageReceived)
    {
        // Unlike the batch subscribers, this returns false to the caller when not connected.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, subscriptionParams.Type, Type, SymbolType);
            return Task.FromResult(false);
        }

        var isNewWrapper = false;
        var requests = new List<ISocketRequest>();
        using (LOCKER.EnterScope())
        {
            var hash = symbol.GetHashCode();
            // Each symbol has at most one combined socket, found by its OwnerHash; one is created
            // on the first subscription.
            var wrapper = _combinedWrapperList.Find(item => item.OwnerHash == hash);
            if (wrapper == null)
            {
                wrapper = new CombinedWebSocketWrapper(hash, null);
                // Only combined sockets forward their status changes, and TryUnsubscribe and
                // CloseWebSocketAsync detach this handler again.
                wrapper.StatusChanged += OnWebSocketStatusChanged;
                isNewWrapper = true;
                _combinedWrapperList.Add(wrapper);
            }

            // Each single flag in the combined type becomes its own subscribe request, and flags
            // the socket already carries are skipped.
            foreach (var subscriptionType in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
            {
                if (wrapper.IsSubscribed(subscriptionType))
                    continue;

                var subType = KrakenMarketDataProviderHelper.GetFuturesSubscriptionFeed(subscriptionType);
                var request = new KrakenFuturesSocketRequest("subscribe", subType, [symbol.Name]);
                requests.Add(request);
            }

            // A new socket opens with all requests plus the heartbeat request, passing 0 where the
            // batch sockets pass connectTimeout.
            if (isNewWrapper)
            {
                requests.Add(CreateFuturesHeartbeatRequest());
                wrapper.Connect(KrakenConsts.FuturesMarketDataStreamUrl, requests, Proxy, onMessageReceived, 0);
            }
            else
            {
                // An existing socket receives only the new requests, which may be an empty list.
                wrapper.Subscribe(requests);
            }
        }

        // True means the requests were handed to the socket, not that the exchange confirmed them.
        return Task.FromResult(true);
    }

    /// <summary>
    /// Unsubscribing from combined market data of the symbol
    /// </summary>
    bool TryUnsubscribe(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        using (LOCKER.EnterScope())
        {
            var hash = symbol.GetHashCode();
            var wrapper = _combinedWrapperList.Find(item => item.OwnerHash == hash);
            if (wrapper == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, subscriptionParams.Type);
                return false;
            }

            // Unsubscribe requests are sent only for flags that IsUnsubscribed accepts; the rest
            // are skipped.
            foreach (var subscriptionType in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
            {
                if (!wrapper.IsUnsubscribed(subscriptionType))
                    continue;

                var subType = KrakenMarketDataProviderHelper.GetFuturesSubscriptionFeed(subscriptionType);
                var request = new KrakenFuturesSocketRequest("unsubscribe", subType, [symbol.Name]);
                wrapper.Unsubscribe(request);
            }

            // Once no subscription is left, the handler is detached, the socket is closed and
            // disposed, and the wrapper is removed, so a later subscription for this symbol opens
            // a new socket.
            if (!wrapper.HasSubscription)
            {
                wrapper.StatusChanged -= OnWebSocketStatusChanged;
                wrapper.Disconnect();
                wrapper.Dispose();
                _combinedWrapperList.Remove(wrapper);
            }
        }

        return true;
    }

    /// <summary>
    /// Forwarding websocket status changes
    /// </summary>
    void OnWebSocketStatusChanged(object? sender, ConnectionStatus e)
    {
        // Re-raises the socket's own status with the socket as sender, so listeners can tell the
        // combined sockets apart.
        OnSocketStatusChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// Websocket handler for receiving order book messages from the exchange
    /// </summary>
    void OnFuturesOrderBookSnapshotMessageReceived(ExchangeWebSocket? socket, ReadOnlySpan<byte> e)
    {
        // Parses the whole frame directly from the UTF-8 bytes; a null result is logged with the
        // raw text.
        var message = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<KrakenFuturesOrderBookSnapshotMessage>(e);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "KrakenFuturesOrderbookMessage", Encoding.UTF8.GetString(e));
            return;
        }

        // Messages for symbols not in storage are dropped without logging.
        var symbol = Exchange.SymbolStorage[message.Symbol, SymbolType];
        if (symbol == null)
            return;

        var snapshot = message.ToOrderBookSnapshot(symbol);
        if (snapshot == null)
            return;

        // Processing is restarted before the snapshot is pushed, so later updates are applied on
        // top of this snapshot.
        symbol.OrderBook.RestartProcess(false);
        // The snapshot flag is set before the forced update so the order book replaces its content
        // instead of merging.
        snapshot.IsSnapshot = true;
        symbol.OnForceOrderBookUpdate(snapshot);
    }


    /// <summary>
    /// Websocket handler for receiving order book messages from the exchange
    /// </summary>
    void OnFuturesOrderBookUpdateMessageReceived(ExchangeWebSocket? socket, ReadOnlySpan<byte> e, long receivedAtMs)
    {
        var message = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<KrakenFuturesOrderBookUpdateMessage>(e);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "KrakenFuturesOrderbookMessage", Encoding.UTF8.GetString(e));
            return;
        }

        var symbol = Exchange.SymbolStorage[message.Symbol, SymbolType];
        if (symbol == null)
            return;

        var update = message.ToOrderBookUpdate(symbol);
        if (update == null)
            return;

        // The update is applied before the ping is measured, so latency tracking never delays the
        // order book.
        symbol.OnOrderBookUpdate(update);

        if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
        {
            // Delay is local receive time shifted onto server time by the syncer offset, minus the
            // message timestamp; for example 10,000 + 50 - 9,980 gives 70, and a result of zero or
            // less is ignored.
            var delayMs = receivedAtMs + TimeSyncer.OffsetMs - message.Timestamp;
            if (delayMs > 0)
            {
                PingHandler.AddMarketSample(symbol, delayMs);
                if (symbol.IsPingWarmedUp)
                {
                    // After warm-up the display is refreshed at most once every 300 ms per symbol,
                    // while every sample is still recorded.
                    if (receivedAtMs - symbol.LastPingUIUpdate >= 300) // Send ping in 300ms. FPS Cap
                    {
                        TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                        symbol.LastPingUIUpdate = receivedAtMs;
                    }
                }
                else if (receivedAtMs - symbol.LastPingUIUpdate >= 5000) // Warm up ping after 5000ms
                {
                    // Warm-up takes two steps: the first sample only records the time, and a
                    // sample at least 5000 ms later marks the symbol as warmed up.
                    if (symbol.LastPingUIUpdate == 0)
                    {
                        symbol.LastPingUIUpdate = receivedAtMs;
                    }
                    else
                    {
                        symbol.IsPingWarmedUp = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Converts a trade frame into a tick for the matching stored symbol; frames for unknown
    /// symbols are dropped.
    /// </summary>
    void OnFuturesTradeMessageReceived(ExchangeWebSocket? socket, ReadOnlySpan<byte> e)
    {
        var message = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<KrakenFuturesTradeMessage>(e);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, $"{nameof(KrakenFuturesTradeMessage)}", Encoding.UTF8.GetString(e));
            return;
        }

        if (message == null)
            return;

        var symbol = Exchange.SymbolStorage[message.Symbol, SymbolType];
        if (symbol != null)
        {
            var tick = message.ToTick(symbol);
            symbol.OnTickUpdate(tick);
        }
    }

    /// <summary>
    /// One ticker frame drives three updates: the ticker itself, funding info and mark price.
    /// </summary>
    void OnFuturesPriceMessageReceived(ExchangeWebSocket? socket, ReadOnlySpan<byte> e)
    {
        var message = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<KrakenFuturesTickerMessage>(e);
        if (message == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, $"{nameof(KrakenFuturesTickerMessage)}", Encoding.UTF8.GetString(e));
            return;
        }

        if (message == null)
            return;

        var symbol = Exchange.SymbolStorage[message.Symbol, SymbolType];
        if (symbol != null)
        {
            var tickerTest = message.ToTicker(symbol);
            symbol.OnTickersUpdate(tickerTest);

            // The funding rate is divided by 100 before use, and funding info is sent only when
            // both the rate and the next funding time are present.
            var fundingRate = message.FundingRate / 100;
            var timestamp = message.NextFundingRateTime;
            if (fundingRate != null && timestamp != null)
                symbol.OnFundingInfoUpdate(fundingRate, timestamp);

            var markPrice = message.MarkPrice;
            // A mark price of zero or less is ignored; others are converted with GetLongPrice
            // before being sent.
            if (markPrice > 0)
                symbol.OnMarkPriceUpdate(symbol.GetLongPrice(markPrice));
        }
    }

    /// <summary>
    /// Routes each futures frame by its feed value; any exception during routing or handling is
    /// logged with the raw frame and never escapes to the socket.
    /// </summary>
    void OnFuturesMessageReceived(ExchangeWebSocket? socket, ReadOnlySpan<byte> response, long receivedAtMs)
    {
        try
        {
            var feed = KrakenMarketDataProviderHelper.ExtractFeedValue(response);
            // Frames with no feed value and heartbeat frames carry no market data and stop here.
            if (feed.IsEmpty || feed.StartsWith(KrakenConsts.HeartbeatChannelNameBytes))
                return;

            var eventValue = KrakenMarketDataProviderHelper.ExtractEventValue(response);
            if (!eventValue.IsEmpty)
            {
                // Subscribe and unsubscribe confirmations are recognized by their event value and
                // ignored.
                if (eventValue.StartsWith(KrakenConsts.SubscribeMethodBytes) ||
                    eventValue.StartsWith(KrakenConsts.UnsubscribeMethodBytes))
                    return;
            }

            // The order book feed must match exactly, while ticker and snapshot feeds are matched
            // by prefix; the order book check comes first, so a frame passing it never reaches the
            // snapshot handler.
            if (feed.SequenceEqual(KrakenConsts.OrderbookNameBytes))
            {
                OnFuturesOrderBookUpdateMessageReceived(socket, response, receivedAtMs);
                return;
            }
            else if (feed.SequenceEqual(KrakenConsts.TradeNameBytes))
            {
                OnFuturesTradeMessageReceived(socket, response);
                return;
            }
            else if (feed.StartsWith(KrakenConsts.TickerNameBytes))
            {
                OnFuturesPriceMessageReceived(socket, response);
                return;
            }
            else if (feed.StartsWith(KrakenConsts.OrderbookSnapshotNameBytes))
            {
                OnFuturesOrderBookSnapshotMessageReceived(socket, response);
                return;
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(response), ex);
        }
    }

    void OnListingTradeMessageReceived(ExchangeWebSocket? socket, ReadOnlySpan<byte> e)
    {
        try
        {
            // Frames without a channel value are ignored.
            var candlestick = KrakenMarketDataProviderHelper.ExtractChannelValue(e);
            if (candlestick == ReadOnlySpan<byte>.Empty)
                return;

            var action = KrakenMarketDataProviderHelper.ExtractTypeValue(e);
            // Snapshot frames are skipped, so only a live trade can mark a symbol as trading.
            if (action.StartsWith(KrakenConsts.SnapshotActionBytes))
                return;

            var message = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<KrakenFuturesTradeMessage>(e);
            if (message == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, $"{nameof(KrakenFuturesTradeMessage)}", Encoding.UTF8.GetString(e));
                return;
            }

            var symbol = Exchange.SymbolStorage[message.Symbol, SymbolType];
            if (symbol != null)
            {
                // The first live trade ends the listing watch: the symbol is unsubscribed, which
                // also closes its socket once that socket is empty.
                UnsubscribeListing(symbol);

                // A copy with the status set to Trading is written back in Modify mode, so storage
                // updates the existing entry rather than the instance being changed in place.
                var updateSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(updateSymbol);

                updateSymbol.Status = TradeStatus.Trading;
                Storage.AddRange([updateSymbol], SymbolType, SymbolsStorageInsertMode.Modify);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(e), ex);
        }
    }

    void OnListingMessageReceived(ExchangeWebSocket? socket, ReadOnlySpan<byte> response, long receivedAtMs)
    {
        // Adapts the three-argument socket callback to the listing handler; receivedAtMs is not
        // needed for listings.
        OnListingTradeMessageReceived(socket, response);
    }
    #endregion
}

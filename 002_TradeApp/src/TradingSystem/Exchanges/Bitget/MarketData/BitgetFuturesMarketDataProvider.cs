/*
 * Streams live Bitget futures market data over public WebSockets and fetches symbols, klines,
 * recent trades and server time over REST. ConnectAsync builds the REST client, probes server time
 * and syncs symbols. It then starts a 20-second time-sync loop and opens listing sockets for
 * pre-trading symbols. Three lists of socket wrappers (watchlist tickers, listing trades, and
 * per-symbol combined sockets) are guarded by one lock. Incoming frames are routed by channel name
 * to the order book, trade and ticker handlers, which push updates into Symbol objects from the
 * exchange's storage. Kline requests are split into time chunks and pass through a process-wide
 * limit of 15 requests per second.
 */
using System.Collections.Concurrent;
using EnumsNET;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Converters;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges.Bitget.MarketData;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bitget.MarketData;

/// <summary>
/// Market data provider implementation that connects to the Bitget WebSocket and REST APIs.
/// Handles real-time trade, ticker, order book, and funding rate updates for futures symbols on Bitget.
/// </summary>
internal sealed class BitgetFuturesMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// Ticker sockets, each holding up to MaxSymbolSubscribedCount symbol subscriptions keyed by
    /// symbol hash; read and changed only under _lockObject.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _watchlistWebSockets = [];
    /// <summary>
    /// One socket per symbol (matched by OwnerHash) carrying that symbol's order book, trade and
    /// ticker subscriptions; guarded by _lockObject.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _combinedWebSockets = [];
    /// <summary>
    /// Trade sockets for pre-trading symbols, used only to detect the first live trade; guarded by
    /// _lockObject.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> _listWebSockets = [];
    /// <summary>
    /// Guards all three socket lists so that subscribe, unsubscribe and disconnect calls from
    /// different threads see a consistent set of sockets.
    /// </summary>
    private readonly Lock _lockObject = new();
    /// <summary>
    /// Decides per ticker frame whether it is handled, so WatchlistSocketOnMessage can drop frames
    /// before deserializing them.
    /// </summary>
    private readonly BitgetTickerThrottle _tickerThrottle = new();
    private readonly Dictionary<int, bool> _highVolumeCache = new();
    private readonly SemaphoreSlim _highVolumeSemaphore = new(1, 1);

    /// <summary>
    /// Static, so the kline rate limit is shared by every provider instance in the process, not
    /// counted per instance.
    /// </summary>
    private static readonly Lock _rateLimitLock = new();
    /// <summary>
    /// Tick-count timestamps of kline requests made within the last second, oldest at the head;
    /// VerifyRateLimit trims and appends to it under _rateLimitLock.
    /// </summary>
    private static readonly Queue<long> _requestTimestamps = new();
    /// <summary>
    /// Upper bound on the time span one kline request may cover: 90 days is 7,776,000,000 ms.
    /// </summary>
    private static readonly long MaxKlineSpanMs = (long)TimeSpan.FromDays(90).TotalMilliseconds;
    
    private readonly HttpMessageHandler? _handler;
    private readonly int _reconnectDelaySeconds;
    
    /// <summary>
    /// Recreated on every ConnectAsync and disposed on disconnect; the REST methods copy it to a
    /// local and bail out when it is null or disposed.
    /// </summary>
    private BitgetRestService? _client;
    private ConnectionStatus _status;

    /// <summary>
    /// Cancels the background server-time loop; created by StartServerTimePingAsync and cleared by
    /// StopServerTimePingAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _serverTimePingTask;
    /// <summary>
    /// Set after the first successful symbol sync in ConnectAsync so later reconnects skip that
    /// REST round trip.
    /// </summary>
    private bool _isSymbolsSynchronized;
    
    /// <summary>
    /// Raised when the connection is successfully established.
    /// </summary>
    public event EventHandler? OnConnect;
    
    /// <summary>
    /// Raised when the connection is closed.
    /// </summary>
    public event EventHandler? OnDisconnect;

    /// <summary>
    /// Raised when connection status changes.
    /// </summary>
    public event EventHandler<ConnectionStatus>? OnStatusChanged;

    /// <summary>
    /// Raised when the underlying WebSocket status changes independently.
    /// </summary>
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    /// <summary>
    /// Gets or sets the parent exchange instance.
    /// </summary>
    public IExchange Exchange { get; private set; }

    /// <summary>
    /// Server-aware time synchronizer for this exchange.
    /// </summary>
    public ServerTimeSyncer TimeSyncer { get; } = new();

    /// <summary>
    /// Gets the currently configured proxy, if any.
    /// </summary>
    public ExchangeProxy? Proxy
    {
        // REST and socket connections get a proxy only when the exchange routes all traffic
        // through it; any other proxy type yields null here.
        get
        {
            if (Exchange.ProxyType != ProxyType.All)
                return null;
            
            return Exchange.Proxy;
        }
    }

    /// <summary>
    /// Gets or sets the exchange API credentials.
    /// </summary>
    public ExchangeCredential? Credential { get; set; }

    /// <summary>
    /// Gets the symbol storage for the exchange.
    /// </summary>
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

    /// <summary>
    /// Gets a value indicating whether kline data includes explicit close price state.
    /// </summary>
    public bool KlinesHasCloseState => false;

    /// <summary>
    /// Gets a value indicating whether caching of symbol metadata is enabled.
    /// </summary>
    public bool CacheSavingEnabled => true;

    /// <summary>
    /// Gets a value indicating whether combined order book + trades updates are supported.
    /// </summary>
    public bool HasCombinedDepth => false;
    
    /// <summary>
    /// Gets the default quote asset for this market (typically USDT).
    /// </summary>
    public string DefaultAsset => "USDT";

    /// <summary>
    /// Gets the current connection status.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _status;
        // Skips unchanged values so OnStatusChanged fires only on a real transition.
        private set
        {
            if (value == _status) return;
            _status = value;
            OnStatusChanged?.Invoke(this, _status);
        }
    }

    /// <inheritdoc/>
    public ExchangeStatus ShortStatus
    {
        // Collapses the detailed connection state into three buckets for display. Any value not
        // listed, for example Disabled, throws instead of being mapped.
        get => Status switch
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
    }
    
    /// <summary>
    /// Gets the market data provider type (Spot, Futures, etc.).
    /// </summary>
    public MarketDataProviderType Type { get; }
    
    /// <summary>
    /// Maximum number of symbols that can be subscribed per websocket connection.
    /// </summary>
    public int MaxSymbolSubscribedCount => 230;
    
    /// <summary>
    /// Indicates whether the market data provider is temporarily banned due to rate limits.
    /// </summary>
    public bool IsBanned { get; set; }
    
    /// <summary>
    /// Every symbol lookup, storage call and log entry in this class uses the futures type,
    /// whatever MarketDataProviderType was passed in.
    /// </summary>
    private static SymbolType SymbolType => SymbolType.Future;
    
    /// <inheritdoc/>
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];
    
    /// <summary>
    /// Creates a new market data provider instance.
    /// </summary>
    /// <param name="type">The type of market data provider (Spot or Derivatives).</param>
    /// <param name="exchange">The parent exchange instance.</param>
    /// <param name="handler">Optional HTTP message handler for custom networking.</param>
    public BitgetFuturesMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null)
    {
        // Status starts as Disconnected rather than None, so ConnectAsync's guard lets the first
        // call through.
        _reconnectDelaySeconds = 100;
        _status = ConnectionStatus.Disconnected;
        Type = type;
        Exchange = exchange;
        Credential = null;
        _handler = handler;
    }
    
    /// <inheritdoc/>
    public int StartDayTimeframe(Symbol symbol) => 0;
    
    /// <inheritdoc/>
    public long StartWeekTimeframe(Symbol symbol) => 345_600;
    
    /// <inheritdoc/>
    public int KlinesCountLimit(KlineIntervalType interval)
    {
        // The enum's numeric value is treated as seconds. For a value of 60: intervalMs is 60,000
        // and 1000 candles span 60,000,000 ms, which is below 90 days, so the limit is 1000. For a
        // value of 86,400: 1000 candles would span 86,400,000,000 ms, so the 90-day cap wins and
        // the limit is 7,776,000,000 / 86,400,000 = 90.
        long intervalMs = (int)interval * 1000L;
        long maxSpanByCount = intervalMs * 1000L;
        return (int)(Math.Min(MaxKlineSpanMs, maxSpanByCount) / intervalMs);
    }
    
    /// <inheritdoc/>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // Returns false without changing state when already connected or disabled. A call made
        // while Connecting or Reconnecting starts over.
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
            return false;

        Status = ConnectionStatus.Connecting;

        try
        {
            // Any client from an earlier connection is disposed before a fresh one is built with
            // the current proxy and handler.
            _client?.Dispose();
            _client = CreateClient();

            // The server-time call doubles as a reachability check and feeds the first
            // clock-offset sample; a null result aborts the connect.
            long? serverTimeMs = await GetServerTimeAsync().ConfigureAwait(false);
            if (!serverTimeMs.HasValue)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }
            
            // Symbols are fetched over REST only when they did not arrive by gRPC and this
            // instance has not synced yet; failure leaves the provider Disconnected.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_isSymbolsSynchronized)
            {
                if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource)
                        .ConfigureAwait(false))
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }
                
                _isSymbolsSynchronized = true;
            }

            // Status must be Connected before SubscribeListing runs, because that method refuses
            // to subscribe in any other state.
            Status = ConnectionStatus.Connected;
            await StartServerTimePingAsync().ConfigureAwait(false);
            OnConnect?.Invoke(this, EventArgs.Empty);
            // Opens trade sockets for every futures symbol still in pre-trading, so
            // ListingSocketOnMessage can flip each one to Trading on its first live trade.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));

            // If the shared symbols manager has not reached Connected, the connect result becomes
            // the result of a second symbol request.
            if (TradingCore.SymbolsManager.State != ConnectionStatus.Connected)
                return await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);

            return true;
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError, [Type, SymbolType], e);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
    }

    /// <inheritdoc/>
    public async Task<bool> DisconnectAsync()
    {
        // Only a provider that is already Disconnected is skipped; Connecting, Connected and other
        // states all go through teardown.
        if (Status == ConnectionStatus.Disconnected)
            return false;

        Status = ConnectionStatus.Disconnecting;
        
        try
        {
            // The time-sync loop is stopped first so it cannot issue REST calls on a client that
            // is about to be disposed.
            await StopServerTimePingAsync().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);
            
            // The sockets were already disconnected and disposed by UnsubscribeAllAsync; the lists
            // are cleared so later subscribe calls start from empty sets.
            lock (_lockObject)
            {
                _combinedWebSockets.Clear();
                _watchlistWebSockets.Clear();
                _listWebSockets.Clear();
            }

            _client?.Dispose();
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, [SymbolType, Type], e);
            return false;
        }

        Status = ConnectionStatus.Disconnected;
        
        OnDisconnect?.Invoke(this, EventArgs.Empty);
        
        return true;
    }

    /// <inheritdoc/>
    public async Task<bool> UnsubscribeAllAsync()
    {
        // The lists are copied under the lock and the copies are awaited afterwards, so the async
        // disconnects run without the lock held.
        List<BaseWebSocketWrapper> combinedSockets;
        List<BaseWebSocketWrapper> watchlistSockets;
        List<BaseWebSocketWrapper> listSockets;

        using (_lockObject.EnterScope())
        {
            combinedSockets = new List<BaseWebSocketWrapper>(_combinedWebSockets);
            watchlistSockets = new List<BaseWebSocketWrapper>(_watchlistWebSockets);
            listSockets = new List<BaseWebSocketWrapper>(_listWebSockets);
        }

        // All sockets are torn down concurrently. Only combined sockets also detach this
        // provider's StatusChanged relay.
        await Task.WhenAll(
            combinedSockets.Select(UnsubscribeCombinedOrderBookWebsocket)
                .Concat(watchlistSockets.Select(UnsubscribeWatchlistWebsocket))
                .Concat(listSockets.Select(UnsubscribeListingWebsocket))
                .ToList()
        ).ConfigureAwait(false);
        
        return false;
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // Disposal is a disconnect; the instance keeps no other resources of its own to release.
        await DisconnectAsync().ConfigureAwait(false);
    }

    /// <inheritdoc/>
    void IMarketDataProvider.SaveToDB(ExchangeDBContext context) { }
	
    /// <inheritdoc/>
    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context) { }

    /// <inheritdoc/>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // Subscriptions need the public socket URL and proxy of an established connection, so the
        // call is logged and dropped otherwise.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Tickers, Type, SymbolType]);
            return;
        }
        
        // Collects pending ticker subscriptions in batches of at most MaxSymbolSubscribedCount
        // (230) entries.
        var subList = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);
        using (_lockObject.EnterScope())
        {
            foreach (var symbol in symbols)
            {
                // Symbols are tracked inside socket wrappers by GetHashCode, so two symbols with
                // equal hashes would share one slot.
                int symbolHash = symbol.GetHashCode();
                var watchlistSocket = _watchlistWebSockets.Find(x => x.Contains(symbolHash));
                // A symbol a socket already reports as subscribed is skipped, so repeated calls
                // for the same symbol send nothing.
                if (watchlistSocket != null && watchlistSocket.IsSubscribed(symbolHash))
                    continue;

                var subArgs = new WatchlistSocketSubscriptionArgs(symbolHash, BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.Tickers)));
                subList.Add(subArgs);

                // A full batch always gets a new socket of its own. Example with 500 new symbols:
                // two sockets of 230 each are opened here, and the remaining 40 fall through to
                // the block below.
                if (subList.Count == MaxSymbolSubscribedCount)
                {
                    // Each entry's args list is flattened into the args of one subscribe request;
                    // an entry whose Args is not that list type contributes nothing.
                    var combinedArgs = subList.SelectMany(x => x.Args as List<Dictionary<string, string>> ?? [])
                        .ToList();
                    
                    var combinedSubscriptionRequest = CreateSubscriptionRequest("subscribe", combinedArgs);

                    watchlistSocket = new WatchlistWebSocketWrapper(null, BitgetConsts.GetPeriodicPingArgs());
                    _watchlistWebSockets.Add(watchlistSocket);
                    
                    // The initial subscribe request and the symbol hashes are handed to Connect,
                    // so they are sent once the socket opens. The handler ignores the socket
                    // argument.
                    watchlistSocket.Connect(BitgetConsts.SocketPublicUrl, [combinedSubscriptionRequest], subList.Select(x => x.SymbolHash),
                        proxy: Proxy,
                        action: (socket, data, receivedAtMs) => WatchlistSocketOnMessage(data, receivedAtMs));
                    
                    subList.Clear();
                }
            }

            // The leftover batch, smaller than 230, goes to the first socket that is connected or
            // connecting and still has room for all of it. Example: a socket holding 190 can take
            // the 40 from above, one holding 191 cannot.
            if (subList.Count > 0)
            {
                var combinedArgs = subList.SelectMany(x => x.Args as List<Dictionary<string, string>> ?? [])
                    .ToList();
                
                var combinedSubscriptionRequest = CreateSubscriptionRequest("subscribe", combinedArgs);

                // Sockets that are disconnected are not reused, even if they have spare capacity.
                var webSocket = _watchlistWebSockets.Find(x => x is { WebSocket.Status: ConnectionStatus.Connected or ConnectionStatus.Connecting } && (x.SubscriptionsCount + subList.Count <= MaxSymbolSubscribedCount));
                if (webSocket == null)
                {
                    webSocket = new WatchlistWebSocketWrapper(null, BitgetConsts.GetPeriodicPingArgs());
                    _watchlistWebSockets.Add(webSocket);
                    
                    webSocket.Connect(BitgetConsts.SocketPublicUrl, [combinedSubscriptionRequest], subList.Select(x => x.SymbolHash),
                        proxy: Proxy,
                        action: (socket, data, receivedAtMs) => WatchlistSocketOnMessage(data, receivedAtMs));
                }
                else
                {
                    // Each leftover hash is passed to the reused socket's IsSubscribed before the
                    // combined request is sent on it.
                    foreach (var item in subList)
                        webSocket.IsSubscribed(item.SymbolHash);

                    webSocket.Subscribe(combinedSubscriptionRequest);
                }
            }
        }
    }
    
    /// <inheritdoc/>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // The whole removal runs under the lock so socket counts and the list cannot change while
        // sockets are being closed.
        using (_lockObject.EnterScope())
        {
            // Groups the unsubscribe args per socket so each socket gets a single unsubscribe
            // request however many symbols it loses.
            var socketDictionary = new Dictionary<WatchlistWebSocketWrapper, List<Dictionary<string, string>>>(_watchlistWebSockets.Count);
            
            foreach (var symbol in symbols)
            {
                int symbolHash = symbol.GetHashCode();
                
                // Only the first socket containing the symbol is considered; if it reports the
                // symbol cannot be unsubscribed, the symbol is skipped entirely.
                foreach (var socket in _watchlistWebSockets)
                {
                    if (!socket.Contains(symbolHash))
                        continue;

                    if (!socket.IsUnsubscribed(symbolHash))
                        break;

                    if (!socketDictionary.TryGetValue(socket, out var list))
                    {
                        list = new List<Dictionary<string, string>>(MaxSymbolSubscribedCount);
                        socketDictionary.Add(socket, list);
                    }

                    list.AddRange(BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.Tickers)));

                    break;
                }
            }
            
            // Any socket that has no subscriptions left after its unsubscribe request is
            // disconnected, removed from the list and disposed. Removal is safe here because the
            // loop walks the dictionary, not the list.
            foreach (var item in socketDictionary)
            {
                var request = CreateSubscriptionRequest("unsubscribe", item.Value);
                item.Key.Unsubscribe(request);

                if (item.Key.SubscriptionsCount == 0)
                {
                    item.Key.Disconnect();
                    _watchlistWebSockets.Remove(item.Key);
                    item.Key.Dispose();
                }
            }
        }
    }

    /// <inheritdoc/>
    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // Checks whether this symbol's combined socket already carries the order book, so an
        // existing book is not started again just because the flag was requested.
        bool startOrderBook = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);
        if (startOrderBook)
        {
            using (_lockObject.EnterScope())
            {
                foreach (var webSocket in _combinedWebSockets)
                {
                    if (webSocket.OwnerHash == symbol.GetHashCode() && webSocket.Contains(SubscriptionType.OrderBook))
                    {
                        startOrderBook = false;
                        break;
                    }
                }
            }
        }

        // SubscribeAsync sends only the flags the socket does not hold yet, and routes frames
        // through the same dispatcher as the watchlist sockets.
        bool subscribed = await SubscribeAsync(symbol, subscriptionParams, UnifiedSocketEventHandler).ConfigureAwait(false);

        // The local order book is started when it is newly subscribed, and also whenever it is not
        // currently processing, even if this call did not ask for the order book.
        if (startOrderBook || !symbol.OrderBook.IsProcessing)
            symbol.OrderBook.StartProcess();

        return subscribed;
    }

    /// <inheritdoc/>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // Sends unsubscribes and may close the socket first. StopOrderbook then runs against the
        // updated socket list under the lock.
        bool subscribed = UnsubscribeCombinedOrderBookWebsocket(symbol, subscriptionParams);
        using (_lockObject.EnterScope())
            BaseRootMarketDataProvider.StopOrderbook(_combinedWebSockets, symbol, subscriptionParams.Type);

        return Task.FromResult(subscribed);
    }

    /// <inheritdoc/>
    public void SubscribeListing(List<Symbol> symbols)
    {
        // Same batching as SubscribeWatchlist, but for trade channels on listing sockets. Their
        // frames go to ListingSocketOnMessage, which ignores the receive time.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Trades, Type, SymbolType]);
            return;
        }
        
        var subList = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);
        using (_lockObject.EnterScope())
        {
            foreach (var symbol in symbols)
            {
                int symbolHash = symbol.GetHashCode();
                var watchlistSocket = _listWebSockets.Find(x => x.Contains(symbolHash));
                if (watchlistSocket != null && watchlistSocket.IsSubscribed(symbolHash))
                    continue;

                var subArgs = new WatchlistSocketSubscriptionArgs(symbolHash, BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.Trades)));
                subList.Add(subArgs);

                // A full batch of 230 symbols always opens a new listing socket; smaller
                // remainders go to a reusable socket below.
                if (subList.Count == MaxSymbolSubscribedCount)
                {
                    var combinedArgs = subList.SelectMany(x => x.Args as List<Dictionary<string, string>> ?? [])
                        .ToList();
                    
                    var combinedSubscriptionRequest = CreateSubscriptionRequest("subscribe", combinedArgs);

                    watchlistSocket = new ListingWebSocketWrapper(null, BitgetConsts.GetPeriodicPingArgs());
                    _listWebSockets.Add(watchlistSocket);
                    
                    watchlistSocket.Connect(BitgetConsts.SocketPublicUrl, [combinedSubscriptionRequest], subList.Select(x => x.SymbolHash),
                        proxy: Proxy,
                        action: (socket, data, receivedAtMs) => ListingSocketOnMessage(data));

                    subList.Clear();
                }
            }

            if (subList.Count > 0)
            {
                var combinedArgs = subList.SelectMany(x => x.Args as List<Dictionary<string, string>> ?? [])
                    .ToList();
                
                var combinedSubscriptionRequest = CreateSubscriptionRequest("subscribe", combinedArgs);

                // Reuses the first connected or connecting listing socket that can hold the whole
                // remainder; otherwise a new socket is opened.
                var webSocket = _listWebSockets.Find(x => x is { WebSocket.Status: ConnectionStatus.Connected or ConnectionStatus.Connecting } && (x.SubscriptionsCount + subList.Count <= MaxSymbolSubscribedCount));
                if (webSocket == null)
                {
                    webSocket = new ListingWebSocketWrapper(null, BitgetConsts.GetPeriodicPingArgs());
                    _listWebSockets.Add(webSocket);
                    
                    webSocket.Connect(BitgetConsts.SocketPublicUrl, [combinedSubscriptionRequest], subList.Select(x => x.SymbolHash),
                        proxy: Proxy,
                        action: (socket, data, receivedAtMs) => ListingSocketOnMessage(data));
                }
                else
                {
                    foreach (var item in subList)
                        webSocket.IsSubscribed(item.SymbolHash);

                    webSocket.Subscribe(combinedSubscriptionRequest);
                }
            }
        }
    }

    /// <inheritdoc/>
    public void UnsubscribeListing(Symbol symbol)
    {
        // Called from ListingSocketOnMessage once a symbol trades live; the lock is taken again
        // from that path.
        using (_lockObject.EnterScope())
        {
            var socketDictionary = new Dictionary<ListingWebSocketWrapper, List<Dictionary<string, string>>>(_listWebSockets.Count);
            int symbolHash = symbol.GetHashCode();
                
            // Only the first socket holding the symbol is checked; a false IsUnsubscribed leaves
            // the symbol subscribed and sends nothing.
            foreach (var socket in _listWebSockets)
            {
                if (!socket.Contains(symbolHash))
                    continue;

                if (!socket.IsUnsubscribed(symbolHash))
                    break;

                if (!socketDictionary.TryGetValue(socket, out var list))
                {
                    list = new List<Dictionary<string, string>>(MaxSymbolSubscribedCount);
                    socketDictionary.Add(socket, list);
                }

                list.AddRange(BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.Trades)));

                break;
            }

            foreach (var item in socketDictionary)
            {
                var request = CreateSubscriptionRequest("unsubscribe", item.Value);
                item.Key.Unsubscribe(request);

                // A listing socket with no symbols left is disconnected, removed and disposed, so
                // sockets do not pile up as symbols go live.
                if (item.Key.SubscriptionsCount == 0)
                {
                    item.Key.Disconnect();
                    _listWebSockets.Remove(item.Key);
                    item.Key.Dispose();
                }
            }
        }
    }
    
    /// <inheritdoc/>
    public Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        // The lock is held for the whole method through the using declaration, including the
        // resubscribe call.
        using var _ = _lockObject.EnterScope();
        // Requires an existing order book subscription on the symbol's combined socket; otherwise
        // the request is logged and false is returned.
        var webSocket = BaseRootMarketDataProvider.GetSocketBySubscription(_combinedWebSockets, symbol.GetHashCode(), new SubscriptionParams(SubscriptionType.OrderBook));
        if (webSocket == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, [symbol, SubscriptionType.OrderBook]);
            return Task.FromResult(false);
        }
        
        // The same args are used for both operations, so the socket drops and re-adds the
        // identical book channel. The exchange then resends a snapshot, which
        // HandleOrderBookUpdate handles by restarting the book.
        var args = BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.OrderBook));
        
        var unsubscribeRequest = CreateSubscriptionRequest("unsubscribe", args);
        var subscribeRequest = CreateSubscriptionRequest("subscribe", args);
        
        return Task.FromResult(webSocket.ReSubscribe(unsubscribeRequest, subscribeRequest));
    }
    
    /// <inheritdoc/>
    public Task<bool> ResubscribeOrderBookAsync(SymbolType type)
    { 
        // Resubscribing a whole symbol type is not done by this provider; callers always get
        // false.
        return Task.FromResult(false);
    }

    /// <inheritdoc/>
    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
    {
        return Task.FromResult(false);
    }

    /// <inheritdoc/>
    public List<DomDepthInfo>? GetDomDepthInfos(SymbolType type) => null;
    
    /// <inheritdoc/>
    public List<string>? GetDomDepthDescriptions(SymbolType type) => null;
    
    /// <inheritdoc/>
    public DomDepthInfo? GetDomDepthInfo(Symbol symbol) => null;

    /// <inheritdoc/>
    public async Task<KlineData?> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool> asyncUpdateKlines)
    {
        // While banned no request is made; an empty result with no interval set is returned at
        // once.
        if (IsBanned)
            return new KlineData();

        var ct = cancellationToken ?? CancellationToken.None;

        ct.ThrowIfCancellationRequested();
        
        // Milliseconds one request can cover. Example: a value of 60 with a limit of 1000 gives
        // 60,000,000 ms, so a 150,000,000 ms range needs ceil(2.5) = 3 requests.
        long safeMaxMsLimit = (long)intervalType * KlinesCountLimit(intervalType) * 1000L;
        int totalRequests = (int)Math.Ceiling((decimal)(end - start) / safeMaxMsLimit);
        
        // An end at or before start gives zero or fewer requests and returns an empty result
        // tagged with the interval.
        if (totalRequests <= 0)
            return new KlineData { IntervalType = intervalType };

        var allKlines = new List<Kline>(4096);
        const int maxRetries = 10;
        
        // Daily and longer intervals are fetched one chunk at a time, walking backward from end
        // toward start.
        if ((int)intervalType >= (int)KlineIntervalType.OneDay)
        {
            var currentEnd = end;
            long continuousChunkSpan = safeMaxMsLimit;

            while (currentEnd > start)
            {
                ct.ThrowIfCancellationRequested();

                // Each chunk ends where the previous one began. The last chunk is clipped at
                // start, so the chunks never reach before the requested range.
                long chunkStart = Math.Max(start, currentEnd - continuousChunkSpan);
                Kline[]? chunkKlines = null;

                int attempt = 0;
                // Up to 10 attempts per chunk, waiting 100, 200, … 1000 ms after each failed one
                // (5.5 s at most). A ban flag set by REST error processing stops retrying early.
                while (attempt < maxRetries && !IsBanned)
                {
                    ct.ThrowIfCancellationRequested();
                    attempt++;

                    var result = await RequestKlinesInternal(symbol, intervalType, chunkStart, currentEnd, ct).ConfigureAwait(false);
                    if (result != null)
                    {
                        chunkKlines = result;
                        break;
                    }

                    await Task.Delay(100 * attempt, ct).ConfigureAwait(false);
                }

                // A chunk that failed every attempt ends the walk; klines already gathered are
                // still returned.
                if (chunkKlines == null)
                    break;

                // An empty chunk means no older data exists. The callback gets it with true to
                // signal the end of history, and the walk stops.
                if (chunkKlines.Length == 0)
                {
                    asyncUpdateKlines?.Invoke(chunkKlines, true);
                    break;
                }

                // allKlines here fills newest chunk first, because chunks are fetched from end
                // backward.
                allKlines.AddRange(chunkKlines);
                asyncUpdateKlines?.Invoke(chunkKlines, false);

                currentEnd = chunkStart;
            }
        }
        else
        {
            // Shorter intervals fetch all chunks in parallel. Each chunk gets a completion source
            // that resolves with its klines, or with null on failure.
            var tcs = new TaskCompletionSource<Kline[]?>[totalRequests];
            for (int i = 0; i < totalRequests; i++)
                tcs[i] = new TaskCompletionSource<Kline[]?>(TaskCreationOptions.RunContinuationsAsynchronously);

            var chunks = new Kline[]?[totalRequests];
            
            for (int i = 0; i < totalRequests; i++)
            {
                int localIndex = i;
                // Chunk i covers [start + i·span, min(end, start + (i+1)·span)], so the last chunk
                // may be shorter than span.
                long chunkStart = start + safeMaxMsLimit * localIndex;
                long chunkEnd = Math.Min(end, chunkStart + safeMaxMsLimit);

                // Fire-and-forget; the task never throws outward, because every outcome lands in
                // its completion source.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var chunkKlines = await RequestKlinesInternal(symbol, intervalType, chunkStart, chunkEnd, ct).ConfigureAwait(false);
                        tcs[localIndex].TrySetResult(chunkKlines);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancellation not caused by the caller's token, for example a timeout,
                        // counts as a failure and gets retried below. A caller cancel propagates
                        // as cancellation.
                        if (!ct.IsCancellationRequested)
                            tcs[localIndex].TrySetResult(null);
                        else
                            tcs[localIndex].TrySetCanceled(ct);
                    }
                    catch
                    {
                        tcs[localIndex].TrySetResult(null);
                    }
                });
            }
            
            try
            {
                // Results are awaited from the newest chunk back to the oldest, so the callback
                // receives recent data first.
                for (int activeIndex = totalRequests - 1; activeIndex >= 0; activeIndex--)
                {
                    ct.ThrowIfCancellationRequested();
                
                    var ready = await tcs[activeIndex].Task.ConfigureAwait(false);
                
                    if (ready is null)
                    {
                        // A failed chunk is retried serially with the same 100·attempt ms backoff
                        // and the same bounds as the first request.
                        int attempt = 0;
                        while (attempt < maxRetries && !IsBanned)
                        {
                            ct.ThrowIfCancellationRequested();
                            attempt++;
                            await Task.Delay(100 * attempt, ct).ConfigureAwait(false);
                            
                            long chunkStart = start + safeMaxMsLimit * activeIndex;
                            long chunkEnd = Math.Min(end, chunkStart + safeMaxMsLimit);
                            
                            var result = await RequestKlinesInternal(symbol, intervalType, chunkStart, chunkEnd, ct).ConfigureAwait(false);
                            if (result is not null)
                            {
                                ready = result;
                                break;
                            }
                        }
                    }

                    // A chunk that still failed after retries is left null and is missing from the
                    // result; no error is raised for it.
                    if (ready is not null)
                    {
                        chunks[activeIndex] = ready;
                        asyncUpdateKlines?.Invoke(ready, false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, ex);
            }
            finally
            {
                // Assembles all successful chunks in index order, which is ascending time order,
                // whether the loop finished, was cancelled or failed.
                for (int i = 0; i < totalRequests; i++)
                {
                    if (chunks[i] is not null)
                        allKlines.AddRange(chunks[i]!);
                }
            }
        }
        
        return new KlineData
        {
            Klines = allKlines,
            IntervalType = intervalType,
        };
    }

    /// <inheritdoc/>
    public async Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // USDT-settled and USDC-settled contracts are fetched in turn. If either returns null, an
        // empty list is returned and the other set is discarded.
        var restService = _client;
        var symbolList = new List<Symbol>();
        var usdtSymbols = await CreateSymbols(restService, BitgetSymbolType.USDT_FUTURES, cancellationTokenSource).ConfigureAwait(false);
        if (usdtSymbols == null)
            return symbolList;

        var usdcSymbols = await CreateSymbols(restService, BitgetSymbolType.USDC_FUTURES, cancellationTokenSource).ConfigureAwait(false);
        if (usdcSymbols == null)
            return symbolList;
        
        symbolList.AddRange(usdtSymbols);
        symbolList.AddRange(usdcSymbols);
        
        return symbolList;
    }
	
    /// <inheritdoc/>
    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame) => 
        this[type].KlineIntervalEquals(klineInterval, timeFrame);
    
    /// <inheritdoc/>
    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        // A two-hour timeframe is also satisfied by one-hour klines; every other pair must match
        // exactly.
        if (timeFrame == KlineIntervalType.TwoHours && klineInterval == KlineIntervalType.OneHour) 
            return true;
        
        return klineInterval == timeFrame;
    }

    /// <inheritdoc/>
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        var restService = _client;
        // Without a live client no request is attempted and an empty array is returned.
        if (restService is null or { IsDisposed: true })
            return [];

        try
        {
            // Asks for the 100 most recent public fills of the symbol; productType is derived from
            // the symbol type and quote asset.
            var args = new Dictionary<string, object>(3, StringComparer.OrdinalIgnoreCase)
            {
                { "symbol", symbol.Name },
                { "productType", symbol.Type.ConvertToSymbolType(symbol.QuoteAsset) },
                { "limit", 100 },
            };
            
            var ct = cancellationToken ?? CancellationToken.None;
            
            // The caller's token and a 15-second timeout are linked, so whichever fires first
            // cancels the request.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            
            var response = await restService.SendPublicAsync<BitgetRestResponse<BitgetTrade[]>>("/api/v2/mix/market/fills", HttpMethod.Get, linkedCts.Token, args).ConfigureAwait(false);

            // A successful response clears the ban flag that REST error processing may have set.
            IsBanned = false;
            
            if (response.Data == null)
                return [];

            var ticks = new Tick[response.Data.Length];

            for (int i = 0; i < response.Data.Length; i++)
                ticks[i] = response.Data[i].ToTick(symbol);

            return ticks;
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, [Type, "MarketData", symbol.Type], e);
        }
        
        return [];
    }

    /// <inheritdoc/>
    public async Task<long?> GetServerTimeAsync()
    {
        var restService = _client;
        if (restService is null or { IsDisposed: true })
            return null;

        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Local times around the request are taken to estimate latency and clock offset.
            long probeStartMs = TradingCore.GetFastUnixTimeMs();
            var response = await restService.SendPublicAsync<BitgetRestResponse<BitgetServerTime>>("/api/v2/public/time", HttpMethod.Get, timeoutCts.Token).ConfigureAwait(false);

            long probeEndMs = TradingCore.GetFastUnixTimeMs();
            long serverMs = new DateTimeOffset(response.Data!.ServerTime).ToUnixTimeMilliseconds();
            long roundTripMs = probeEndMs - probeStartMs;

            // A negative round trip means the local clock moved backwards. The server time is
            // still returned, but no sample is recorded.
            if (roundTripMs < 0)
                return serverMs;

            // Offset is server time minus the local midpoint of the request. Example: sent at
            // 1,000,000 and answered at 1,000,200 gives a round trip of 200 and a midpoint of
            // 1,000,100; a server time of 1,000,350 gives an offset of +250 ms.
            long offsetMs = serverMs - (probeStartMs + roundTripMs / 2);

            // Samples with round trips over 500 ms are dropped, since half the round trip is a
            // poor guess of one-way delay then.
            if (roundTripMs <= 500)
                TimeSyncer.AddSample(roundTripMs, offsetMs);

            return serverMs;
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Exchange.Type, SymbolType, "Market"], e);
        }
        
        return null;
    }
	
    /// <inheritdoc/>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        // Walks every stored symbol and removes those whose ServerHashCode matches an entry in
        // removeList; the cost grows with the product of the two counts.
        Symbol[] symbolList = Storage.GetSymbols(false);

        for (int i = 0; i < symbolList.Length; i++)
        {
            var symbol = symbolList[i];

            if (removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode)))
                Storage.Remove(symbol);
        }
    }

    /// <inheritdoc/>
    public OrderBook CreateOrderBook(Symbol symbol) => new BitgetOrderBook(symbol);

    /// <inheritdoc/>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        // Two passes: the first counts futures entries to size the array exactly; the second
        // builds them.
        const int initialSymbolCount = 0;

        int count = initialSymbolCount;
        foreach (var symbol in addList)
        {
            if (symbol.Type == SymbolType)
                ++count;
        }

        // Nothing is inserted when addList holds no futures symbols.
        if (count == 0)
            return;

        var symbols = new Symbol[count];

        count = initialSymbolCount;
        for (int i = 0; i < addList.Count; i++)
        {
            var commonSymbol = addList[i];

            if (commonSymbol.Type != SymbolType) 
                continue;
            
            // Each entry gets a fresh Symbol bound to this exchange. Map copies the data over and
            // Initialize attaches it to this provider before storage.
            var symbol = new Symbol(commonSymbol.Name, Exchange.Type, commonSymbol.Type);
            
            commonSymbol.Map(symbol);
            symbol.Initialize(this);
            
            symbols[count++] = symbol;
        }
            
        Storage.AddRange(symbols, SymbolType, insertMode);
    }
    
    private BitgetSocketRequest CreateSubscriptionRequest(string operation, List<Dictionary<string, string>> args)
    {
        return new BitgetSocketRequest(operation, args);
    }

    private void HandleOrderBookUpdate(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        // Deserializes straight from the UTF-8 frame without building an intermediate string.
        var orderBookUpdateMessage = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetOrderBookMessage[]>>(data);
        
        if(orderBookUpdateMessage == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.EmptyVariable, ["BitgetFuturesOrderbookMessage", System.Text.Encoding.UTF8.GetString(data)]);
            return;
        }

        if (orderBookUpdateMessage.Data == null)
            return;

        // Frames for symbols not in storage are dropped.
        var symbol = Exchange.SymbolStorage[orderBookUpdateMessage.Args.InstrumentId, SymbolType];
        if (symbol == null)
            return;

        // Determine action value as bytes for efficient comparison without string allocations
        var actionSpan = data.ExtractActionValue();

        foreach (var update in orderBookUpdateMessage.Data)
        {
            // A null conversion ends handling of the whole frame, not just this entry.
            var orderBookUpdate = update.ToOrderBookUpdate(symbol);
            if (orderBookUpdate == null)
                return;

            // A snapshot restarts the local book before it is applied as a forced full update;
            // otherwise entries are incremental updates.
            if (actionSpan.StartsWith(BitgetConsts.SnapshotActionBytes))
            {
                symbol.OrderBook.RestartProcess();
                
                orderBookUpdate.IsSnapshot = true;
                symbol.OnForceOrderBookUpdate(orderBookUpdate);
            }
            else
            {
                symbol.OnOrderBookUpdate(orderBookUpdate);
                
                if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
                {
                    // Market ping is local receive time moved onto the server clock minus the
                    // exchange event time. Example: received at 10,000 with an offset of 40 and an
                    // event time of 9,990 gives 50 ms. Values of zero or below are discarded.
                    long ping = receivedAtMs + TimeSyncer.OffsetMs - update.Timestamp;
                    if (ping > 0)
                    {
                        PingHandler.AddMarketSample(symbol, ping);
                
                        // After warm-up the UI is refreshed at most every 300 ms per symbol.
                        if (symbol.IsPingWarmedUp)
                        {
                            if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                            {
                                TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                                symbol.LastPingUIUpdate = receivedAtMs;
                            }
                        }
                        else if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                        {
                            if (symbol.LastPingUIUpdate == 0)
                            {
                                symbol.LastPingUIUpdate = receivedAtMs;
                                continue;
                            }

                            symbol.IsPingWarmedUp = true;
                        }
                    }
                }
            }
        }
    }

    private void HandleTradeUpdate(ReadOnlySpan<byte> data)
    {
        // The action value is read from the raw bytes, so snapshot frames are dropped before
        // paying for deserialization.
        var actionSpan = data.ExtractActionValue();
        if (actionSpan.StartsWith(BitgetConsts.SnapshotActionBytes))
            return; // historical snapshot — no new ticks

        var tradeMessage = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetTradeMessage[]>>(data);
        if (tradeMessage == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.EmptyVariable, ["BitgetFuturesTradeMessage", System.Text.Encoding.UTF8.GetString(data)]);
            return;
        }

        var trades = tradeMessage.Data;
        if (trades is not { Length: > 0 })
            return;

        // Unknown symbols are logged with the first trade, then the frame is dropped.
        var symbol = Exchange.SymbolStorage[tradeMessage.Args.InstrumentId, SymbolType];
        if (symbol == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, [Exchange.Type, tradeMessage.Data.FirstOrDefault()]);
            return;
        }

        // Ticks are delivered from the last array element to the first.
        for (int i = trades.Length - 1; i >= 0; i--)
        {
            var tick = trades[i].ToTick(symbol);
            symbol.OnTickUpdate(tick);
        }
    }

    private void HandleTickerUpdate(ReadOnlySpan<byte> data)
    {
        var tickerResponse = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketDataMessage<BitgetFuturesTickerMessage[]>>(data);
        if (tickerResponse == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.EmptyVariable, ["BitgetFuturesTickerMessage", System.Text.Encoding.UTF8.GetString(data)]);
            return;
        }
        // A frame without data is ignored silently; only a failed parse is logged.
        if (tickerResponse.Data == null)
            return;
        
        foreach (var item in tickerResponse.Data)
        {
            var symbol = Exchange.SymbolStorage[item.Symbol, SymbolType];
            if (symbol == null)
                continue;
            
            var ticker = item.ToTicker(Exchange, SymbolType);

            if (ticker.HasValue)
                symbol.OnTickersUpdate(ticker.Value);
            
            // Funding time is moved from the server clock onto the local clock by subtracting the
            // current offset. Both funding fields must be present.
            if (item is { FundingRate: not null, NextFundingTime: not null })
                symbol.OnFundingInfoUpdate(item.FundingRate, item.NextFundingTime - TimeSyncer.OffsetMs);
        }
    }
    
    /// <summary>
    /// Shared dispatcher for watchlist sockets and per-symbol combined sockets; it routes by the
    /// channel name bytes without deserializing first.
    /// </summary>
    private void WatchlistSocketOnMessage(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            var channelSpan = data.ExtractChannelName();
            if (channelSpan.IsEmpty)
                return;
                
            if (channelSpan.StartsWith(BitgetConsts.OrderBookChannelNameBytes))
            {
                HandleOrderBookUpdate(data, receivedAtMs);
            }
            else if (channelSpan.StartsWith(BitgetConsts.TradeChannelNameBytes))
            {
                HandleTradeUpdate(data);
            }
            else if (channelSpan.StartsWith(BitgetConsts.TickerChannelNameBytes))
            {
                // Ticker frames pass through the throttle first, so only the frames it admits are
                // deserialized.
                if (_tickerThrottle.ShouldHandle(data, receivedAtMs))
                    HandleTickerUpdate(data);
            }
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, System.Text.Encoding.UTF8.GetString(data), e);
        }
    }

    /// <summary>
    /// Adapts the dispatcher to the socket event signature used by SubscribeAsync; the socket
    /// argument is not needed.
    /// </summary>
    private void UnifiedSocketEventHandler(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs) =>
        WatchlistSocketOnMessage(data, receivedAtMs);
    
    private void ListingSocketOnMessage(ReadOnlySpan<byte> data)
    {
        try
        {
            var channelSpan = data.ExtractChannelName();
            if (channelSpan.IsEmpty)
                return;

            // Read the payload action value as bytes — no string allocation needed
            var actionSpan = data.ExtractActionValue();
            // Only a live trade proves the symbol has started trading; the snapshot sent on
            // subscribe is ignored.
            if (actionSpan.StartsWith(BitgetConsts.SnapshotActionBytes))
                return; // initial snapshot, not a live trade
            
            var tradeMessage = JsonSerializer.Generic.Utf8.Deserialize<BitgetSocketMessage<BitgetTradeMessage[]>>(data);
            
            if(tradeMessage == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.EmptyVariable, ["BitgetFuturesTradeMessage", System.Text.Encoding.UTF8.GetString(data)]);
                return;
            }
            
            var symbol = Exchange.SymbolStorage[tradeMessage.Args.InstrumentId, SymbolType];
            if (symbol != null)
            {
                // The listing subscription is dropped first, so later trades on this socket do not
                // repeat the status change.
                UnsubscribeListing(symbol);
                
                // A mapped copy is stored in Modify mode, so the stored symbol's status becomes
                // Trading.
                var commonSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(commonSymbol);
                
                commonSymbol.Status = TradeStatus.Trading;
                Storage.AddRange([commonSymbol], SymbolType, SymbolsStorageInsertMode.Modify);
            }
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, System.Text.Encoding.UTF8.GetString(data), e);
        }
    }
    
    private async Task<Kline[]?> RequestKlinesInternal(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken)
    {
        // Returns null rather than throwing when there is no live client. Callers treat null as a
        // retryable failure and an empty array as no data.
        var restService = _client;
        if (restService is null or { IsDisposed: true })
            return null;
        
        try
        {
            var convertedInterval = intervalType.ConvertToKlineIntervalType();
            var args = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "productType", symbol.Type.ConvertToSymbolType(symbol.QuoteAsset) },
                { "granularity", convertedInterval.GetContractKlineDescription() },
                { "limit", KlinesCountLimit(intervalType) }
            };
                
            // A zero start or end is left out of the query, leaving that bound to the exchange's
            // default.
            if (start != 0) args.Add("startTime", start);
            if (end != 0) args.Add("endTime", end);
            
            var ct = cancellationToken ?? CancellationToken.None;

            // Outstanding request tokens registry with a limit
            await VerifyRateLimit(ct).ConfigureAwait(false);
            
            // A 15-second timeout is linked with the caller's token, as in RequestTicks.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            
            var response = await restService.SendPublicAsync<BitgetRestResponse<BitgetFuturesKline[]>>("/api/v2/mix/market/candles", HttpMethod.Get, linkedCts.Token, args).ConfigureAwait(false);

            IsBanned = false;
            
            if (response.Data == null)
                return null;
            
            // An empty but present list is returned as an empty array, which the daily-interval
            // walk treats as the end of history.
            if (response.Data.Length == 0)
                return [];

            int length = response.Data.Length;
            var klines = new Kline[length];

            for (int i = 0; i < length; i++)
                klines[i] = response.Data[i].ToKline(intervalType);

            return klines;
        }
        catch (OperationCanceledException)
        {
            // Ignore
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, [intervalType, Type, SymbolType, "MarketData"], e);
        }

        return null;
    }

    private BitgetRestService? CreateClient()
    {
        try
        {
            // Uses the exchange proxy only when all traffic is routed through it. A custom handler
            // also sets the proxy flag.
            return new(HttpUtility.Create(_handler, Proxy), baseUrl: BitgetConsts.DefaultBaseRESTUrl, useProxy: Proxy != null || _handler != null);
        }
        catch (Exception)
        {
            throw;
        }
    }

    private async Task StartServerTimePingAsync()
    {
        // A still-running loop is stopped first, so reconnects never leave two loops sharing _cts.
        if (_serverTimePingTask is { IsCompleted: false })
            await StopServerTimePingAsync().ConfigureAwait(false);
            
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        
        // Every 20 s the loop re-probes server time, which keeps adding clock-offset samples used
        // by the ping and funding-time maths.
        _serverTimePingTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                await GetServerTimeAsync().ConfigureAwait(false);
            }
        });
    }

    private async Task StopServerTimePingAsync()
    {
        // Cancel before waiting so the delay inside the loop wakes immediately.
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            await _cts.CancelAsync().ConfigureAwait(false);
            _cts?.Dispose();
            _cts = null;
        }

        // Give a little time for task to complete
        if (_serverTimePingTask != null)
        {
            // Waits at most one second; a probe still in flight is left to finish on its own.
            await Task.WhenAny(_serverTimePingTask, Task.Delay(1000)).ConfigureAwait(false);
            _serverTimePingTask = null;
        }
    }

    private Task<bool> SubscribeAsync(Symbol symbol, SubscriptionParams subscriptionParams, ExchangeWebSocket.OnMessageReceivedEventHandler eventHandler)
    {
        // Only sockets of a connected provider are created; otherwise false is returned and the
        // request is logged.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [subscriptionParams.Type, Type, SymbolType]);
            return Task.FromResult(false);
        }

        bool reconnect = false;
        var subscribeRequestList = new List<ISocketRequest>();
        using (_lockObject.EnterScope())
        {
            int symbolHash = symbol.GetHashCode();
            // Each symbol has at most one combined socket, found by OwnerHash; a new one also
            // forwards its status changes to OnSocketStatusChanged.
            var webSocket = _combinedWebSockets.Find(item => item.OwnerHash == symbolHash);
            if (webSocket == null)
            {
                webSocket = new CombinedWebSocketWrapper(symbolHash, null, BitgetConsts.GetPeriodicPingArgs());
                webSocket.StatusChanged += StatusChanged;

                reconnect = true;
                
                _combinedWebSockets.Add(webSocket);
            }
    
            // Each requested flag becomes its own subscribe request, and flags already active on
            // the socket are skipped.
            foreach (var subType in subscriptionParams.Type.GetUniqueFlags())
            {
                if (webSocket.IsSubscribed(subType))
                    continue;

                var subscriptionArgs = BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(subType, subscriptionParams));
                subscribeRequestList.Add(new BitgetSocketRequest("subscribe", subscriptionArgs));
            }

            // A new socket sends the requests once it connects; an existing one gets them
            // immediately. The result is true even when no new request was needed.
            if (reconnect)
                webSocket.Connect(BitgetConsts.SocketPublicUrl, subscribeRequestList, proxy: Proxy, action: eventHandler);
            else
                webSocket.Subscribe(subscribeRequestList);
        }
        
        return Task.FromResult(true);
    }
    
    private bool UnsubscribeCombinedOrderBookWebsocket(Symbol symbol, SubscriptionParams param)
    {
        using (_lockObject.EnterScope())
        {
            int symbolHash = symbol.GetHashCode();
            var webSocket = _combinedWebSockets.Find(item => item.OwnerHash == symbolHash);
            if (webSocket == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, [symbol, param.Type]);
                return false;
            }

            // Sends an unsubscribe only for flags the socket agrees to drop; other flags are left
            // as they are.
            foreach (var subType in param.Type.GetUniqueFlags())
            {
                if (!webSocket.IsUnsubscribed(subType)) 
                    continue;
                
                var subscriptionArgs = BitgetMarketDataProviderHelper.GetSubscriptionArgs(symbol, new SubscriptionParams(subType, param));
                var unsubscribeRequest = new BitgetSocketRequest("unsubscribe", subscriptionArgs);
                
                webSocket.Unsubscribe(unsubscribeRequest);
            }

            // Once no flags remain, the status relay is detached before disconnect and dispose, so
            // closing raises no event through this provider.
            if (!webSocket.HasSubscription)
            {
                webSocket.StatusChanged -= StatusChanged;
                webSocket.Disconnect();
                webSocket.Dispose();
                
                _combinedWebSockets.Remove(webSocket);
            }
        }

        return true;
    }
    
    private async Task<List<Symbol>?> CreateSymbols(BitgetRestService? restService, BitgetSymbolType settlementAsset, CancellationTokenSource? cancellationTokenSource = null)
    {
        // Without a live client an empty list is returned, which GetSymbolsInfoAsync treats as
        // success.
        if (restService is null or { IsDisposed: true })
            return new List<Symbol>();

        try
        {
            var args = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "productType", EnumExtension.GetEnumMemberValue(settlementAsset) },
            };

            // Linked to the caller's source when one is given; in either case the request is cut
            // off after 120 seconds.
            using var cts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                
            cts.CancelAfter(TimeSpan.FromSeconds(120));
                
            var symbolsInfo = await restService.SendPublicAsync<BitgetRestResponse<BitgetContract[]>>("/api/v2/mix/market/contracts", HttpMethod.Get, cts.Token, args).ConfigureAwait(false);

            var symbolList = new List<Symbol>();
            if (symbolsInfo?.Data == null)
                return symbolList;

            foreach (var futuresContract in symbolsInfo.Data)
            {
                // Contracts the mapper cannot turn into a symbol are skipped. The rest are
                // initialized with this provider.
                var symbol = futuresContract.ToSymbol(Exchange);

                if (symbol == null) continue;

                symbolList.Add(symbol);
                symbol.Initialize(this);
            }

            return symbolList;
        }
        catch (DefaultRestException e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], e);
            e.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], e);
        }

        return null;
    }
    
    private bool IsHighVolumeSymbol(Symbol symbol, CancellationToken cancellationToken)
    {
        if (symbol.BaseAsset.StartsWith('r')) return true;

        int hash = symbol.GetHashCode();
        if (_highVolumeCache.TryGetValue(hash, out var cached))
            return cached;

        _highVolumeSemaphore.Wait(cancellationToken);
        try
        {
            // Double-check after acquiring lock
            if (_highVolumeCache.TryGetValue(hash, out cached))
                return cached;
            
            var result = IsHighVolumeSymbolInternal(symbol, cancellationToken);
            
            if (result.HasValue)
            {
                _highVolumeCache[hash] = result.Value;
                return result.Value;
            }

            return true; // default to true on degradation
        }
        finally
        {
            _highVolumeSemaphore.Release();
        }
    }

    private bool? IsHighVolumeSymbolInternal(Symbol symbol, CancellationToken cancellationToken)
    {
        var restService = _client;
        if (restService is null or { IsDisposed: true })
            return null;

        try
        {
            var args = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "granularity", "1Wutc" },
                { "limit", 10 },
            };

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            
            var response = restService.SendPublicAsync<BitgetRestResponse<BitgetSpotKline[]>>("/api/v2/mix/market/candles", HttpMethod.Get, linkedCts.Token, args).Result;
            
            return response.Data == null;
        }
        catch (OperationCanceledException)
        {
            // Ignore
        }
        catch
        {
            return true;
        }

        return null;
    }
    
    private Task UnsubscribeCombinedOrderBookWebsocket(BaseWebSocketWrapper webSocket) => CleanupWebSocketAsync(webSocket, true);
    
    private Task UnsubscribeWatchlistWebsocket(BaseWebSocketWrapper webSocket) => CleanupWebSocketAsync(webSocket, false);

    private Task UnsubscribeListingWebsocket(BaseWebSocketWrapper webSocket) => CleanupWebSocketAsync(webSocket, false);
    
    /// <summary>
    /// Combined sockets pass true so the status relay is detached before the socket closes; other
    /// socket kinds never attach it.
    /// </summary>
    private async Task CleanupWebSocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        if (unsubscribeStatusChanged)
            webSocket.StatusChanged -= StatusChanged;
        
        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }
    
    /// <summary>
    /// Relays a socket's status change to the provider's listeners, keeping the socket as the
    /// sender.
    /// </summary>
    private void StatusChanged(object? sender, ConnectionStatus e)
    {
        OnSocketStatusChanged?.Invoke(sender, e);
    }

    private static async Task VerifyRateLimit(CancellationToken ct)
    {
        // Sliding window of 15 requests per 1000 ms. Entries older than a second are trimmed, and
        // the caller takes a slot and returns as soon as one is free.
        while (!ct.IsCancellationRequested)
        {
            long waitTime = 0;
        
            lock (_rateLimitLock)
            {
                long now = Environment.TickCount64;
                while (_requestTimestamps.Count > 0 && now - _requestTimestamps.Peek() >= 1000)
                {
                    _requestTimestamps.Dequeue();
                }

                if (_requestTimestamps.Count < 15)
                {
                    _requestTimestamps.Enqueue(now);
                    break;
                }

                // Time until the oldest entry leaves the window. Example: the oldest at 5,000 and
                // now at 5,400 gives 600 ms.
                waitTime = _requestTimestamps.Peek() + 1000 - now;
            }
        
            // Sleeps at least 1000 ms even when the window frees sooner, so the 600 ms case waits
            // a full second. Cancellation during the wait throws out of the method.
            await Task.Delay((int)Math.Max(1000, waitTime), ct).ConfigureAwait(false);
        }
    }
}

/*
 * Streams MEXC futures market data and serves the matching REST requests. ConnectAsync builds a
 * REST client, checks the link with a server-time ping and loads symbols if needed. It then marks
 * the provider Connected, starts a 20-second keep-alive ping and subscribes pre-trading symbols to
 * a listing trade feed. Three groups of websocket wrappers are kept under one lock: combined
 * sockets (one per symbol, for book, trades, tickers), watchlist sockets (ticker plus funding
 * rate, batched) and listing sockets (trades only). Incoming frames are routed by channel name to
 * handlers that push updates into the symbols from Exchange.SymbolStorage. On its first trade, a
 * listing symbol is replaced in storage by a copy marked Trading.
 */
using System.Runtime.CompilerServices;
using System.Text;
using EnumsNET;
using SpanJson;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Mexc.MarketData;

/// <summary>
/// MEXC Futures market data provider.
/// Tracks pre-trading symbols and switches them to trading on their first trade.
/// </summary>
internal sealed class MexcFuturesMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// Most symbols one watchlist or listing socket is filled with. A full batch of 28 watchlist
    /// symbols turns into 56 subscribe requests, because each symbol needs a ticker and a
    /// funding-rate channel.
    /// </summary>
    public int MaxSymbolSubscribedCount => 28;

    /// <summary>
    /// Watchlist, combined and listing wrappers are kept in separate lists. Every read or change of
    /// these lists goes through _locker, including the copies UnsubscribeAllAsync takes before it
    /// disconnects.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _watchlistWebSockets = [];
    private readonly List<CombinedWebSocketWrapper> _combinedWebSockets = [];
    private readonly List<ListingWebSocketWrapper> _listingWebSockets = [];
    /// <summary>
    /// Guards the three wrapper lists. It also makes each find-or-create-then-subscribe sequence on
    /// a wrapper atomic.
    /// </summary>
    private readonly Lock _locker = new();
    /// <summary>
    /// Optional HTTP handler. When set, CreateRestService passes it into the HTTP client it builds
    /// instead of a default one.
    /// </summary>
    private readonly HttpMessageHandler? _handler;
    /// <summary>
    /// Passed to every watchlist and listing Connect call as its request-line limit. A full
    /// watchlist batch produces 56 requests and a full listing batch 28.
    /// </summary>
    private readonly int _maxRequestLines = 100;

    /// <summary>
    /// Created fresh on every ConnectAsync and disposed on disconnect. Every REST helper first
    /// checks it for null or disposed and returns an empty result in that case, so calls made
    /// before connecting do not throw.
    /// </summary>
    private MexcRestService? _restService;
    /// <summary>
    /// Cancellation source and task of the keep-alive ping loop. Both are replaced together in
    /// StartKeepAliveAsync and cleared in StopKeepAliveAsync.
    /// </summary>
    private CancellationTokenSource? _keepAliveCts;
    private Task? _keepAliveTask;
    /// <summary>
    /// Set once the symbol list has been fetched through SymbolsManager. Later reconnects skip the
    /// fetch, because nothing shown here resets this flag.
    /// </summary>
    private bool _symbolsLoaded;

    #region Constructor

    /// <summary>
    /// MEXC Futures market data provider.
    /// </summary>
    public MexcFuturesMarketDataProvider(
        MarketDataProviderType type,
        IExchange exchange,
        HttpMessageHandler? handler = null)
    {
        Type            = type;
        Exchange        = exchange;
        // Market data here uses only public endpoints, so the provider starts without a
        // credential.
        Credential      = null;
        _handler        = handler;
    }

    #endregion

    #region Events

    public event EventHandler? OnConnect;

    public event EventHandler? OnDisconnect;

    public event EventHandler<ConnectionStatus>? OnStatusChanged;

    /// <summary>
    /// Raised for status changes of the combined per-symbol sockets only. Watchlist and listing
    /// wrappers are created in this class without attaching the forwarding handler.
    /// </summary>
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    #endregion

    #region Properties

    /// <summary>
    /// Exchange.
    /// </summary>
    public IExchange Exchange { get; private set; }

    /// <summary>
    /// Exchange proxy settings.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;

    /// <summary>
    /// Server time syncer.
    /// </summary>
    public ServerTimeSyncer TimeSyncer { get; } = new();

    /// <summary>
    /// Credential used for this provider.
    /// </summary>
    public ExchangeCredential? Credential { get; set; }

    /// <summary>
    /// Symbol storage.
    /// </summary>
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

    /// <summary>
    /// Indicates that OHLCV klines have a close state.
    /// </summary>
    public bool KlinesHasCloseState => false;

    /// <summary>
    /// Indicates that provider allows caching.
    /// </summary>
    public bool CacheSavingEnabled => true;

    /// <summary>
    /// Indicates that provider has combined updates, like orderbookUpdate.
    /// </summary>
    public bool HasCombinedDepth => false;

    /// <summary>
    /// Default asset for the futures market.
    /// </summary>
    public string DefaultAsset => "USDT";


    /// <summary>
    /// Provider status.
    /// </summary>
    public ConnectionStatus Status
    {
        get;
        private set
        {
            // The event fires only on a real change. Setting the same status twice, as the error
            // paths in ConnectAsync can, notifies listeners once.
            if (value == field)
            {
                return;
            }

            field = value;
            OnStatusChanged?.Invoke(this, field);
        }
    } = ConnectionStatus.Disconnected;

    /// <summary>
    /// Provider visual status.
    /// </summary>
    public ExchangeStatus ShortStatus
    {
        get
        {
            // Folds the detailed connection status into three display states. Any status not
            // listed, for example Disabled, which ConnectAsync also checks for, ends in the
            // throwing default arm.
            return Status switch
            {
                ConnectionStatus.None          => ExchangeStatus.Disconnected,
                ConnectionStatus.Disconnected  => ExchangeStatus.Disconnected,
                ConnectionStatus.Disposed      => ExchangeStatus.Disconnected,
                ConnectionStatus.Connected     => ExchangeStatus.Connected,
                ConnectionStatus.Connecting    => ExchangeStatus.InProgress,
                ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
                ConnectionStatus.Reconnecting  => ExchangeStatus.InProgress,
                _                              => throw new InvalidOperationException($"Unsupported connection status: {Status}"),
            };
        }
    }

    public MarketDataProviderType Type { get; }

    public bool IsBanned { get; set; }

    #endregion

    #region Private properties

    private static SymbolType SymbolType => SymbolType.Future;

    #endregion

    #region Index properties

    /// <summary>
    /// Forwards to the exchange's provider for the requested market type. The KlineIntervalEquals
    /// overload that takes a SymbolType goes through this, so it may run another provider's rule.
    /// </summary>
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    #endregion

    #region Klines

    /// <summary>
    /// Start day timeframe in the first day 00:00:00 in seconds.
    /// </summary>
    /// <param name="symbol">Symbol.</param>
    /// <returns>Start day timeframe timestamp in seconds.</returns>
    public int StartDayTimeframe(Symbol symbol)
    {
        // Returns zero, so day timeframes are counted from the Unix epoch itself.
        return 0;
    }

    public int KlinesCountLimit(KlineIntervalType interval)
    {
        // Upper bound on klines per REST call. RequestKlines multiplies it by the interval to size
        // each request segment.
        return 2000;
    }

    /// <summary>
    /// Start week timeframe 1970-01-05 00:00 UTC.
    /// The week timeframe starts on Monday.
    /// </summary>
    /// <param name="symbol">Symbol.</param>
    /// <returns>Start week timeframe timestamp in seconds.</returns>
    public long StartWeekTimeframe(Symbol symbol)
    {
        // 345,600 seconds is 4 × 86,400, which is 1970-01-05 00:00 UTC, the first Monday after the
        // epoch.
        return 345_600;
    }

    #endregion

    #region Connection

    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // A second call while Connected or Disabled does nothing and returns false. A call made
        // while Connecting is not blocked and runs the whole sequence again.
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
        {
            return false;
        }

        Status = ConnectionStatus.Connecting;

        try
        {
            // Any REST client from an earlier session is disposed first, so only one client is
            // live per provider.
            _restService?.Dispose();
            _restService = CreateRestService();

            // The ping doubles as a reachability check. It also gives TimeSyncer its first sample
            // before any socket latency is computed from it.
            var time = await GetServerTimeAsync().ConfigureAwait(false);
            if (!time.HasValue)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // Symbols are fetched here only when SymbolsManager has not already loaded them from
            // gRPC and this provider has not fetched them before.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_symbolsLoaded)
            {
                var symbols = await TradingCore.SymbolsManager
                    .GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false);
                if (!symbols)
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }

                _symbolsLoaded = true;
            }

            // Status must be Connected before SubscribeListing runs, because that method refuses
            // to subscribe in any other state.
            Status = ConnectionStatus.Connected;
            await StartKeepAliveAsync().ConfigureAwait(false);
            OnConnect?.Invoke(this, EventArgs.Empty);
            // Pre-trading futures symbols get a trade feed. Their first trade is what moves them
            // to the Trading status in HandleWebSocketListingUpdate.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));
            // The method's result is the SymbolsManager readiness, not just this provider's
            // connection. The provider can be Connected and still return false if the manager's
            // second fetch fails.
            var ready = TradingCore.SymbolsManager.State == ConnectionStatus.Connected;
            if (!ready)
            {
                ready = await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, null).ConfigureAwait(false);
            }

            return ready;
        }
        catch (DefaultRestException ex)
        {
            // REST failures go to the shared exception processing before the provider falls back
            // to Disconnected. Other exceptions are logged only.
            ex.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: ex);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
    }

    public async Task<bool> DisconnectAsync()
    {
        // Any status other than Disconnected continues, including Connecting and Disposed.
        if (Status == ConnectionStatus.Disconnected)
        {
            return false;
        }

        Status = ConnectionStatus.Disconnecting;

        try
        {
            // The ping loop is cancelled before the sockets and the REST client are released. The
            // loop is given up to one second to finish.
            await StopKeepAliveAsync().ConfigureAwait(false);

            await UnsubscribeAllAsync().ConfigureAwait(false);

            // The lists are cleared only after UnsubscribeAllAsync has disconnected and disposed
            // the copies it took. Wrappers are therefore closed before they drop out of tracking.
            lock (_locker)
            {
                _combinedWebSockets.Clear();
                _watchlistWebSockets.Clear();
                _listingWebSockets.Clear();
            }

            _restService?.Dispose();
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.MarketDataProviderDisconnectionError, SymbolType, Type, exception: ex);
            // On an exception the status stays Disconnecting and OnDisconnect is not raised.
            return false;
        }

        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public async Task<bool> UnsubscribeAllAsync()
    {
        List<BaseWebSocketWrapper> combinedCopy;
        List<BaseWebSocketWrapper> watchlistCopy;
        List<BaseWebSocketWrapper> listingCopy;

        // Snapshots are taken under the lock so the awaits below run without holding it, and list
        // changes made meanwhile do not disturb the enumeration.
        lock (_locker)
        {
            combinedCopy   = new List<BaseWebSocketWrapper>(_combinedWebSockets);
            watchlistCopy  = new List<BaseWebSocketWrapper>(_watchlistWebSockets);
            listingCopy    = new List<BaseWebSocketWrapper>(_listingWebSockets);
        }

        // All wrappers are closed in parallel. Only the combined ones have the status handler
        // detached, because only they had it attached.
        await Task.WhenAll(combinedCopy.Select(ws => UnsubscribeAndDisposeAsync(ws, true))
                                       .Concat(watchlistCopy.Select(ws => UnsubscribeAndDisposeAsync(ws, false)))
                                       .Concat(listingCopy.Select(ws => UnsubscribeAndDisposeAsync(ws, false)))
                                       .ToList()).ConfigureAwait(false);

        return false;
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal is just a disconnect. A provider that is already Disconnected returns at once.
        await DisconnectAsync().ConfigureAwait(false);
    }

    void IMarketDataProvider.SaveToDB(ExchangeDBContext context) { }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context) { }

    #endregion

    #region Internal methods

    /// <summary>
    /// Each symbol gets one combined socket, found by the symbol's hash code. Every flag in the
    /// subscription type becomes one "sub.&lt;channel&gt;" request, but only if the wrapper is not
    /// already subscribed to it. Example: Trades | OrderBook on a new symbol gives "sub.deal" and
    /// "sub.depth", both sent with the initial Connect.
    /// </summary>
    private Task<bool> SubscribeBasicAsync(Symbol symbol, SubscriptionParams subscriptionParams,
                                           ExchangeWebSocket.OnMessageReceivedEventHandler onMessageReceived)
    {
        // Subscriptions are refused rather than queued while the provider is not Connected.
        // Callers see false.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.SubscriptionNotPossible, subscriptionParams.Type, Type, SymbolType);
            return Task.FromResult(false);
        }

        var isSocketCreated = false;
        List<ISocketRequest> requests = [];
        lock (_locker)
        {
            var wrapper = _combinedWebSockets.Find(item => item.OwnerHash == symbol.GetHashCode());
            if (wrapper is null)
            {
                // A new wrapper gets its own periodic ping and forwards its status changes through
                // OnSocketStatusChanged.
                wrapper = new CombinedWebSocketWrapper(symbol.GetHashCode(), periodicSubscription: CreatePingInterval());
                wrapper.StatusChanged += WebSocketOnSocketStatusChanged;
                isSocketCreated = true;
                _combinedWebSockets.Add(wrapper);
            }

            foreach (var subscription in subscriptionParams.Type.GetUniqueFlags())
            {
                if (!wrapper.IsSubscribed(subscription))
                {
                    var args = ConvertSymbolToDictionary(symbol);
                    requests.Add(new MexcFuturesSocketRequest($"sub.{ConvertSubscriptionToString(subscription)}", args));
                }
            }

            if (isSocketCreated)
            {
                // A new socket sends the collected requests as part of connecting. An existing one
                // just receives them as extra subscriptions, which may be an empty list if every
                // flag was already active.
                wrapper.Connect(MexcConsts.FuturesSocketUrl, requests, Proxy, onMessageReceived);
            }
            else
            {
                wrapper.Subscribe(requests);
            }
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Mirror of SubscribeBasicAsync. Each flag the wrapper reports as unsubscribed gets an
    /// "unsub.&lt;channel&gt;" request. Once the wrapper has no subscription left, it is detached,
    /// disconnected, disposed and removed, so the next subscribe for that symbol opens a fresh
    /// socket.
    /// </summary>
    private bool UnsubscribeBasicAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        lock (_locker)
        {
            var wrapper = _combinedWebSockets.Find(item => item.OwnerHash == symbol.GetHashCode());
            if (wrapper is null)
            {
                // Unsubscribing a symbol that has no combined socket is logged and reported as
                // false.
                ProgramCore.LogManager.Logging(
                    AppNotification.SubscriptionNotExist, symbol, subscriptionParams.Type);
                return false;
            }

            foreach (var subscription in subscriptionParams.Type.GetUniqueFlags())
            {
                if (wrapper.IsUnsubscribed(subscription))
                {
                    var args = ConvertSymbolToDictionary(symbol);
                    wrapper.Unsubscribe(new MexcFuturesSocketRequest($"unsub.{ConvertSubscriptionToString(subscription)}", args));
                }
            }

            if (!wrapper.HasSubscription)
            {
                wrapper.StatusChanged -= WebSocketOnSocketStatusChanged;
                wrapper.Disconnect();
                wrapper.Dispose();
                _combinedWebSockets.Remove(wrapper);
            }
        }

        return true;
    }

    private void WebSocketOnSocketStatusChanged(object? obj, ConnectionStatus status)
    {
        OnSocketStatusChanged?.Invoke(obj, status);
    }

    /// <summary>
    /// Builds the futures REST client on the optional handler and the active proxy. The last
    /// argument is true whenever either a proxy or a custom handler is in use.
    /// </summary>
    private MexcRestService CreateRestService()
    {
        try
        {
            return new MexcRestService(
                HttpUtility.Create(_handler, Proxy),
                MexcConsts.FuturesUrl,
                Proxy != null || _handler != null);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Used only by UnsubscribeAllAsync. The flag tells whether the forwarding handler must be
    /// detached, which is true only for combined wrappers.
    /// </summary>
    private async Task UnsubscribeAndDisposeAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        if (unsubscribeStatusChanged)
        {
            webSocket.StatusChanged -= WebSocketOnSocketStatusChanged;
        }

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    /// <summary>
    /// Starts a background loop that requests the server time every 20 seconds.
    /// </summary>
    private async Task StartKeepAliveAsync()
    {
        // A loop that is still running is stopped first, so repeated connects never leave two ping
        // loops alive.
        if (_keepAliveTask is not null && !_keepAliveTask.IsCompleted)
        {
            await StopKeepAliveAsync().ConfigureAwait(false);
        }

        _keepAliveCts = new CancellationTokenSource();
        var token     = _keepAliveCts.Token;
        // Each pass waits 20 seconds and then pings. Cancelling during the wait breaks out at
        // once, and the ping result is discarded because the call only feeds TimeSyncer.
        _keepAliveTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false); }
                catch (TaskCanceledException) { break; }
                _ = await GetServerTimeAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Stops the server time background loop.
    /// </summary>
    private async Task StopKeepAliveAsync()
    {
        // The token is cancelled and the source disposed only once. The field is nulled so a
        // second stop skips this block.
        if (_keepAliveCts is not null && !_keepAliveCts.IsCancellationRequested)
        {
            await _keepAliveCts.CancelAsync().ConfigureAwait(false);
            _keepAliveCts?.Dispose();
            _keepAliveCts = null;
        }

        if (_keepAliveTask is not null)
        {
            // Waits at most one second for the loop to end. If it has not ended, the reference is
            // dropped anyway and the method does not throw.
            await Task.WhenAny(_keepAliveTask, Task.Delay(1000)).ConfigureAwait(false);
            _keepAliveTask = null;
        }
    }
    #endregion

    #region ISymbolStorageProvider implementation

    #region Watchlist

    /// <summary>
    /// Symbols that are not yet subscribed are collected into batches of 28. Each full batch goes
    /// straight to a brand-new socket. Example: 60 new symbols give two new sockets of 28 each. The
    /// last 4 are then handled by the remainder logic below.
    /// </summary>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type, SymbolType);
            return;
        }

        // Pre-sized to one batch, because it is cleared each time it reaches
        // MaxSymbolSubscribedCount.
        List<WatchlistSocketSubscriptionArgs> argsList = new(MaxSymbolSubscribedCount);

        lock (_locker)
        {
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                // A symbol counts as already present if any watchlist socket contains its hash and
                // reports it as subscribed. Such symbols are skipped.
                var existing   = _watchlistWebSockets.Find(x => x.Contains(symbolHash));

                if (existing is null || !existing.IsSubscribed(symbolHash))
                {
                    var args = ConvertSymbolToDictionary(symbol);
                    var arg  = new WatchlistSocketSubscriptionArgs(symbolHash, args);
                    argsList.Add(arg);

                    if (argsList.Count == MaxSymbolSubscribedCount)
                    {
                        List<ISocketRequest> requests = [];
                        foreach (var item in argsList)
                        {
                            requests.Add(CreateSocketRequest($"sub.{ConvertSubscriptionToString(SubscriptionType.Tickers)}", item.Args as Dictionary<string, string>));
                            requests.Add(CreateSocketRequest($"sub.{ConvertSubscriptionToString(SubscriptionType.FundingRate)}", item.Args as Dictionary<string, string>));
                        }

                        existing = new WatchlistWebSocketWrapper(periodicSubscription: CreatePingInterval());
                        _watchlistWebSockets.Add(existing);
                        existing.Connect(MexcConsts.FuturesSocketUrl, requests,
                            argsList.Select(x => x.SymbolHash), Proxy, WebsocketOnMessageReceived, _maxRequestLines);
                        argsList.Clear();
                    }
                }
            }

            // The leftover batch, which is always smaller than 28, goes to one socket in a single
            // step. Symbols are not split across sockets here.
            if (argsList.Count > 0)
            {
                List<ISocketRequest> requests = [];

                foreach (var item in argsList)
                {
                    requests.Add(CreateSocketRequest($"sub.{ConvertSubscriptionToString(SubscriptionType.Tickers)}", item.Args as Dictionary<string, string>));
                    requests.Add(CreateSocketRequest($"sub.{ConvertSubscriptionToString(SubscriptionType.FundingRate)}", item.Args as Dictionary<string, string>));
                }

                // Ищем сокет, куда можно добавить все валюты разом.
                bool IsAllSocketsFilled(WatchlistWebSocketWrapper x) =>
                    x.WebSocket is not null
                    && (x.WebSocket.Status == ConnectionStatus.Connected || x.WebSocket.Status == ConnectionStatus.Connecting)
                    && x.SubscriptionsCount + argsList.Count <= MaxSymbolSubscribedCount;

                // Only a socket whose websocket is Connected or Connecting and whose count plus
                // the whole leftover batch stays within 28 is chosen. With 24 subscriptions and 4
                // leftovers it fits; with 25 it does not, and a new socket is opened.
                var socket = _watchlistWebSockets.Find(IsAllSocketsFilled);
                if (socket is null)
                {
                    var ws = new WatchlistWebSocketWrapper(periodicSubscription: CreatePingInterval());
                    _watchlistWebSockets.Add(ws);
                    ws.Connect(MexcConsts.FuturesSocketUrl, requests,
                        argsList.Select(x => x.SymbolHash), Proxy, WebsocketOnMessageReceived, _maxRequestLines);
                }
                else
                {
                    foreach (var item in argsList)
                    {
                        socket.IsSubscribed(item.SymbolHash);
                    }

                    socket.Subscribe(requests);
                }
            }
        }
    }

    /// <summary>
    /// Each symbol is matched to the first watchlist socket that contains it, and the unsubscribe
    /// args are grouped by socket. A socket that left no subscriptions after its unsub requests is
    /// disconnected, removed and disposed.
    /// </summary>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        lock (_locker)
        {
            Dictionary<WatchlistWebSocketWrapper, List<Dictionary<string, string>>> map = new(_watchlistWebSockets.Count);

            foreach (var symbol in symbols)
            {
                var hashCode = symbol.GetHashCode();
                foreach (var socket in _watchlistWebSockets)
                {
                    if (socket.Contains(hashCode))
                    {
                        // If the socket does not confirm the symbol as unsubscribed, the symbol is
                        // skipped. Other sockets are not searched for it.
                        if (!socket.IsUnsubscribed(hashCode))
                        {
                            break;
                        }

                        if (!map.TryGetValue(socket, out var value))
                        {
                            value = new List<Dictionary<string, string>>(MaxSymbolSubscribedCount);
                            map.Add(socket, value);
                        }

                        value.Add(ConvertSymbolToDictionary(symbol));
                        break;
                    }
                }
            }

            foreach (var kvp in map)
            {
                foreach (var args in kvp.Value)
                {
                    // Both channels that SubscribeWatchlist opened for a symbol, ticker and
                    // funding rate, are closed together.
                    var request = CreateSocketRequest($"unsub.{ConvertSubscriptionToString(SubscriptionType.Tickers)}", args);
                    kvp.Key.Unsubscribe(request);
                    request = CreateSocketRequest($"unsub.{ConvertSubscriptionToString(SubscriptionType.FundingRate)}", args);
                    kvp.Key.Unsubscribe(request);
                }

                // Removing from the list here is allowed because the loop walks the map, not
                // _watchlistWebSockets.
                if (kvp.Key.SubscriptionsCount == 0)
                {
                    kvp.Key.Disconnect();
                    _watchlistWebSockets.Remove(kvp.Key);
                    kvp.Key.Dispose();
                }
            }
        }
    }

    #endregion

    #region Combined updates

    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // Starts true only if an order book is requested. It becomes false below when this
        // symbol's combined socket already carries an order book, so only a new book subscription
        // forces a fresh snapshot.
        var isOrderBookSocketCreated = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);
        if (isOrderBookSocketCreated)
        {
            using (_locker.EnterScope())
            {
                foreach (var ws in _combinedWebSockets)
                {
                    if (ws.OwnerHash == symbol.GetHashCode() && ws.Contains(SubscriptionType.OrderBook))
                    {
                        isOrderBookSocketCreated = false;
                        break;
                    }
                }
            }
        }

        var socketCreated = await SubscribeBasicAsync(symbol, subscriptionParams, WebsocketOnMessageReceived).ConfigureAwait(false);
        // A REST snapshot is requested for a new book subscription, or whenever the symbol's order
        // book is not processing. This lets a later call restart a book that stopped even if the
        // socket already carried it.
        if (isOrderBookSocketCreated || !symbol.OrderBook.IsProcessing)
        {
            _ = await RequestOrderBookSnapshot(symbol).ConfigureAwait(false);
            symbol.OrderBook.StartProcess();
        }

        return socketCreated;
    }

    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // The socket-level unsubscribe runs first, under its own lock. Stopping the order book
        // then takes the lock again over the remaining combined wrappers.
        var res = UnsubscribeBasicAsync(symbol, subscriptionParams);
        lock (_locker)
        {
            BaseRootMarketDataProvider.StopOrderbook(_combinedWebSockets, symbol, subscriptionParams.Type);
        }

        return Task.FromResult(res);
    }

    #endregion

    #region Listing subscriptions

    /// <summary>
    /// Same batching as SubscribeWatchlist, but each symbol needs only one trade request. Every
    /// frame from these sockets goes to HandleWebSocketListingUpdate instead of the normal
    /// dispatcher.
    /// </summary>
    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.SubscriptionNotPossible, SubscriptionType.Trades, Type, SymbolType);
            return;
        }

        List<WatchlistSocketSubscriptionArgs> argsList = new(MaxSymbolSubscribedCount);

        lock (_locker)
        {
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                var existing   = _listingWebSockets.Find(x => x.Contains(symbolHash));

                if (existing is null || !existing.IsSubscribed(symbolHash))
                {
                    var args = ConvertSymbolToDictionary(symbol);
                    var arg  = new WatchlistSocketSubscriptionArgs(symbolHash, args);
                    argsList.Add(arg);

                    if (argsList.Count == MaxSymbolSubscribedCount)
                    {
                        List<ISocketRequest> requests = [];
                        foreach (var item in argsList)
                        {
                            var req = CreateSocketRequest($"sub.{ConvertSubscriptionToString(SubscriptionType.Trades)}", item.Args as Dictionary<string, string>);
                            requests.Add(req);
                        }

                        existing = new ListingWebSocketWrapper(periodicSubscription: CreatePingInterval());
                        _listingWebSockets.Add(existing);
                        existing.Connect(MexcConsts.FuturesSocketUrl, requests,
                            argsList.Select(x => x.SymbolHash), Proxy, (_, data, _) => HandleWebSocketListingUpdate(data), _maxRequestLines);
                        argsList.Clear();
                    }
                }
            }

            // The leftover batch is placed on one socket that is Connected or Connecting and has
            // room for all of it, or on a new socket.
            if (argsList.Count > 0)
            {
                List<ISocketRequest> requests = [];

                foreach (var item in argsList)
                {
                    var request = CreateSocketRequest($"sub.{ConvertSubscriptionToString(SubscriptionType.Trades)}", item.Args as Dictionary<string, string>);
                    requests.Add(request);
                }

                // Ищем сокет, куда можно добавить все валюты разом.
                bool IsAllSocketsFilled(ListingWebSocketWrapper x) =>
                    x.WebSocket is not null
                    && (x.WebSocket.Status == ConnectionStatus.Connected || x.WebSocket.Status == ConnectionStatus.Connecting)
                    && x.SubscriptionsCount + argsList.Count <= MaxSymbolSubscribedCount;

                var socket = _listingWebSockets.Find(IsAllSocketsFilled);
                if (socket is null)
                {
                    var ws = new ListingWebSocketWrapper(periodicSubscription: CreatePingInterval());
                    _listingWebSockets.Add(ws);
                    ws.Connect(MexcConsts.FuturesSocketUrl, requests,
                        argsList.Select(x => x.SymbolHash), Proxy, (_, data, _) => HandleWebSocketListingUpdate(data), _maxRequestLines);
                }
                else
                {
                    foreach (var item in argsList)
                    {
                        socket.IsSubscribed(item.SymbolHash);
                    }

                    socket.Subscribe(requests);
                }
            }
        }
    }

    /// <summary>
    /// Unsubscribes one symbol from the first listing socket that contains it. If that socket does
    /// not confirm the symbol as unsubscribed, nothing is sent. The map holds at most one socket
    /// here.
    /// </summary>
    public void UnsubscribeListing(Symbol symbol)
    {
        lock (_locker)
        {
            Dictionary<ListingWebSocketWrapper, List<Dictionary<string, string>>> map = new(_listingWebSockets.Count);

            var hashCode = symbol.GetHashCode();
            foreach (var socket in _listingWebSockets)
            {
                if (socket.Contains(hashCode))
                {
                    if (!socket.IsUnsubscribed(hashCode))
                    {
                        break;
                    }

                    if (!map.TryGetValue(socket, out var value))
                    {
                        value = new List<Dictionary<string, string>>(MaxSymbolSubscribedCount);
                        map.Add(socket, value);
                    }

                    value.Add(ConvertSymbolToDictionary(symbol));
                    break;
                }
            }

            foreach (var kvp in map)
            {
                foreach (var args in kvp.Value)
                {
                    var request = CreateSocketRequest($"unsub.{ConvertSubscriptionToString(SubscriptionType.Trades)}", args);
                    kvp.Key.Unsubscribe(request);
                }

                // A listing socket whose last symbol has been removed is closed and dropped from
                // the list.
                if (kvp.Key.SubscriptionsCount == 0)
                {
                    kvp.Key.Disconnect();
                    _listingWebSockets.Remove(kvp.Key);
                    kvp.Key.Dispose();
                }
            }
        }
    }

    #endregion

    public async Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        // While banned, no REST snapshot is attempted and the caller gets false.
        if (IsBanned)
        {
            return false;
        }

        var response = await FetchOrderBookAsync(symbol).ConfigureAwait(false);
        if (response is not null)
        {
            var update = MexcOrderBookMapper.ToOrderBookUpdate(response, symbol);
            // The mapped book is marked as a snapshot and pushed through the forced-update path.
            // Processing is then started, so later socket deltas apply on top of this baseline.
            update.IsSnapshot = true;
            symbol.OnForceOrderBookUpdate(update);
            symbol.OrderBook.StartProcess();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Order book resubscription and DOM depth options are not offered. These members return false
    /// or null.
    /// </summary>
    public Task<bool> ResubscribeOrderBookAsync(SymbolType type) => Task.FromResult(false);

    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol) => Task.FromResult(false);

    public List<DomDepthInfo>? GetDomDepthInfos(SymbolType type) => null;

    public List<string>? GetDomDepthDescriptions(SymbolType type) => null;

    public DomDepthInfo? GetDomDepthInfo(Symbol symbol) => null;

    #region Requests

    /// <summary>
    /// Loads klines.
    /// </summary>
    /// <param name="symbol">Symbol info.</param>
    /// <param name="intervalType">Interval.</param>
    /// <param name="start">Start point (unix time in milliseconds).</param>
    /// <param name="end">End point (unix time in milliseconds).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="asyncUpdateKlines">Delegate to process klines list.</param>
    /// <returns></returns>
    public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        // While banned, an empty result is returned without an interval type.
        if (IsBanned)
        {
            return new KlineData();
        }

        var token = cancellationToken ?? CancellationToken.None;
        token.ThrowIfCancellationRequested();

        // Each request segment covers the interval's numeric value × 2,000 × 1,000 ms. Example:
        // with an enum value of 60, cutOff is 120,000,000. A 300,000,000 ms range then gives
        // ceil(2.5) = 3 segments, where the last one is clipped to end.
        var cutOff   = (long)intervalType * KlinesCountLimit(intervalType) * 1000;
        var requests = (int)Math.Ceiling((decimal)(end - start) / cutOff);
        // An end at or before start gives zero or negative segments, and an empty result with only
        // the interval set.
        if (requests <= 0)
        {
            return new KlineData { IntervalType = intervalType };
        }

        // Each segment runs on the thread pool and reports through its own completion source.
        // Failures are set as a null result, not an exception, so the collecting loop can retry
        // that segment. Only a real cancellation of the caller's token is set as cancelled.
        var tasks = new TaskCompletionSource<Kline[]>[requests];
        for (var i = 0; i < requests; i++)
        {
            tasks[i] = new TaskCompletionSource<Kline[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        var result = new List<Kline>(4096);
        var results = new Kline[requests][];

        for (var i = 0; i < requests; i++)
        {
            var requestIndex = i;
            var segStart    = start + (cutOff * requestIndex);
            var segEnd      = Math.Min(end, segStart + cutOff);

            _ = Task.Run(async () =>
            {
                try
                {
                    var segmentKlines = await FetchKlinesAsync(symbol, intervalType, segStart, segEnd, token).ConfigureAwait(false);
                    tasks[requestIndex].TrySetResult(segmentKlines);
                }
                catch (OperationCanceledException)
                {
                    if (!token.IsCancellationRequested)
                    {
                        tasks[requestIndex].TrySetResult(null);
                    }
                    else
                    {
                        tasks[requestIndex].TrySetCanceled(token);
                    }
                }
                catch
                {
                    tasks[requestIndex].TrySetResult(null);
                }
            });
        }

        try
        {
            // Segments are awaited from newest to oldest, so asyncUpdateKlines receives the most
            // recent klines first. A cancelled segment throws here and ends collection early.
            for (var i = requests - 1; i >= 0; i--)
            {
                token.ThrowIfCancellationRequested();
                Kline[]? klines = await tasks[i].Task.ConfigureAwait(false);

                if (klines is null)
                {
                    // A failed segment is retried up to 10 times while not banned. The delays are
                    // 100, 200, … 1,000 ms, 5.5 seconds in total, and the same bounds are
                    // recomputed from the segment index.
                    for (var attempt = 0; attempt < 10 && !IsBanned; attempt++)
                    {
                        token.ThrowIfCancellationRequested();
                        await Task.Delay(100 * (attempt + 1), token).ConfigureAwait(false);

                        var retryStart  = start + (cutOff * i);
                        var retryEnd    = Math.Min(end, retryStart + cutOff);
                        klines = await FetchKlinesAsync(symbol, intervalType, retryStart, retryEnd, token).ConfigureAwait(false);

                        if (klines is not null)
                        {
                            break;
                        }
                    }
                }

                if (klines is not null)
                {
                    results[i] = klines;
                    asyncUpdateKlines?.Invoke(klines, false);
                    klines = null;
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
            // The result is always assembled in oldest-to-newest segment order from whatever was
            // collected. A cancellation or error still returns the segments that arrived, and
            // missing segments leave gaps.
            for (var i = 0; i < requests; i++)
            {
                if (results[i] != null)
                {
                    result.AddRange(results[i]);
                }
            }
        }

        return new KlineData { Klines = result, IntervalType = intervalType };
    }

    public OrderBook CreateOrderBook(Symbol symbol) => new MexcFuturesOrderBook(symbol);

    /// <summary>
    /// Request all symbols information.
    /// </summary>
    /// <param name="cancellationTokenSource">Cancellation token source.</param>
    /// <returns>Async task with response.</returns>
    public async Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // Without a live REST client this returns an empty list. After a request failure it
        // returns null, so callers can tell "not connected" from "failed".
        if (_restService is null || _restService.IsDisposed)
        {
            return new List<Symbol>();
        }

        try
        {
            using var linked = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            // The whole contract request is capped at 120 seconds, on top of any caller token
            // linked in.
            linked.CancelAfter(TimeSpan.FromSeconds(120));

            var response = await _restService.SendPublicAsync<MexcRestResponse<MexcContract[]>>(
                "/api/v1/contract/detail",
                HttpMethod.Get, linked.Token).ConfigureAwait(false);

            var symbols = new List<Symbol>();

            if (response?.Data is null)
            {
                return symbols;
            }

            foreach (var contract in response.Data)
            {
                // Contracts the mapper rejects are skipped. Each accepted symbol is bound to this
                // provider through Initialize.
                var symbol = MexcSymbolMapper.ToSymbol(contract, Exchange);
                if (symbol is not null)
                {
                    symbols.Add(symbol);
                    symbol.Initialize(this);
                }
            }

            return symbols;
        }
        catch (DefaultRestException ex)
        {
            ProgramCore.LogManager
                       .Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", ex);
            ex.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager
                       .Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", ex);
        }

        return null;
    }

    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame) => this[type].KlineIntervalEquals(klineInterval, timeFrame);

    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        // A two-hour timeframe also accepts one-hour klines. Otherwise the intervals must match
        // exactly.
        if (timeFrame == KlineIntervalType.TwoHours && klineInterval == KlineIntervalType.OneHour)
        {
            return true;
        }

        return klineInterval == timeFrame;
    }

    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (_restService is null || _restService.IsDisposed)
        {
            return [];
        }

        try
        {
            var cts  = cancellationToken ?? CancellationToken.None;

            // A 15-second local timeout is linked with the caller's token. Whichever fires first
            // cancels the request.
            using var localCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linked   = CancellationTokenSource.CreateLinkedTokenSource(cts, localCts.Token);

            var response = await _restService.SendPublicAsync<MexcRestResponse<MexcFuturesTrade[]>>(
                string.Format(CultureInfoUtility.DefaultCultureInfo, MexcConsts.GetFuturesTradesUri, symbol.Name),
                HttpMethod.Get, linked.Token, MexcConsts.RequestTicksQuery).ConfigureAwait(false);

            // Any successful REST reply clears the ban flag. The kline and order book fetches do
            // the same.
            IsBanned = false;

            if (response.Data is null)
            {
                return [];
            }

            var ticks = new Tick[response.Data.Length];
            for (var i = 0; i < response.Data.Length; i++)
            {
                ticks[i] = MexcTradeMapper.ToTick(response.Data[i], symbol);
            }

            return ticks;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, out var _);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type, ex);
        }

        return [];
    }

    public async Task<long?> GetServerTimeAsync()
    {
        if (_restService is null || _restService.IsDisposed)
        {
            return null;
        }

        try
        {
            // The ping is bounded by 15 seconds. Local send and receive times are taken around the
            // call so half the round trip can be taken off the server time.
            using var localCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var localSendTimeMs = TradingCore.GetFastUnixTimeMs();
            // GET /contract/ping
            var response = await _restService.SendPublicAsync<MexcRestResponse<long>>(
                "/api/v1/contract/ping",
                HttpMethod.Get, localCts.Token).ConfigureAwait(false);

            var receivedAtMs = TradingCore.GetFastUnixTimeMs();
            var rttMs     = receivedAtMs - localSendTimeMs;

            if (rttMs >= 0)
            {
                var serverTimeMs = response.Data;
                // The estimated clock offset is server time minus the local midpoint of the
                // request. Example: sent at 1,000, received at 1,100 (RTT 100) and server time
                // 1,070 give an offset of 1,070 − 1,050 = 20 ms.
                var offsetMs     = serverTimeMs - (localSendTimeMs + (rttMs / 2));
                // Samples with a round trip over 500 ms are dropped, but the server time is still
                // returned.
                if (rttMs <= 500)
                {
                    TimeSyncer.AddSample(rttMs, offsetMs);
                }

                return response.Data;
            }

            return response.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, out var _);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager
                       .Logging(AppNotification.ExchangeServerTimeFailed, Exchange.Type, SymbolType, "Market", ex);
        }

        return null;
    }

    #endregion

    public void RemoveSymbols(List<Symbol> removeList)
    {
        var symbols = Storage.GetSymbols();
        for (var i = 0; i < symbols.Length; i++)
        {
            var s = symbols[i];
            // Symbols are matched by ServerHashCode, not by reference. Every stored symbol whose
            // server hash appears in the list is removed.
            if (removeList.Exists(x => x.ServerHashCode.Equals(s.ServerHashCode)))
            {
                Storage.Remove(s);
            }
        }
    }

    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        // Two passes: first count the futures entries, then copy them into an array of exactly
        // that size. An input with no futures symbols leaves storage untouched.
        var count = 0;
        foreach (var item in addList)
        {
            if (item.Type == SymbolType)
            {
                count++;
            }
        }

        if (count == 0)
        {
            return;
        }

        var symbols = new Symbol[count];
        var index   = 0;
        for (var i = 0; i < addList.Count; i++)
        {
            var x      = addList[i];
            if (x.Type != SymbolType)
            {
                continue;
            }

            // Stored symbols are new objects filled by Map from the input and initialized with
            // this provider. The input instances are never stored themselves.
            var symbol = new Symbol(x.Name, Exchange.Type, x.Type);
            x.Map(symbol);
            symbol.Initialize(this);
            symbols[index++] = symbol;
        }

        Storage.AddRange(symbols, SymbolType, insertMode);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Each wrapper gets its own periodic "ping" request, serialized once with SpanJson and
    /// scheduled with a period of 15.
    /// </summary>
    private static PeriodicSocketSubscriptionArgs CreatePingInterval()
    {
        var ping = new MexcFuturesSocketRequest("ping", null);
        return new PeriodicSocketSubscriptionArgs(SpanJson.JsonSerializer.Generic.Utf16.Serialize(ping), 15);
    }

    /// <summary>
    /// Builds the only argument MEXC channel requests use here, the symbol name under the
    /// ordinal-keyed "symbol" key.
    /// </summary>
    private static Dictionary<string, string> ConvertSymbolToDictionary(Symbol symbol) => new(StringComparer.Ordinal)
    {
        { "symbol", symbol.Name }
    };

    /// <summary>
    /// Maps one subscription flag to its channel suffix. Any other flag gives an empty string, so
    /// the method would be just "sub." or "unsub.".
    /// </summary>
    private static string ConvertSubscriptionToString(SubscriptionType subscription) => subscription switch
    {
        SubscriptionType.Tickers      => "ticker",
        SubscriptionType.Trades       => "deal",
        SubscriptionType.OrderBook    => "depth",
        SubscriptionType.FundingRate  => "funding.rate",
        _                             => string.Empty,
    };

    private MexcFuturesSocketRequest CreateSocketRequest(string method, Dictionary<string, string>? args) => new(method, args);

    #endregion

    #region Normal

    /// <summary>
    /// Fires when message comes with data in our websocket.
    /// </summary>
    private void WebsocketOnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        // Shared callback for combined and watchlist sockets. Listing sockets use
        // HandleWebSocketListingUpdate instead.
        HandleWebSocketMessage(data, receivedAtMs);
    }

    /// <summary>
    /// Handles MEXC Futures WebSocket messages.
    /// </summary>
    private void HandleWebSocketMessage(ReadOnlySpan<byte> serialized, long receivedAtMs)
    {
        // Routes by the suffix of the channel name read from the raw frame, so full JSON parsing
        // happens only once the type is known. Frames with no channel name or an unknown channel
        // are ignored, and any exception is logged with the frame decoded as UTF-8 text.
        try
        {
            var channelSpan = MexcMarketDataProviderHelper.ExtractChannelName(serialized);
            if (channelSpan.IsEmpty)
            {
                return;
            }

            if (channelSpan.EndsWith(MexcConsts.FuturesOrderBookChannelBytes))
            {
                HandleFuturesOrderBookMessage(serialized, receivedAtMs);
            }
            else if (channelSpan.EndsWith(MexcConsts.FuturesTradeChannelBytes))
            {
                HandleFuturesTradeMessage(serialized);
            }
            else if (channelSpan.EndsWith(MexcConsts.FuturesTickerChannelBytes))
            {
                HandleFuturesTickerMessage(serialized);
            }
            else if (channelSpan.EndsWith(MexcConsts.FuturesFundingRateChannelBytes))
            {
                HandleFuturesFundingRateMessage(serialized);
            }
        }
        catch (Exception ex)
        {
            var msg = Encoding.UTF8.GetString(serialized);
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, msg, ex);
        }
    }

    private void HandleFuturesOrderBookMessage(ReadOnlySpan<byte> serialized, long receivedAtMs)
    {
        var response = JsonSerializer.Generic.Utf8.Deserialize<MexcSocketMessage<MexcFuturesOrderBookMessage>>(serialized);
        if (response is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "MexcFuturesOrderbookMessage", Encoding.UTF8.GetString(serialized));
            return;
        }

        if (response.Data is null)
        {
            return;
        }

        // The symbol comes from the message envelope. Updates for symbols missing from storage are
        // dropped without a log entry.
        var symbol = Exchange.SymbolStorage[response.Symbol, SymbolType];
        if (symbol is not null)
        {
            var orderBookUpdate = MexcOrderBookMapper.ToOrderBookUpdate(response.Data, symbol);
            if (orderBookUpdate is null)
            {
                return;
            }

            symbol.OnOrderBookUpdate(orderBookUpdate);

            if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
            {
                // One-way latency is the local receive time corrected by the synced clock offset,
                // minus the server timestamp. Non-positive values are ignored.
                long networkLatencyMs = receivedAtMs + TimeSyncer.OffsetMs - response.Timestamp;
                if (networkLatencyMs > 0)
                {
                    PingHandler.AddMarketSample(symbol, networkLatencyMs);
                    if (symbol.IsPingWarmedUp) // Если первичнвя инициализация прошла
                    {
                        // After warm-up, the UI gets a market ping at most once every 300 ms per
                        // symbol.
                        if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                        {
                            TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                            symbol.LastPingUIUpdate = receivedAtMs;
                            return;
                        }
                    }
                    else if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                    {
                        // Warm-up: the first packet only records a start time. The first packet at
                        // least 5,000 ms later sets IsPingWarmedUp, and only after that do UI ping
                        // updates begin.
                        if (symbol.LastPingUIUpdate == 0) // Если первый пакет
                        {
                            symbol.LastPingUIUpdate = receivedAtMs;
                            return;
                        }

                        symbol.IsPingWarmedUp = true;
                    }
                }
            }
        }
    }

    private void HandleFuturesTradeMessage(ReadOnlySpan<byte> serialized)
    {
        var response = JsonSerializer.Generic.Utf8.Deserialize<MexcSocketMessage<MexcFuturesTradeMessage[]>>(serialized);
        if (response is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "MexcFuturesTradeMessage", Encoding.UTF8.GetString(serialized));
            return;
        }

        var trades = response.Data;
        if (trades is null || trades.Length == 0)
        {
            return;
        }

        // Unlike the other handlers, a trade for an unknown symbol is logged with its first trade.
        var symbol = Exchange.SymbolStorage[response.Symbol, SymbolType];
        if (symbol is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, Exchange.Type, response.Data.FirstOrDefault());
            return;
        }

        // Trades are passed to the symbol from the last array element to the first.
        for (var i = trades.Length - 1; i >= 0; i--)
        {
            var tick = MexcTradeMapper.ToTick(trades[i], symbol);
            symbol.OnTickUpdate(tick);
        }
    }

    private void HandleFuturesTickerMessage(ReadOnlySpan<byte> serialized)
    {
        var response = JsonSerializer.Generic.Utf8.Deserialize<MexcSocketMessage<MexcFuturesTickerMessage>>(serialized);
        if (response is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "MexcFuturesTickerMessage", Encoding.UTF8.GetString(serialized));
            return;
        }

        if (response.Data is null)
        {
            return;
        }

        // Ticker and funding-rate frames take the symbol from their data payload, not from the
        // envelope used for order book and trade frames.
        var symbol = Exchange.SymbolStorage[response.Data.Symbol, SymbolType];
        if (symbol is null)
        {
            return;
        }

        // The mapper returns a nullable ticker. A null result leaves the symbol untouched.
        var ticker = MexcTradeMapper.ToTicker(response.Data, Exchange, SymbolType);
        if (ticker is null)
        {
            return;
        }

        symbol.OnTickersUpdate(ticker.Value);
    }

    private void HandleFuturesFundingRateMessage(ReadOnlySpan<byte> serialized)
    {
        var response = JsonSerializer.Generic.Utf8.Deserialize<MexcSocketMessage<MexcFuturesFundingRateMessage>>(serialized);
        if (response is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "MexcFuturesFundingRateMessage", Encoding.UTF8.GetString(serialized));
            return;
        }

        if (response.Data is null)
        {
            return;
        }

        var symbol = Exchange.SymbolStorage[response.Data.Symbol, SymbolType];
        if (symbol is null)
        {
            return;
        }

        symbol.OnFundingInfoUpdate(response.Data.Rate, response.Data.NextSettleTime);
    }

    #endregion

    #region Listing

    /// <summary>
    /// Every listing frame that carries a channel name is parsed as a trade batch, whatever its
    /// contents. If the symbol is known, it is dropped from the listing feed and a mapped copy with
    /// the Trading status replaces it in storage through Modify mode.
    /// </summary>
    private void HandleWebSocketListingUpdate(ReadOnlySpan<byte> serialized)
    {
        try
        {
            var channelSpan = MexcMarketDataProviderHelper.ExtractChannelName(serialized);
            if (channelSpan.IsEmpty)
            {
                return;
            }

            var response = JsonSerializer.Generic.Utf8.Deserialize<MexcSocketMessage<MexcFuturesTradeMessage[]>>(serialized);
            if (response is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, "MexcFuturesTradeMessage", Encoding.UTF8.GetString(serialized));
                return;
            }

            var symbol = Exchange.SymbolStorage[response.Symbol, SymbolType];
            if (symbol is not null)
            {
                // The listing subscription is removed first. A later frame already in flight
                // therefore finds the symbol unsubscribed and sends no second unsubscribe.
                UnsubscribeListing(symbol);

                var newSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(newSymbol);
                newSymbol.Status = TradeStatus.Trading;
                Storage.AddRange([newSymbol], SymbolType, SymbolsStorageInsertMode.Modify);
            }
        }
        catch (Exception ex)
        {
            var msg = Encoding.UTF8.GetString(serialized);
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, msg, ex);
        }
    }

    #endregion

    #region Klines

    private async Task<Kline[]?> FetchKlinesAsync(
        Symbol symbol, KlineIntervalType intervalType,
        long start, long end, CancellationToken? cancellationToken)
    {
        if (_restService is null || _restService.IsDisposed)
        {
            return null;
        }

        try
        {
            var cancellation = cancellationToken ?? CancellationToken.None;

            var intervalString = MexcEnumConverters.ConvertToKlineIntervalType(intervalType);

            // Only the interval is always sent. Start and end are converted from milliseconds to
            // whole seconds and left out when zero, for example start 1,700,000,123,456 becomes
            // 1,700,000,123.
            var query = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                { "interval", MexcEnumConverters.GetContractKlineDescription(intervalString) }
            };

            if (start != 0)
            {
                query.Add("start", start / 1000);
            }

            if (end != 0)
            {
                query.Add("end", end / 1000);
            }

            using var localCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linked   = CancellationTokenSource.CreateLinkedTokenSource(cancellation, localCts.Token);

            var response = await _restService.SendPublicAsync<MexcRestResponse<MexcFuturesKlineData>>(
                string.Format(CultureInfoUtility.DefaultCultureInfo, MexcConsts.GetFuturesKlinesUri, symbol.Name),
                HttpMethod.Get, linked.Token, query).ConfigureAwait(false);

            IsBanned = false;

            var klines = response.Data is not null
                ? MexcKlineMapper.ToKlines(response.Data, symbol.ConversionRate, intervalType)
                : null;
            // The mapped klines are materialized into an array. A missing payload gives null,
            // which RequestKlines treats as a failed segment.
            return klines is not null ? [.. klines] : null;
        }
        catch (OperationCanceledException)
        {
            // Timeouts and cancellation both come back as null, not as exceptions. This is why
            // RequestKlines retries a segment that timed out.
            return null;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, out var _);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType, "MarketData", ex);
        }

        return null;
    }

    private async Task<MexcFuturesOrderBookResponse?> FetchOrderBookAsync(Symbol symbol)
    {
        if (_restService is null || _restService.IsDisposed)
        {
            return null;
        }

        try
        {
            // The snapshot request has a 15-second timeout and no caller token.
            using var localCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var response = await _restService.SendPublicAsync<MexcRestResponse<MexcFuturesOrderBookResponse>>(
                string.Format(CultureInfoUtility.DefaultCultureInfo, MexcConsts.GetFuturesOrderBookUri, symbol.Name),
                HttpMethod.Get, localCts.Token).ConfigureAwait(false);

            IsBanned = false;

            // Returns the payload or null. Errors are processed or logged here and also yield
            // null, so RequestOrderBookSnapshot only has to check for null.
            return response?.Data;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, out var _);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager
                       .Logging(AppNotification.ExchangeLoadOrderBookFailed, Type, SymbolType, "MarketData", ex);
        }

        return null;
    }

    #endregion
}

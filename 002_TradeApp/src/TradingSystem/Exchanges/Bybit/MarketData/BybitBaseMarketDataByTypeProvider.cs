/*
 * Supplies Bybit market data for one symbol type. Connecting first checks server time over REST,
 * loads instrument lists once, and only then opens sockets. Three socket pools share one lock:
 * per-symbol combined sockets, batched ticker (watchlist) sockets and batched trade (listing)
 * sockets. SubscribeToCombinedUpdateAsync, SubscribeWatchlist and SubscribeListing all require
 * Status to be Connected, so ConnectAsync must run first. DisconnectAsync stops funding polling,
 * the 20-second clock-sync loop, every socket and the REST service, in that order. REST helpers
 * fetch klines in parallel windows, recent trades and server time, and send REST errors through a
 * shared rate-limit check that can set IsBanned, which stops kline retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;
using TradeApp.TradingSystem.Exchanges.Bybit.MarketData;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bybit.MarketData;

using TradeApp.Core;
internal abstract class BybitBaseMarketDataByTypeProvider : IMarketDataProvider, IAsyncDisposable, IBusSender
{
    protected const string ExchangeInformationUri = "/v5/market/instruments-info";

    /// <summary>
    /// Case-insensitive substrings searched in REST error text. A match marks the provider as
    /// banned, not merely rate limited.
    /// </summary>
    private static readonly string[] ApiRateLimitMarkers =
    {
        "access too frequent",
        "<head><title>403Forbidden</title></head>",
        "<H1>403ERROR</H1>"
    };

    /// <summary>
    /// Each watchlist socket carries ticker streams for up to MaxSymbolSubscribedCount symbols,
    /// tracked by symbol hash.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _watchlistWebSockets = [];
    /// <summary>
    /// One combined socket per symbol, keyed by OwnerHash equal to the symbol's GetHashCode. It
    /// carries every combined subscription type for that symbol.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _combinedWebSockets = [];
    /// <summary>
    /// Listing sockets carry trade streams in batches, like watchlist sockets. They are not hooked
    /// to HandleSocketStatusChanged.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> _listingWebSockets = [];
    /// <summary>
    /// Guards all three socket lists. Lock.Scope cannot be held across an await, so async paths
    /// copy the lists under the lock and await outside it.
    /// </summary>
    private readonly System.Threading.Lock socketLock = new();

    private readonly HttpMessageHandler? _handler;
    /// <summary>
    /// Passed as the last argument to Connect for watchlist and listing sockets. Combined sockets
    /// pass 0 instead.
    /// </summary>
    private readonly int _maxRetryCountByPing = 100;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;

    /// <summary>
    /// Set after the first successful instrument load, so a later reconnect on the same instance
    /// skips the reload.
    /// </summary>
    private bool _instrumentInfoLoaded;
    /// <summary>
    /// Ensures a rate-limit error is reported only once until the REST callback or
    /// ResetRateLimitBanState clears it.
    /// </summary>
    private bool _apiRateLimitReached;

    public event EventHandler? OnConnect;
    public event EventHandler? OnDisconnect;
    public event EventHandler<ConnectionStatus>? OnStatusChanged;
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    public BybitCategory Category { get; protected set; }
    public IExchange Exchange { get; private set; }
    /// <summary>
    /// A proxy is applied to this provider's REST and socket traffic only when the exchange's proxy
    /// type is All. Otherwise the value is null and connections go direct.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;
    public ExchangeCredential? Credential { get; set; }

    public bool KlinesHasCloseState => true;
    public bool CacheSavingEnabled => true;
    public bool HasCombinedDepth => true;

    public string DefaultAsset => "USDT";

    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

    public ConnectionStatus Status
    {
        get => _status;
        // Raises OnStatusChanged only on a real change, so setting the same status twice notifies
        // once.
        private set
        {
            if (value == _status) return;
            _status = value;
            OnStatusChanged?.Invoke(this, _status);
        }
    }

    /// <summary>
    /// Collapses the detailed status into three states. Any status not listed, for example
    /// Disabled, reaches the throwing arm, so reading this while disabled throws.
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

    public MarketDataProviderType Type { get; }
    public bool IsBanned { get; set; }

    public ServerTimeSyncer TimeSyncer { get; } = new();
    /// <summary>
    /// Exposes the REST service and clock offset to funding polling, which runs against this
    /// provider after ConnectAsync subscribes it.
    /// </summary>
    internal BybitRestService FundingRestService => RestService;
    internal long FundingServerTimeOffsetMs => TimeSyncer.OffsetMs;

    protected BybitRestService RestService { get; private set; }
    protected SymbolType SymbolType { get; set; }
    protected CancellationTokenSource? SyncCts { get; private set; }
    protected Task? SyncTask { get; private set; }

    public abstract int MaxSymbolSubscribedCount { get; }
    public abstract int MaxSubscriptionArgsCount { get; }
    public abstract string SocketBaseUrl { get; }
    public abstract Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null);
    public abstract void AddSymbols(List<Symbol> addList, SymbolType symbolTyp, SymbolsStorageInsertMode insertMode);

    public virtual IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    public int StartDayTimeframe(Symbol symbol) => 0;
    /// <summary>
    /// The same 1000 sets both the REST limit parameter and the window width in RequestKlines.
    /// Changing one without the other would leave gaps or overlaps between windows.
    /// </summary>
    public int KlinesCountLimit(KlineIntervalType interval) => 1000;
    public long StartWeekTimeframe(Symbol symbol) => 345600;

    public abstract OrderBook CreateOrderBook(Symbol symbol);

    protected BybitBaseMarketDataByTypeProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null)
    {
        Type = type;
        Exchange = exchange;
        Credential = null;
        _handler = handler;
    }

    /// <summary>
    /// Builds the periodic ping message as UTF-16 JSON text. The 20 is passed through unchanged to
    /// the periodic args.
    /// </summary>
    private static PeriodicSocketSubscriptionArgs CreateBybitPingSocketSubscriptionArgs() =>
        new(SpanJson.JsonSerializer.Generic.Utf16.Serialize(new BybitSocketRequest("ping")), 20);

    /// <summary>
    /// Wraps an operation name ("subscribe", "unsubscribe") and its stream arguments into one
    /// socket request. Callers pass arrays of stream names.
    /// </summary>
    private static BybitSocketRequest BybitSocketRequest(string op, object?[]? args) =>
        new(op, args);

    #region Connection methods

    /// <summary>
    /// Returns false without side effects when already Connected or Disabled. Any other state,
    /// including Connecting, starts a fresh attempt.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        switch (Status)
        {
            case ConnectionStatus.Connected:
            case ConnectionStatus.Disabled:
                return false;
        }

        Status = ConnectionStatus.Connecting;
        var connectedFundingSource = false;

        try
        {
            // The old REST client is disposed and replaced on every attempt, so a proxy or handler
            // change takes effect on reconnect.
            RestService?.Dispose();
            RestService = CreateRestService();

            // Server time doubles as a reachability check. A null result means the REST call
            // failed or returned no result, and the attempt stops before any symbols or sockets
            // are touched. A successful call also feeds the first TimeSyncer sample.
            var serverTime = await GetServerTimeAsync().ConfigureAwait(false);
            if (serverTime == null)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // Instruments are loaded here only when the symbol manager did not already get them
            // from gRPC and this instance has not loaded them before. A failed load aborts the
            // connect.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_instrumentInfoLoaded)
            {
                if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false))
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }

                _instrumentInfoLoaded = true;
            }

            // Status must be Connected before SubscribeListing below, because that method refuses
            // to subscribe in any other state.
            OnConnected();

            BybitFundingPollingService.Subscribe(this);
            // Records that funding polling is active, so the catch blocks undo the subscription
            // only when it was actually made.
            connectedFundingSource = true;

            await StartTimeSyncAsync().ConfigureAwait(false);

            // Opens trade streams for symbols in PreTrading status, so listings are watched from
            // the moment of connection.
            SubscribeListing(
                Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true)
            );

            // Returns true at once when the symbol manager is Connected; otherwise the result of
            // another instrument load decides. Status stays Connected either way.
            return TradingCore.SymbolsManager.State == ConnectionStatus.Connected || await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);
        }
        catch (DefaultRestException ex)
        {
            // Undoes the funding subscription made above so polling does not continue against a
            // provider that reports Disconnected.
            if (connectedFundingSource)
            {
                BybitFundingPollingService.Unsubscribe(this);
            }

            ex.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception e)
        {
            if (connectedFundingSource)
            {
                BybitFundingPollingService.Unsubscribe(this);
            }

            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: e);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
    }

    /// <summary>
    /// Hook for subclasses. It runs before the public OnSocketStatusChanged event for every hooked
    /// socket.
    /// </summary>
    protected virtual void ProcessSocketStatusChanged(object? sender, ConnectionStatus status)
    {
    }

    /// <summary>
    /// Attached to combined and watchlist sockets when they are created, and detached before they
    /// are disposed.
    /// </summary>
    private void HandleSocketStatusChanged(object? sender, ConnectionStatus status)
    {
        ProcessSocketStatusChanged(sender, status);
        OnSocketStatusChanged?.Invoke(sender, status);
    }

    private void OnConnected()
    {
        Status = ConnectionStatus.Connected;
        OnConnect?.Invoke(this, EventArgs.Empty);
    }

    private void OnDisconnected()
    {
        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Restarts the loop if a previous one is still running, so at most one sync task exists per
    /// provider. Each round waits 20 s, then calls GetServerTimeAsync, which adds a TimeSyncer
    /// sample when the round trip is short enough.
    /// </summary>
    private async Task StartTimeSyncAsync()
    {
        if (SyncTask != null && !SyncTask.IsCompleted)
        {
            await StopTimeSyncAsync().ConfigureAwait(false);
        }

        SyncCts = new CancellationTokenSource();
        var token = SyncCts.Token;
        SyncTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancelling the token during the delay throws TaskCanceledException, which
                    // ends the loop. This is the only exit besides a cancelled token between
                    // rounds.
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

    /// <summary>
    /// Cancels and disposes the token source, then waits at most 1 s for the loop to finish. A loop
    /// stuck inside a REST call is abandoned rather than awaited indefinitely.
    /// </summary>
    private async Task StopTimeSyncAsync()
    {
        if (SyncCts != null && !SyncCts.IsCancellationRequested)
        {
            await SyncCts.CancelAsync().ConfigureAwait(false);
            SyncCts.Dispose();
            SyncCts = null;
        }

        if (SyncTask != null)
        {
            await Task.WhenAny(SyncTask, Task.Delay(1000)).ConfigureAwait(false);
            SyncTask = null;
        }
    }

    /// <summary>
    /// Looks up or creates the symbol's combined socket under the lock. Each flag in the requested
    /// SubscriptionType becomes one subscribe request, and flags the socket already carries are
    /// skipped. A newly created socket connects with the whole request list; an existing one
    /// receives the requests through Subscribe.
    /// </summary>
    private async Task<bool> ConnectSocketsAsync(Symbol symbol, SubscriptionParams subscriptionParams, ExchangeWebSocket.OnMessageReceivedEventHandler action)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, subscriptionParams.Type, Type, SymbolType);
            return false;
        }

        var isCreated = false;
        List<ISocketRequest> subsRequests = new();
        using (socketLock.EnterScope())
        {
            var socket = _combinedWebSockets.Find(item => item.OwnerHash == symbol.GetHashCode());
            if (socket == null)
            {
                socket = new CombinedWebSocketWrapper(symbol.GetHashCode(), null,
                    CreateBybitPingSocketSubscriptionArgs());
                socket.StatusChanged += HandleSocketStatusChanged;
                isCreated = true;
                _combinedWebSockets.Add(socket);
            }

            foreach (var type in subscriptionParams.Type.GetUniqueFlags())
            {
                if (socket.IsSubscribed(type))
                {
                    continue;
                }

                // Only order book streams depend on depth, so only they are built with the
                // caller's DepthInfo. Every other type uses the plain stream name for that type.
                string stream = type == SubscriptionType.OrderBook
                    ? BybitMarketDataProviderHelper.GetSubscriptionStreamNames(symbol.Type, symbol.Name,
                        new SubscriptionParams(type, subscriptionParams.DepthInfo))
                    : BybitMarketDataProviderHelper.GetSubscriptionStreamNames(symbol.Type, symbol.Name, type);

                var subType = BybitSocketRequest("subscribe", [stream]);
                subsRequests.Add(subType);
            }

            if (isCreated)
            {
                socket.Connect(SocketBaseUrl, subsRequests, Proxy, action, 0);
            }
            else
            {
                socket.Subscribe(subsRequests);
            }
        }

        return true;
    }

    /// <summary>
    /// Synchronous despite its name. For each requested flag the socket reports as unsubscribed, it
    /// sends the matching unsubscribe request. Once the socket has no subscriptions left, it is
    /// detached from status events, disconnected, disposed and dropped from the list. Returns false
    /// only when the symbol has no combined socket.
    /// </summary>
    private bool DisconnectSocketsAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        using (socketLock.EnterScope())
        {
            CombinedWebSocketWrapper? socket = _combinedWebSockets.Find(item => item.OwnerHash == symbol.GetHashCode());
            if (socket == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, subscriptionParams.Type);
                return false;
            }

            foreach (var type in subscriptionParams.Type.GetUniqueFlags())
            {
                if (socket.IsUnsubscribed(type))
                {
                    // The stream name is rebuilt the same way as in ConnectSocketsAsync, so the
                    // unsubscribe text matches the original subscribe text.
                    string data = type == SubscriptionType.OrderBook
                        ? BybitMarketDataProviderHelper.GetSubscriptionStreamNames(symbol.Type, symbol.Name,
                            new SubscriptionParams(type, subscriptionParams.DepthInfo))
                        : BybitMarketDataProviderHelper.GetSubscriptionStreamNames(symbol.Type, symbol.Name, type);

                    var subType = BybitSocketRequest("unsubscribe", [data]);
                    socket.Unsubscribe(subType);
                }
            }

            if (!socket.HasSubscription)
            {
                socket.StatusChanged -= HandleSocketStatusChanged;
                socket.Disconnect();
                socket.Dispose();
                _combinedWebSockets.Remove(socket);
            }
        }

        return true;
    }

    /// <summary>
    /// Only the Disconnected state is rejected. If any step throws, the error is logged, false is
    /// returned, Status stays Disconnecting and OnDisconnect is not raised.
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        switch (Status)
        {
            case ConnectionStatus.Disconnected:
                return false;
        }

        Status = ConnectionStatus.Disconnecting;
        try
        {
            BybitFundingPollingService.Unsubscribe(this);

            // Time sync stops before the sockets and REST service go away, so the loop does not
            // call a disposed REST service.
            await StopTimeSyncAsync().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);
            using (socketLock.EnterScope())
            {
                // The lists are cleared only after UnsubscribeAllAsync has disconnected and
                // disposed every socket from its snapshot.
                _combinedWebSockets.Clear();
                _watchlistWebSockets.Clear();
                _listingWebSockets.Clear();
            }

            RestService?.Dispose();
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, SymbolType, Type,
                exception: e);
            return false;
        }

        OnDisconnected();
        return true;
    }

    /// <summary>
    /// Copies all three lists under the lock, then disconnects and disposes every socket
    /// concurrently outside it. The lists themselves are left untouched here.
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        List<BaseWebSocketWrapper> combined;
        List<BaseWebSocketWrapper> watchlist;
        List<BaseWebSocketWrapper> listings;

        using (socketLock.EnterScope())
        {
            combined = new List<BaseWebSocketWrapper>(_combinedWebSockets);
            watchlist = new List<BaseWebSocketWrapper>(_watchlistWebSockets);
            listings = new List<BaseWebSocketWrapper>(_listingWebSockets);
        }

        var disconnectTasks = new List<Task>(combined.Count + watchlist.Count + listings.Count);

        foreach (var socket in combined)
        {
            // Only combined sockets have their status handler removed on this path.
            disconnectTasks.Add(DisconnectSocketAsync(socket, true));
        }

        foreach (var socket in watchlist)
        {
            disconnectTasks.Add(DisconnectSocketAsync(socket));
        }

        foreach (var socket in listings)
        {
            disconnectTasks.Add(DisconnectSocketAsync(socket));
        }

        await Task.WhenAll(disconnectTasks).ConfigureAwait(false);

        return false;
    }


    #endregion

    #region Subscription methods

    /// <summary>
    /// Groups ticker streams for new symbols into batches of MaxSymbolSubscribedCount. Symbols
    /// already subscribed on some watchlist socket are skipped. For example, with a limit of 10 and
    /// 25 new symbols, two full batches each open their own socket inside the loop. The remaining 5
    /// go to a connected or connecting socket with room for all 5, or else to a new socket.
    /// </summary>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type,
                SymbolType);
            return;
        }

        List<WatchlistSocketSubscriptionArgs> subscriptionArgs = new(MaxSymbolSubscribedCount);

        using (socketLock.EnterScope())
        {
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                var webSocket = _watchlistWebSockets.Find(x => x.Contains(symbolHash));

                if (webSocket != null && webSocket.IsSubscribed(symbolHash))
                {
                    continue;
                }

                var subscription = BybitMarketDataProviderHelper.GetSubscriptionStreamNames(symbol.Type, symbol.Name,
                    SubscriptionType.Tickers);
                subscriptionArgs.Add(new WatchlistSocketSubscriptionArgs(symbolHash, subscription));

                // A full batch always gets a fresh socket and is never merged into an existing
                // one. Clearing the args afterwards starts the next batch.
                if (subscriptionArgs.Count == MaxSymbolSubscribedCount)
                {
                    // Each batch is split into requests of at most MaxSubscriptionArgsCount
                    // streams. For example, 10 streams with a limit of 4 become requests of 4, 4
                    // and 2.
                    var subscriptions = subscriptionArgs.Chunk(MaxSubscriptionArgsCount)
                        .Select(x => BybitSocketRequest("subscribe", x.Select(y => y.Args).ToArray()));
                    webSocket =
                        new WatchlistWebSocketWrapper(null, CreateBybitPingSocketSubscriptionArgs());
                    webSocket.StatusChanged += HandleSocketStatusChanged;
                    _watchlistWebSockets.Add(webSocket);
                    webSocket.Connect(SocketBaseUrl, subscriptions, subscriptionArgs.Select(x => x.SymbolHash), Proxy,
                        delegate(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
                        {
                            ProcessAggregateMessage(socket, data, receivedAtMs);
                        }, _maxRetryCountByPing);

                    subscriptionArgs.Clear();
                }
            }

            if (subscriptionArgs.Count > 0)
            {
                var subscriptions = subscriptionArgs.Chunk(MaxSubscriptionArgsCount)
                    .Select(x => BybitSocketRequest("subscribe", x.Select(y => y.Args).ToArray()));
                // Only a socket that is connected or connecting and can take the whole remainder
                // without exceeding the per-socket symbol limit is reused. Otherwise a new socket
                // is opened for the remainder.
                var websocket = _watchlistWebSockets.Find(x =>
                    x.WebSocket != null &&
                    (x.WebSocket.Status == ConnectionStatus.Connected ||
                     x.WebSocket.Status == ConnectionStatus.Connecting) &&
                    x.SubscriptionsCount + subscriptionArgs.Count <= MaxSymbolSubscribedCount);

                if (websocket == null)
                {
                    websocket =
                        new WatchlistWebSocketWrapper(null, CreateBybitPingSocketSubscriptionArgs());
                    websocket.StatusChanged += HandleSocketStatusChanged;
                    _watchlistWebSockets.Add(websocket);
                    websocket.Connect(SocketBaseUrl, subscriptions, subscriptionArgs.Select(x => x.SymbolHash),
                        Proxy,
                        delegate(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
                        {
                            ProcessAggregateMessage(socket, data, receivedAtMs);
                        }, _maxRetryCountByPing);
                }
                else
                {
                    foreach (var symbol in subscriptionArgs)
                    {
                        websocket.IsSubscribed(symbol.SymbolHash);
                    }

                    websocket.Subscribe(subscriptions);
                }
            }
        }
    }

    /// <summary>
    /// For each symbol, only the first watchlist socket that contains its hash is considered.
    /// Stream names are grouped per socket so each socket receives batched unsubscribe requests. A
    /// socket whose count reaches zero is detached, disconnected, removed and disposed.
    /// </summary>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        using (socketLock.EnterScope())
        {
            var unsubscribe = new Dictionary<WatchlistWebSocketWrapper, List<string>>(_watchlistWebSockets.Count);

            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                foreach (var socket in _watchlistWebSockets)
                {
                    if (socket.Contains(symbolHash))
                    {
                        // When the socket does not report the symbol as unsubscribed, nothing is
                        // sent for that symbol and the search for it stops.
                        if (!socket.IsUnsubscribed(symbolHash))
                        {
                            break;
                        }

                        if (!unsubscribe.TryGetValue(socket, out var subscribedSymbols))
                        {
                            subscribedSymbols = new List<string>(MaxSymbolSubscribedCount);
                            unsubscribe.Add(socket, subscribedSymbols);
                        }

                        subscribedSymbols.Add(
                            BybitMarketDataProviderHelper.GetSubscriptionStreamNames(symbol.Type, symbol.Name,
                                SubscriptionType.Tickers));
                        break;
                    }
                }
            }

            foreach (var subscriptions in unsubscribe)
            {
                foreach (var chunks in subscriptions.Value.Chunk(MaxSubscriptionArgsCount))
                {
                    var subType = BybitSocketRequest("unsubscribe", chunks);
                    subscriptions.Key.Unsubscribe(subType);
                }

                if (subscriptions.Key.SubscriptionsCount == 0)
                {
                    subscriptions.Key.StatusChanged -= HandleSocketStatusChanged;
                    subscriptions.Key.Disconnect();
                    _watchlistWebSockets.Remove(subscriptions.Key);
                    subscriptions.Key.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Every combined message for the symbol goes to the subclass's ProcessAggregateMessage.
    /// </summary>
    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        return await ConnectSocketsAsync(symbol, subscriptionParams, delegate(ExchangeWebSocket socket,
            ReadOnlySpan<byte> data, long receivedAtMs)
        {
            ProcessAggregateMessage(socket, data, receivedAtMs);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// After the socket-side unsubscribe, the order book stop runs on the combined socket list
    /// while the lock is held again.
    /// </summary>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var result = DisconnectSocketsAsync(symbol, subscriptionParams);

        using (socketLock.EnterScope())
        {
            BaseRootMarketDataProvider.StopOrderbook(_combinedWebSockets, symbol, subscriptionParams.Type);
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Works like SubscribeWatchlist, but with trade streams and listing sockets, and with messages
    /// routed to ProcessListingMessage. ConnectAsync calls it with symbols in PreTrading status.
    /// </summary>
    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Trades, Type,
                SymbolType);
            return;
        }

        List<WatchlistSocketSubscriptionArgs> subscriptionArgs = new(MaxSymbolSubscribedCount);

        using (socketLock.EnterScope())
        {
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                var webSocket = _listingWebSockets.Find(x => x.Contains(symbolHash));

                if (webSocket != null && webSocket.IsSubscribed(symbolHash))
                {
                    continue;
                }

                var subscription = BybitMarketDataProviderHelper.GetSubscriptionStreamNames(symbol.Type, symbol.Name,
                    SubscriptionType.Trades);
                subscriptionArgs.Add(new WatchlistSocketSubscriptionArgs(symbolHash, subscription));

                // A full batch of MaxSymbolSubscribedCount symbols always opens a new listing
                // socket, the same rule as in the watchlist path.
                if (subscriptionArgs.Count == MaxSymbolSubscribedCount)
                {
                    var subscriptions = subscriptionArgs.Chunk(MaxSubscriptionArgsCount)
                        .Select(x => BybitSocketRequest("subscribe", x.Select(y => y.Args).ToArray()));
                    webSocket =
                        new ListingWebSocketWrapper(null, CreateBybitPingSocketSubscriptionArgs());
                    _listingWebSockets.Add(webSocket);
                    webSocket.Connect(SocketBaseUrl, subscriptions, subscriptionArgs.Select(x => x.SymbolHash), Proxy,
                        delegate(ExchangeWebSocket _, ReadOnlySpan<byte> data, long _)
                        {
                            ProcessListingMessage(data);
                        }, _maxRetryCountByPing);

                    subscriptionArgs.Clear();
                }
            }

            if (subscriptionArgs.Count > 0)
            {
                var subscriptions = subscriptionArgs.Chunk(MaxSubscriptionArgsCount)
                    .Select(x => BybitSocketRequest("subscribe", x.Select(y => y.Args).ToArray()));
                // The remainder joins a connected or connecting listing socket only if all of it
                // fits under the per-socket limit; otherwise a new socket is created.
                var websocket = _listingWebSockets.Find(x =>
                    x.WebSocket != null &&
                    (x.WebSocket.Status == ConnectionStatus.Connected ||
                     x.WebSocket.Status == ConnectionStatus.Connecting) &&
                    x.SubscriptionsCount + subscriptionArgs.Count <= MaxSymbolSubscribedCount);

                if (websocket == null)
                {
                    websocket =
                        new ListingWebSocketWrapper(null, CreateBybitPingSocketSubscriptionArgs());
                    _listingWebSockets.Add(websocket);
                    websocket.Connect(SocketBaseUrl, subscriptions, subscriptionArgs.Select(x => x.SymbolHash),
                        Proxy,
                        delegate(ExchangeWebSocket _, ReadOnlySpan<byte> data, long _)
                        {
                            ProcessListingMessage(data);
                        }, _maxRetryCountByPing);
                }
                else
                {
                    foreach (var symbol in subscriptionArgs)
                    {
                        websocket.IsSubscribed(symbol.SymbolHash);
                    }

                    websocket.Subscribe(subscriptions);
                }
            }
        }
    }

    /// <summary>
    /// Unsubscribes one symbol's trade stream from the first listing socket containing it. The
    /// socket is disconnected and disposed once no subscriptions remain.
    /// </summary>
    public void UnsubscribeListing(Symbol symbol)
    {
        using (socketLock.EnterScope())
        {
            var unsubscribe = new Dictionary<ListingWebSocketWrapper, List<string>>(_listingWebSockets.Count);

            var symbolHash = symbol.GetHashCode();
            foreach (var socket in _listingWebSockets)
            {
                if (socket.Contains(symbolHash))
                {
                    if (!socket.IsUnsubscribed(symbolHash))
                    {
                        break;
                    }

                    if (!unsubscribe.TryGetValue(socket, out var subscribedSymbols))
                    {
                        subscribedSymbols = new List<string>(MaxSymbolSubscribedCount);
                        unsubscribe.Add(socket, subscribedSymbols);
                    }

                    subscribedSymbols.Add(
                        BybitMarketDataProviderHelper.GetSubscriptionStreamNames(symbol.Type, symbol.Name,
                            SubscriptionType.Trades));
                    break;
                }
            }

            foreach (var subscriptions in unsubscribe)
            {
                foreach (var chunks in subscriptions.Value.Chunk(MaxSubscriptionArgsCount))
                {
                    var subType = BybitSocketRequest("unsubscribe", chunks.ToArray());
                    subscriptions.Key.Unsubscribe(subType);
                }

                if (subscriptions.Key.SubscriptionsCount == 0)
                {
                    subscriptions.Key.Disconnect();
                    _listingWebSockets.Remove(subscriptions.Key);
                    subscriptions.Key.Dispose();
                }
            }
        }
    }

    protected abstract void ProcessAggregateMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs);

    protected abstract void ProcessListingMessage(ReadOnlySpan<byte> data);

    /// <summary>
    /// Status handlers are removed only when asked, so callers decide whether events may still fire
    /// during the disconnect.
    /// </summary>
    private async Task DisconnectSocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged = false)
    {
        if (unsubscribeStatusChanged)
        {
            webSocket.StatusChanged -= HandleSocketStatusChanged;
        }

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    /// <summary>
    /// Disposal is a full DisconnectAsync. If the provider is already Disconnected, nothing else is
    /// released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
    }

    #endregion

    #region Updates

    /// <summary>
    /// Finds the combined socket carrying the symbol's order book and reads back its stored request
    /// with the "orderbook." prefix. It then reissues that same stream as an unsubscribe followed
    /// by a subscribe. Returns false when there is no such socket or the stored request is not a
    /// Bybit request.
    /// </summary>
    public Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        CombinedWebSocketWrapper combinedWrapper;

        using (socketLock.EnterScope())
        {
            combinedWrapper = BaseRootMarketDataProvider.GetSocketBySubscription(_combinedWebSockets,
                symbol.GetHashCode(), new SubscriptionParams(SubscriptionType.OrderBook));

            if (combinedWrapper == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, SubscriptionType.OrderBook);
                return Task.FromResult(false);
            }

            var param = combinedWrapper.WebSocket.GetSubscriptionParam("orderbook.");
            if (param is not BybitSocketRequest bybitSocketRequest)
            {
                return Task.FromResult(false);
            }

            var unsubscribeRequest = BybitSocketRequest("unsubscribe", bybitSocketRequest.Parameters);
            var subscribeRequest = BybitSocketRequest("subscribe", bybitSocketRequest.Parameters);

            return Task.FromResult(combinedWrapper.ReSubscribe(unsubscribeRequest, subscribeRequest));
        }
    }

    /// <summary>
    /// Collects combined sockets that carry an order book and belong to Future symbols found in
    /// Storage, and only then changes them. Each gets a new stream name built from the configured
    /// depth. Its order book processing is stopped, then the old stream is swapped for the new one
    /// in one ReSubscribe.
    /// </summary>
    public Task<bool> ResubscribeOrderBookAsync(SymbolType type)
    {
        var orderBookProviders = new Dictionary<Symbol, CombinedWebSocketWrapper>();

        using (socketLock.EnterScope())
        {
            foreach (var combinedWrapper in _combinedWebSockets)
            {
                if (combinedWrapper.Contains(SubscriptionType.OrderBook))
                {
                    var currentSymbol = Storage[combinedWrapper.OwnerHash];
                    // Storage may not hold the hash, or the symbol may be non-future. Such sockets
                    // are left unchanged.
                    if (currentSymbol is not { Type: SymbolType.Future })
                    {
                        continue;
                    }

                    orderBookProviders.Add(currentSymbol, combinedWrapper);
                }
            }

            foreach (var orderBookProvider in orderBookProviders)
            {
                CombinedWebSocketWrapper combinedWrapper = orderBookProvider.Value;
                Symbol currentSymbol = orderBookProvider.Key;

                var param = combinedWrapper.WebSocket.GetSubscriptionParam("orderbook.");
                if (param is not BybitSocketRequest bybitSocketRequest)
                {
                    continue;
                }

                var subscribeString = BybitMarketDataProviderHelper.GetOrderBookSubscriptionStreamName(
                    currentSymbol.Type, currentSymbol.Name, GetDomDepthInfo(currentSymbol));

                // Processing stops before the resubscribe so updates at the old depth are not
                // applied after the switch.
                currentSymbol.OrderBook.StopProcess(true);
                var unsubscribeRequest = BybitSocketRequest("unsubscribe", bybitSocketRequest.Parameters);
                var subscribeRequest = BybitSocketRequest("subscribe", [subscribeString]);
                combinedWrapper.ReSubscribe(unsubscribeRequest, subscribeRequest);
            }
        }

        return Task.FromResult(true);
    }

    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol) => Task.FromResult(false);

    /// <summary>
    /// Spot has no selectable depth and gets null. Otherwise there is one entry per
    /// BybitDomFuturesDepthType value, using the enum's numeric value as depth, in the same order
    /// as GetDomDepthDescriptions, so indexes line up.
    /// </summary>
    public List<DomDepthInfo>? GetDomDepthInfos(SymbolType type)
    {
        if (type == SymbolType.Spot)
        {
            return null;
        }

        List<DomDepthInfo> result = new();
        foreach (BybitDomFuturesDepthType depth in Enum.GetValues<BybitDomFuturesDepthType>())
        {
            result.Add(new DomDepthInfo((int)depth));
        }

        return result;
    }

    public List<string>? GetDomDepthDescriptions(SymbolType type)
    {
        if (type == SymbolType.Spot)
        {
            return null;
        }

        List<string> result = new();
        foreach (var depth in Enum.GetValues<BybitDomFuturesDepthType>())
        {
            result.Add(depth.GetDescription());
        }

        return result;
    }

    /// <summary>
    /// Reads the Bybit DOM settings for the symbol's type. The cast requires the returned settings
    /// to be a DOMExchangeBySymbolTypeConfig.
    /// </summary>
    public DomDepthInfo? GetDomDepthInfo(Symbol symbol) =>
        ((DOMExchangeBySymbolTypeConfig)TradingCore.ExchangeStorage.GetDOMConfig(ExchangeType.Bybit)
            .GetSymbolTypeSettings(symbol)).DepthUpdateInfo;

    #endregion

    #region REST Methods

    /// <summary>
    /// The enum value is treated as seconds. Values below 60 return an empty result, and a banned
    /// provider returns an empty KlineData. The range is cut into windows of interval × 1000
    /// candles, which are all fetched concurrently. Results are awaited from the last window back,
    /// so recent data reaches asyncUpdateKlines first. The final list is assembled oldest window
    /// first, even after cancellation or an error.
    /// </summary>
    public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken, Action<Kline[]?, bool> asyncUpdateKlines)
    {
        if ((int)intervalType < 60)
        {
            return new KlineData { Klines = [], IntervalType = intervalType };
        }

        if (IsBanned)
        {
            return new KlineData();
        }

        var cancellationTokenValue = cancellationToken ?? CancellationToken.None;
        cancellationTokenValue.ThrowIfCancellationRequested();

        // Example: an interval value of 60 gives 60 × 1000 × 1000 = 60,000,000 ms per window. A
        // span of 150,000,000 ms then needs ceil(2.5) = 3 requests, and the last window is clipped
        // to end.
        var intervalMs = (long)intervalType * KlinesCountLimit(intervalType) * 1000L;
        var totalRequests = (int)Math.Ceiling((decimal)(end - start) / intervalMs);

        // A reversed or empty range gives zero or fewer requests and returns an empty list without
        // any REST call.
        if (totalRequests <= 0)
        {
            return new KlineData { Klines = [], IntervalType = intervalType };
        }

        var requestTasks = new TaskCompletionSource<List<Kline>?>[totalRequests];
        for (var i = 0; i < totalRequests; i++)
        {
            requestTasks[i] = new TaskCompletionSource<List<Kline>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        var klines = new List<Kline>(4096);
        const int maxRetries = 10;

        var fetchedResults = new List<Kline>?[totalRequests];

        try
        {
            for (var i = 0; i < totalRequests; i++)
            {
                var offset = i;
                var requestStart = start + intervalMs * offset;
                var requestEnd = Math.Min(end, requestStart + intervalMs);

                // Fire-and-forget: each window completes its own TaskCompletionSource. A failure
                // or timeout completes it with null so the retry loop below can try that window
                // again. Only real caller cancellation marks it cancelled.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var result = await GetKlineCacheAsync(symbol, intervalType, requestStart, requestEnd,
                            cancellationTokenValue).ConfigureAwait(false);

                        requestTasks[offset].TrySetResult(result);
                    }
                    catch (OperationCanceledException)
                    {
                        if (!cancellationTokenValue.IsCancellationRequested)
                        {
                            requestTasks[offset].TrySetResult(null);
                        }
                        else
                        {
                            requestTasks[offset].TrySetCanceled(cancellationTokenValue);
                        }
                    }
                    catch
                    {
                        requestTasks[offset].TrySetResult(null);
                    }
                });
            }

            // Walking backwards delivers the newest windows to the callback first, while older
            // ones may still be in flight.
            for (var offset = totalRequests - 1; offset >= 0; offset--)
            {
                cancellationTokenValue.ThrowIfCancellationRequested();

                var offsetList = await requestTasks[offset].Task.ConfigureAwait(false);
                if (offsetList == null)
                {
                    // A failed window is retried up to 10 times with delays of 100, 200 … 1000 ms,
                    // about 5.5 s in total. Retrying stops as soon as IsBanned becomes true.
                    for (var attempt = 0; attempt < maxRetries && !IsBanned; attempt++)
                    {
                        cancellationTokenValue.ThrowIfCancellationRequested();

                        await Task.Delay(100 * (attempt + 1), cancellationTokenValue).ConfigureAwait(false);

                        var requestStart = start + intervalMs * offset;
                        var requestEnd = Math.Min(end, requestStart + intervalMs);

                        offsetList = await GetKlineCacheAsync(symbol, intervalType, requestStart, requestEnd,
                            cancellationTokenValue).ConfigureAwait(false);
                        if (offsetList != null)
                        {
                            break;
                        }
                    }
                }

                // A window that still has no data after the retries is skipped. The result then
                // has a gap rather than failing as a whole.
                if (offsetList != null)
                {
                    fetchedResults[offset] = offsetList;
                    asyncUpdateKlines?.Invoke(offsetList.ToArray(), false);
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
            // Runs on success, cancellation and error alike, so the caller always gets whatever
            // windows were fetched, in window order.
            for (var offset = 0; offset < totalRequests; offset++)
            {
                if (fetchedResults[offset] != null)
                {
                    klines.AddRange(fetchedResults[offset]!);
                }
            }
        }

        return new KlineData { Klines = klines, IntervalType = intervalType };
    }

    /// <summary>
    /// Fetches the latest public trades: 60 for spot and 1000 otherwise. A 15 s timeout is linked
    /// with the caller's token. Any failure yields an empty array; REST errors first pass through
    /// the rate-limit check.
    /// </summary>
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (RestService?.IsDisposed ?? true)
        {
            return [];
        }

        try
        {

            Dictionary<string, object?> queryArgs = new(3, StringComparer.OrdinalIgnoreCase)
            {
                { "category", symbol.Type.ConvertCategory() },
                { "symbol", symbol.Name },
                { "limit", symbol.Type == SymbolType.Spot ? 60 : 1000 }
            };

            var cancellationTokenValue = cancellationToken ?? CancellationToken.None;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenValue, timeoutCts.Token);

            var response = await RestService.SendPublicAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitTrade>>>("/v5/market/recent-trade", HttpMethod.Get, requestCts.Token, queryArgs).ConfigureAwait(false);
            if (response.Result == null)
            {
                return [];
            }

            var items = response.Result.List.ToArray();
            var result = new Tick[items.Length];
            for (var i = 0; i < items.Length; i++)
            {
                result[i] = BybitTradeMapper.ToTick(items[i], symbol);
            }

            return result;
        }
        catch (DefaultRestException ex)
        {
            CheckApiRateLimitMarkers(ex);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type,
                exception: ex);
        }

        return [];
    }

    /// <summary>
    /// Returns Bybit time in milliseconds and, as a side effect, records a clock-offset sample.
    /// Example: sent at 1000, received at 1200, server time 1150. The round trip is 200, so the
    /// offset is 1150 − (1000 + 100) = 50. The sample is kept because 200 ≤ 500; a 600 ms round
    /// trip still returns the time but adds no sample.
    /// </summary>
    public async Task<long?> GetServerTimeAsync()
    {
        if (RestService?.IsDisposed ?? true)
        {
            return null;
        }

        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var sendTime = TradingCore.GetFastUnixTimeMs();
            var response = await RestService.SendPublicAsync<BybitRestResponse<BybitServerTime>>(
                "/v5/market/time", HttpMethod.Get, timeoutCts.Token).ConfigureAwait(false);
            var receiveTime = TradingCore.GetFastUnixTimeMs();

            if (response.Result == null)
            {
                return null;
            }

            // The response carries nanoseconds, so dividing by 1,000,000 gives milliseconds.
            var serverTime = response.Result.TimeNano / 1_000_000L;
            var rtt = receiveTime - sendTime;

            // A negative round trip means the local clock moved backwards between readings. The
            // server time is returned but no offset is computed from it.
            if (rtt < 0)
            {
                return serverTime;
            }

            var offset = serverTime - (sendTime + rtt / 2);
            if (rtt <= 500)
            {
                TimeSyncer.AddSample(rtt, offset);
            }

            return serverTime;
        }
        catch (DefaultRestException ex)
        {
            // Region restriction errors get their own handling. Other REST errors go through the
            // generic processing, and both paths return null.
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, ex))
            {
                ex.ProcessException(Exchange.Type, SymbolType);
            }

            return null;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Exchange.Type, SymbolType, "Market", exception: ex);
            return null;
        }
    }

    /// <summary>
    /// Clears both the ban and the once-only report flag, so the next rate-limit error is reported
    /// again.
    /// </summary>
    internal void ResetRateLimitBanState()
    {
        IsBanned = false;
        _apiRateLimitReached = false;
    }

    /// <summary>
    /// Builds the HttpClient from the optional handler and the current proxy. The REST service is
    /// given CheckApiRateLimitReached as its ban callback, so the service itself can set or clear
    /// IsBanned.
    /// </summary>
    protected BybitRestService CreateRestService()
    {
        var httpClient = HttpUtility.Create(_handler, Proxy);
        return new BybitRestService(
            httpClient,
            BybitConsts.GlobalRestUrl,
            Proxy != null,
            CheckApiRateLimitReached);
    }

    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
        // not supported;
    }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
        // not supported;
    }

    /// <summary>
    /// Delegates to the provider for the given symbol type, which then uses the plain equality
    /// overload below.
    /// </summary>
    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return this[type].KlineIntervalEquals(klineInterval, timeFrame);
    }

    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return klineInterval == timeFrame;
    }
    
    /// <summary>
    /// Removes every stored symbol whose ServerHashCode matches an entry in removeList; comparison
    /// is by server hash, not by reference. Cost grows with stored symbols × removed symbols.
    /// </summary>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        var symbols = Storage.GetSymbols();
        for (var i = 0; i < symbols.Length; i++)
        {
            var symbol = symbols[i];
            if (removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode)))
            {
                Storage.Remove(symbol);
            }
        }
    }

    /// <summary>
    /// Returns one window of klines in reverse of the response order, or null on cancellation,
    /// timeout or error. Null is what triggers a retry in RequestKlines. A start or end of 0 is
    /// left out of the query.
    /// </summary>
    private async Task<List<Kline>?> GetKlineCacheAsync(Symbol symbol, KlineIntervalType intervalType, long start,
        long end, CancellationToken cancellationToken)
    {
        if (RestService?.IsDisposed ?? true)
        {
            return null;
        }

        try
        {
            // If the conversion yields null, now becomes 0 and no kline can be marked closed.
            long nowTicks = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow) ?? 0L;
            long intervalMs = (int)intervalType * 1000L;
            var args = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["category"] = symbol.Type.ConvertCategory(),
                ["symbol"] = symbol.Name,
                ["interval"] = intervalType.ConvertToKlineIntervalType().GetEnumMemberValue(),
                ["limit"] = KlinesCountLimit(intervalType),
            };

            if (start != 0)
            {
                args.Add("start", start);
            }

            if (end != 0)
            {
                args.Add("end", end);
            }

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            var data = await RestService.SendPublicAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitKline>>>("/v5/market/kline", HttpMethod.Get, requestCts.Token, args).ConfigureAwait(false);
            if (data.Result == null)
            {
                return null;
            }

            var payload = data.Result.List.ToArray();
            var result = new List<Kline>(payload.Length);
            for (var i = payload.Length - 1; i >= 0; i--)
            {
                var kline = BybitKlineMapper.ToKline(payload[i], intervalType);
                // A kline counts as closed once its full interval has passed. Example: with an
                // interval value of 60 (60,000 ms) and StartTime 1,000,000, it is open at now =
                // 1,050,000 and closed at now = 1,070,000.
                kline.IsClosed = kline.StartTime + intervalMs < nowTicks;
                result.Add(kline);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
        }
        catch (DefaultRestException ex)
        {
            CheckApiRateLimitMarkers(ex);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType.Future,
                "MarketData", exception: ex);
        }

        return null;
    }

    #endregion

    /// <summary>
    /// Called by the REST service. A false value also clears the once-only flag, so later
    /// rate-limit errors are reported again.
    /// </summary>
    private void CheckApiRateLimitReached(bool isBanned)
    {
        IsBanned = isBanned;

        if (!isBanned)
        {
            _apiRateLimitReached = false;
        }
    }

    /// <summary>
    /// Three cases are distinguished. A marker found in the API message, or in the message of a
    /// 403, counts as blocked and sets IsBanned. Code 10006 or a too-many-requests message counts
    /// only as rate limited. Both are reported once until the flag resets. Any other error goes
    /// first to the region restriction handler and then to generic processing.
    /// </summary>
    private void CheckApiRateLimitMarkers(DefaultRestException ex)
    {
        var blocked = ex.ApiException?.Message != null && ContainsAnyApiRateLimitMarker(ex.ApiException.Message) ||
                      ex.StatusCode == 403 && ContainsAnyApiRateLimitMarker(ex.Message);

        if (blocked || ex.ApiException?.Code == 10006 || ex.Message.StartsWith(DefaultRestException.TooManyRequestsWebAppException.Message, StringComparison.OrdinalIgnoreCase))
        {
            if (blocked)
            {
                IsBanned = true;
            }

            if (!_apiRateLimitReached)
            {
                ex.ProcessException(Exchange.Type, SymbolType);
                _apiRateLimitReached = true;
            }
        }
        else if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, ex))
        {
            ex.ProcessException(Exchange.Type, SymbolType);
        }
    }

    /// <summary>
    /// Case-insensitive substring test that stops at the first marker found. Empty text matches
    /// none of the markers.
    /// </summary>
    private static bool ContainsAnyApiRateLimitMarker(string value)
    {
        foreach (var item in ApiRateLimitMarkers)
        {
            if (value.Contains(item, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

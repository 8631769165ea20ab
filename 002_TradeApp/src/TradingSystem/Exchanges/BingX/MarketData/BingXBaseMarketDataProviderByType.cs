/*
 * Supplies BingX market data for one symbol type. ConnectAsync must run first, since every
 * subscribe method returns early unless Status is Connected; it builds the REST service, checks
 * server time, loads symbols once and starts the ping loop and funding polling. Three pools of
 * WebSocket wrappers share state under _syncObject: watchlist sockets (tickers and funding rate),
 * listing sockets (trades) and one combined socket per symbol. Each pool is batched up to
 * MaxSymbolSubscribedCount entries. Every inbound frame is gunzipped, a bare Ping is answered with
 * Pong, and the rest goes to overridable handlers. Klines are fetched in parallel time chunks, and
 * derived types supply the socket URL, server time, kline fetching and message parsing.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO.Compression;
using Microsoft.Extensions.ObjectPool;
using TradeApp.Core.Configuration.Contexts;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.BingX.MarketData;

/// <summary>
/// The type parameter sets Type, and exchange supplies proxy settings and symbol storage; handler,
/// when given, is passed to the HTTP client factory on every connect.
/// </summary>
internal class BingXBaseMarketDataProviderByType(
    MarketDataProviderType type,
    IExchange exchange,
    HttpMessageHandler? handler = null
) : IMarketDataProvider, IAsyncDisposable {
    #region Events

    /// <inheritdoc />
    public event EventHandler? OnConnect;

    /// <inheritdoc />
    public event EventHandler? OnDisconnect;

    /// <inheritdoc />
    public event EventHandler<ConnectionStatus>? OnStatusChanged;

    /// <inheritdoc />
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    #endregion

    #region Fields

    /// <summary>
    /// Sockets carrying ticker and funding-rate streams, filled by SubscribeWatchlist up to
    /// MaxSymbolSubscribedCount subscriptions each.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _watchlistSockets = [];
    /// <summary>
    /// One socket per symbol, found by OwnerHash; these are the only sockets wired to
    /// HandleSocketStatusChanged.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _combinedSockets = [];
    /// <summary>
    /// Sockets carrying trade streams, filled by SubscribeListing and emptied by
    /// UnsubscribeListing.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> _listingSockets = [];
    /// <summary>
    /// Guards the three socket lists; every method that reads or changes them takes this lock
    /// first, and removal during teardown also happens under it.
    /// </summary>
    private readonly Lock _syncObject = new();

    /// <summary>
    /// Kept so CreateRestService can rebuild the HTTP client with the same handler on each
    /// ConnectAsync.
    /// </summary>
    private readonly HttpMessageHandler? _handler = handler;

    /// <summary>
    /// Backing field for Status; write through the property so OnStatusChanged fires.
    /// </summary>
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    /// <summary>
    /// Cancels the loop started by StartPingAsync; replaced on each start and set to null by
    /// StopPingAsync.
    /// </summary>
    private CancellationTokenSource? _pingCancellationTokenSource;
    private Task? _pingTask;
    /// <summary>
    /// Set after the first successful symbol load in ConnectAsync, so reconnecting the same
    /// instance skips that load.
    /// </summary>
    private bool _isSymbolsCached;

    #endregion

    /// <inheritdoc />
    public ServerTimeSyncer TimeSyncer { get; } = new();

    /// <inheritdoc />
    public IExchange Exchange { get; protected set; } = exchange;

    /// <inheritdoc />
    public ExchangeProxy? Proxy => Exchange.ProxyType switch {
        ProxyType.All => Exchange.Proxy,
        _ => null
    };

    /// <summary>
    /// Connection credential
    /// </summary>
    public ExchangeCredential? Credential { get; set; }

    /// <inheritdoc />
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

    /// <inheritdoc />
    public bool KlinesHasCloseState => false;

    /// <inheritdoc />
    public ConnectionStatus Status {
        get => _status;
        private set {
            // Assigning the current value is a no-op, so OnStatusChanged fires only on real
            // transitions and repeated Disconnected writes raise nothing.
            if (value == _status)
                return;

            _status = value;
            OnStatusChanged?.Invoke(this, _status);
        }
    }

    /// <inheritdoc />
    public ExchangeStatus ShortStatus => Status switch {
        ConnectionStatus.None => ExchangeStatus.Disconnected,
        ConnectionStatus.Disconnected => ExchangeStatus.Disconnected,
        ConnectionStatus.Disposed => ExchangeStatus.Disconnected,
        ConnectionStatus.Connected => ExchangeStatus.Connected,
        ConnectionStatus.Connecting => ExchangeStatus.InProgress,
        ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
        ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
        _ => throw new InvalidOperationException($"Unsupported connection status: {Status}")
    };

    /// <inheritdoc />
    public MarketDataProviderType Type { get; protected set; } = type;

    /// <inheritdoc />
    public int MaxSymbolSubscribedCount => 100;

    /// <inheritdoc />
    public bool IsBanned { get; set; }

    /// <inheritdoc />
    public bool CacheSavingEnabled => true;

    /// <inheritdoc />
    public bool HasCombinedDepth => false;

    /// <inheritdoc />
    public string DefaultAsset => "USDT";

    /// <summary>
    /// Symbol type
    /// </summary>
    protected virtual SymbolType SymbolType { get; }

    /// <summary>
    /// REST service
    /// </summary>
    protected BingXRestService RestService { get; private set; } = null!;

    /// <summary>
    /// Default base REST URI
    /// </summary>
    protected string DefaultBaseRESTUrl => BingXConsts.DefaultBaseRESTUrl;

    /// <summary>
    /// Exchange socket server URI
    /// </summary>
    protected virtual string SocketURL => string.Empty;

    /// <inheritdoc />
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    #region Statistics

    /// <inheritdoc />
    public int StartDayTimeframe(Symbol symbol) {
        // The symbol argument is not read; the offset depends only on this provider's SymbolType,
        // 0 for futures and 57600 for anything else.
        return SymbolType switch {
            SymbolType.Future => 0,
            _ => 57600
        };
    }

    /// <inheritdoc />
    public virtual int KlinesCountLimit(KlineIntervalType interval) {
        // Fixed per-request kline cap for every interval; RequestKlines multiplies by it to size
        // each fetched chunk.
        return 1000;
    }

    /// <inheritdoc />
    public long StartWeekTimeframe(Symbol symbol) {
        // As with StartDayTimeframe, only SymbolType selects between the two fixed values.
        return (SymbolType == SymbolType.Future ? 345600L : 316800L);
    }

    #endregion

    #region Basic Methods

    /// <inheritdoc />
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null) {
        // A provider already Connected or Disabled reports false without touching Status; any
        // other state, including Connecting, starts a new attempt.
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
            return false;
        
        Status = ConnectionStatus.Connecting;
        
        try {
            // A fresh REST service is built on every connect, so a changed proxy on Exchange takes
            // effect; the old one is disposed first.
            RestService?.Dispose();
            RestService = CreateRestService();
            
            // The server-time call doubles as a reachability check; the base GetServerTimeAsync
            // always yields null, so a derived type must override it or every connect fails here.
            if (await GetServerTimeAsync().ConfigureAwait(false) == null) {
                Status = ConnectionStatus.Disconnected;
                return false;
            }
            
            // Symbols are fetched over REST only when the symbols manager did not already load
            // them from gRPC and this instance has not cached them before.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_isSymbolsCached) {
                if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false)) {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }
                
                _isSymbolsCached = true;
            }
            
            // Status must be Connected before SubscribeListing below, which returns early
            // otherwise.
            Status = ConnectionStatus.Connected;
            
            StartFundingPolling();
            await StartPingAsync().ConfigureAwait(false);
            
            OnConnect?.Invoke(this, EventArgs.Empty);
            // Pre-trading symbols of this type get trade streams right away so listing events are
            // seen from the start.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));
            
            // When the symbols manager is not yet Connected, the connect result becomes the result
            // of another symbol load for this provider.
            if(TradingCore.SymbolsManager.State != ConnectionStatus.Connected)
                return await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);
            
            return true;
        } catch (DefaultRestException e) {
            // REST failures go through ProcessException with exchange and symbol type; other
            // errors are only logged, and both paths leave Status Disconnected and return false.
            e.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
            
            return false;
        } catch (Exception e) {
            LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: e);
            Status = ConnectionStatus.Disconnected;
            
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> DisconnectAsync() {
        try {
            // Only Disconnected short-circuits; states such as None or Disposed still run the full
            // teardown.
            if (Status == ConnectionStatus.Disconnected)
                return false;

            Status = ConnectionStatus.Disconnecting;
            // Ping and funding polling stop before sockets close, so no timer calls run against a
            // service that is being disposed.
            await StopPingAsync().ConfigureAwait(false);
            await StopFundingPollingAsync().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // UnsubscribeAllAsync already removes the sockets it closed; clearing here also drops
            // any added while it was awaiting.
            lock (_syncObject) {
                _combinedSockets.Clear();
                _watchlistSockets.Clear();
                _listingSockets.Clear();
            }
            
            RestService?.Dispose();
        } catch (Exception e) {
            // An exception leaves Status at Disconnecting and skips OnDisconnect.
            LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, SymbolType, Type, exception: e);
            return false;
        }

        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <inheritdoc />
    public async Task<bool> UnsubscribeAllAsync() {
        // The lists are typed as the base wrapper so one DisconnectWebSocketAsync can handle all
        // three pools.
        List<BaseWebSocketWrapper> combinedSockets;
        List<BaseWebSocketWrapper> watchlistSockets;
        List<BaseWebSocketWrapper> listingSockets;
        
        // Snapshots are taken under the lock because the Lock scope cannot be held across the
        // awaits that follow; sockets are then closed without blocking other subscribers.
        using (_syncObject.EnterScope()) {
            combinedSockets = new List<BaseWebSocketWrapper>(_combinedSockets);
            watchlistSockets = new List<BaseWebSocketWrapper>(_watchlistSockets);
            listingSockets = new List<BaseWebSocketWrapper>(_listingSockets);
        }
        
        // Only combined sockets pass true, as only they were given the HandleSocketStatusChanged
        // handler in SubscribeAsync.
        await Task.WhenAll([
            ..combinedSockets.Select(x => DisconnectWebSocketAsync(x, true)),
            ..watchlistSockets.Select(x => DisconnectWebSocketAsync(x, false)),
            ..listingSockets.Select(x => DisconnectWebSocketAsync(x, false))
        ]).ConfigureAwait(false);

        // Removing just the snapshotted sockets keeps any socket added by a concurrent subscribe
        // during the awaits.
        using (_syncObject.EnterScope()) {
            _combinedSockets.RemoveAll(x => combinedSockets.Contains(x));
            _watchlistSockets.RemoveAll(x => watchlistSockets.Contains(x));
            _listingSockets.RemoveAll(x => listingSockets.Contains(x));
        }

        // Returns false on every path, whether or not sockets were closed.
        return false;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync() {
        // Disposal is the same as disconnecting; the instance can still be connected again
        // afterwards.
        await DisconnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// This provider keeps no database cache, so both explicit interface methods do nothing.
    /// </summary>
    void IMarketDataProvider.SaveToDB(ExchangeDBContext context) {
        return;
    }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context) {
        return;
    }

    #endregion

    #region Symbol Update Methods
    
    /// <inheritdoc />
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false) {
        if (Status != ConnectionStatus.Connected) {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type, SymbolType);
            return;
        }

        // Holds symbol hashes for the batch being built; a batch becomes a new socket once it
        // reaches MaxSymbolSubscribedCount.
        var subscriptions = new List<int>(MaxSymbolSubscribedCount);
        var requests = new List<string>(MaxSymbolSubscribedCount * (includeMarkPrice ? 2 : 1));

        using (_syncObject.EnterScope()) {
            foreach (var symbol in symbols) {
                // Tickers are tracked under the symbol's own hash and funding rate under a hash
                // combined with the subscription type, so both can live on one socket
                // independently.
                var hashCode = symbol.GetHashCode();
                var fundingRateHash = GetSubscriptionHash(symbol, SubscriptionType.FundingRate);
                // Funding-rate streams exist only for futures; for other symbol types
                // includeFundingRate has no effect.
                var includeFunding = SymbolType == SymbolType.Future && includeFundingRate;
            
                // A socket holding either stream of this symbol is reused, and only the streams it
                // does not already subscribe are sent to it, so repeated calls do not add
                // duplicates.
                var socket = _watchlistSockets.Find(x => x.Contains(hashCode) || includeFunding && x.Contains(fundingRateHash));
                if (socket != null) {
                    var socketRequests = new List<string>(2);
                
                    if (!socket.IsSubscribed(hashCode)) socketRequests.Add(BingXConsts.GetSubscriptionDataType(symbol.Name, SubscriptionType.Tickers));
                    if (includeFunding && !socket.IsSubscribed(fundingRateHash)) socketRequests.Add(BingXConsts.GetSubscriptionDataType(symbol.Name, SubscriptionType.FundingRate));

                    foreach (var req in socketRequests) {
                        socket.Subscribe(RentRequest("sub", req));
                    }

                    continue;
                }
            
                // Symbols not on any socket are collected into the current batch together with
                // their funding entry.
                subscriptions.Add(hashCode);
                requests.Add(BingXConsts.GetSubscriptionDataType(symbol.Name, SubscriptionType.Tickers));

                if (includeFunding) {
                    subscriptions.Add(fundingRateHash);
                    requests.Add(BingXConsts.GetSubscriptionDataType(symbol.Name, SubscriptionType.FundingRate));
                }

                // Uses >= because a futures symbol adds two entries; for example 49 symbols with
                // funding give 98, the 50th brings it to 100 and opens a socket.
                if (subscriptions.Count >= MaxSymbolSubscribedCount) {
                    var preparedRequests = requests.Select(item => RentRequest("sub", item));

                    socket = new WatchlistWebSocketWrapper();
                    _watchlistSockets.Add(socket);

                    // Each new socket decompresses frames and passes them to the overridable
                    // ProcessAggregateMessage.
                    socket.Connect(SocketURL, preparedRequests, subscriptions, Proxy,
                        (socket, data, receivedAtMs) => ProcessAggregateMessage(socket, data, receivedAtMs, ProcessAggregateMessage)
                    );

                    subscriptions.Clear();
                    requests.Clear();
                }
            }

            // Leftover entries join an existing connected socket that has room for all of them;
            // otherwise they get a socket of their own.
            if (subscriptions.Count > 0) {
                var remainingRequests = requests.Select(item => RentRequest("sub", item));
                // Only a socket whose WebSocket reports Connected can take the leftovers, and the
                // whole batch must fit; for example 30 leftovers fit a socket holding 70 but not
                // one holding 71.
                var freeSocket = _watchlistSockets.Find(x =>
                    x.WebSocket is { Status: ConnectionStatus.Connected } &&
                    x.SubscriptionsCount + subscriptions.Count <= MaxSymbolSubscribedCount
                );
                
                if (freeSocket is null) {
                    freeSocket = new WatchlistWebSocketWrapper();
                    _watchlistSockets.Add(freeSocket);
                    freeSocket.Connect(SocketURL, remainingRequests, subscriptions, Proxy,
                        (socket, data, receivedAtMs) => ProcessAggregateMessage(socket, data, receivedAtMs, ProcessAggregateMessage)
                    );
                } else {
                    foreach (var hashCode in subscriptions) freeSocket.IsSubscribed(hashCode);
                    freeSocket.Subscribe(remainingRequests);
                }
            }
        }
    }
    
    /// <inheritdoc />
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false) {
        using (_syncObject.EnterScope()) {
            // Unsubscribe requests are grouped per socket so each socket is handled once after
            // every symbol has been checked.
            var socketRequests = new Dictionary<WatchlistWebSocketWrapper, List<string>>(_watchlistSockets.Count);

            foreach (var symbol in symbols) {
                var hashCode = symbol.GetHashCode();
                var fundingRateHash = GetSubscriptionHash(symbol, SubscriptionType.FundingRate);
                var includeFunding = SymbolType == SymbolType.Future && includeFundingRate;
                
                foreach (var socket in _watchlistSockets) {
                    // IsUnsubscribed is called only when the socket contains the hash, through
                    // short-circuit evaluation, so sockets without this symbol are left alone.
                    var subscribed = socket.Contains(hashCode) && socket.IsUnsubscribed(hashCode);
                    var fundingSubscribed = includeFunding && socket.Contains(fundingRateHash) && socket.IsUnsubscribed(fundingRateHash);
                    
                    if (subscribed || fundingSubscribed) {
                        if (!socketRequests.TryGetValue(socket, out var requestList)) {
                            requestList = new List<string>(MaxSymbolSubscribedCount);
                            socketRequests.Add(socket, requestList);
                        }
                        
                        if (subscribed) {
                            requestList.Add(BingXConsts.GetSubscriptionDataType(symbol.Name, SubscriptionType.Tickers));
                        }
                        
                        if (fundingSubscribed) {
                            requestList.Add(BingXConsts.GetSubscriptionDataType(symbol.Name, SubscriptionType.FundingRate));
                        }
                    }
                }
            }
        
            foreach (var (socket, requests) in socketRequests) {
                foreach (var req in requests) {
                    socket.Unsubscribe(RentRequest("unsub", req));
                }
            
                // A socket left with no subscriptions is disconnected, removed from the pool and
                // disposed; removing from the list is safe here because the loop walks the
                // dictionary.
                if (socket.SubscriptionsCount == 0) {
                    socket.Disconnect();
                    _watchlistSockets.Remove(socket);
                    socket.Dispose();
                }
            }
        }
    }
    
    /// <inheritdoc />
    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams) {
        // Combined sockets route decompressed frames to the same ProcessAggregateMessage handler
        // as watchlist sockets.
        return await SubscribeAsync(symbol, subscriptionParams,
            (socket, data, receive) => ProcessAggregateMessage(socket, data, receive, ProcessAggregateMessage)
        ).ConfigureAwait(false);
    }
    
    /// <inheritdoc />
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams) {
        // Stream requests are sent first; the order book state for those subscription types is
        // then stopped under the lock, even when no socket existed.
        var res = Unsubscribe(symbol, subscriptionParams);
        
        using (_syncObject.EnterScope()) {
            BaseRootMarketDataProvider.StopOrderbook(_combinedSockets, symbol, subscriptionParams.Type);
        }
        
        return Task.FromResult(res);
    }
    
    /// <inheritdoc />
    public void SubscribeListing(List<Symbol> symbols) {
        if (Status != ConnectionStatus.Connected) {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Trades, Type, SymbolType);
            return;
        }

        // One trades stream per symbol, so the batch is closed at exactly
        // MaxSymbolSubscribedCount.
        var subscriptions = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);
        using (_syncObject.EnterScope()) {
            foreach (var symbol in symbols) {
                var hashCode = symbol.GetHashCode();
                var socket = _listingSockets.Find(x => x.Contains(hashCode));
                // A symbol already subscribed on some listing socket is skipped.
                if (socket is not null && socket.IsSubscribed(hashCode))
                    continue;
                
                var subscription = new WatchlistSocketSubscriptionArgs(hashCode, BingXMarketDataProviderHelper.GetSubscriptionDataType(symbol.Name, SubscriptionType.Trades));
                subscriptions.Add(subscription);

                if (subscriptions.Count == MaxSymbolSubscribedCount) {
                    var preparedRequests = subscriptions.Select(x => RentRequest("sub", (string)x.Args));
                    socket = new ListingWebSocketWrapper();
                    _listingSockets.Add(socket);
                    // Listing sockets route decompressed frames to ProcessListingMessage instead
                    // of the aggregate handler.
                    socket.Connect(SocketURL, preparedRequests, subscriptions.Select(x => x.SymbolHash), Proxy,
                        (socket, data, receivedAtMs) => ProcessAggregateMessage(socket, data, receivedAtMs, ProcessListingMessage)
                    );
                    
                    subscriptions.Clear();
                }
            }

            if (subscriptions.Count > 0) {
                // Same placement rule as the watchlist: a connected listing socket with room for
                // the whole remaining batch, or a new one.
                var freeSocket = _listingSockets.Find(x =>
                    x.WebSocket is { Status: ConnectionStatus.Connected } &&
                    x.SubscriptionsCount + subscriptions.Count <= MaxSymbolSubscribedCount
                );
                
                var remainingRequests = subscriptions.Select(x => RentRequest("sub", (string)x.Args));
                if (freeSocket is null) {
                    freeSocket = new ListingWebSocketWrapper();
                    _listingSockets.Add(freeSocket);
                    freeSocket.Connect(SocketURL, remainingRequests, subscriptions.Select(x => x.SymbolHash), Proxy,
                        (socket, data, receivedAtMs) => ProcessAggregateMessage(socket, data, receivedAtMs, ProcessListingMessage)
                    );
                } else {
                    foreach (var request in subscriptions)
                        freeSocket.IsSubscribed(request.SymbolHash);
                    
                    freeSocket.Subscribe(remainingRequests);
                }
            }
        }
    }
    
    /// <inheritdoc />
    public void UnsubscribeListing(Symbol symbol) {
        using (_syncObject.EnterScope()) {
            var socketRequests = new Dictionary<ListingWebSocketWrapper, List<string>>(_listingSockets.Count);
            var hashCode = symbol.GetHashCode();
            // Only the first socket containing the symbol is examined; the loop breaks whether or
            // not IsUnsubscribed agrees to drop it.
            foreach (var socket in _listingSockets) {
                if (socket.Contains(hashCode)) {
                    if (!socket.IsUnsubscribed(hashCode))
                        break;
                    
                    if (!socketRequests.TryGetValue(socket, out var requestList)) {
                        requestList = new List<string>(MaxSymbolSubscribedCount);
                        socketRequests.Add(socket, requestList);
                    }
                        
                    // Symbol names are stored and turned into trade-stream requests below, one
                    // unsub request per name.
                    requestList.Add(symbol.Name);
                    break;
                }
            }
            
            foreach (var (socket, requests) in socketRequests) {
                var requestItems = requests.Select(name => RentRequest("unsub", BingXMarketDataProviderHelper.GetSubscriptionDataType(name, SubscriptionType.Trades)));
                socket.Unsubscribe(requestItems);
                
                // Empty listing sockets are closed and dropped as in UnsubscribeWatchlist.
                if (socket.SubscriptionsCount == 0) {
                    socket.Disconnect();
                    _listingSockets.Remove(socket);
                    socket.Dispose();
                }
            }
        }
    }
    
    /// <inheritdoc />
    public Task<bool> RequestOrderBookSnapshot(Symbol symbol) {
        // The lock stays held until the method returns, so the socket cannot be torn down during
        // the resubscribe.
        using var _ = _syncObject.EnterScope();
        var socket = BaseRootMarketDataProvider.GetSocketBySubscription(_combinedSockets, symbol.GetHashCode(),
            new SubscriptionParams(SubscriptionType.OrderBook)
        );
        
        if (socket == null) {
            LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, SubscriptionType.OrderBook);
            return Task.FromResult(false);
        }
        
        // An unsub followed by a sub of the same order-book stream, sent through ReSubscribe,
        // makes the server start the book again; the result is whatever ReSubscribe reports.
        var unsubReq = RentRequest("unsub", BingXMarketDataProviderHelper.GetSubscriptionDataType(symbol.Name, SubscriptionType.OrderBook));
        var subReq = RentRequest("sub", BingXMarketDataProviderHelper.GetSubscriptionDataType(symbol.Name, SubscriptionType.OrderBook));

        return Task.FromResult(socket.ReSubscribe(unsubReq, subReq));
    }

    /// <inheritdoc />
    public Task<bool> ResubscribeOrderBookAsync(SymbolType type) => Task.FromResult(false);

    /// <inheritdoc />
    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol) => Task.FromResult(false);

    #endregion

    #region Dom Updates

    /// <inheritdoc />
    public List<DomDepthInfo>? GetDomDepthInfos(SymbolType type) => null;

    /// <inheritdoc />
    public List<string>? GetDomDepthDescriptions(SymbolType type) => null;

    /// <inheritdoc />
    public DomDepthInfo? GetDomDepthInfo(Symbol symbol) => null;

    #endregion

    #region Symbols

    /// <inheritdoc />
    public void RemoveSymbols(List<Symbol> removeList) {
        // Matching uses ServerHashCode rather than reference equality, so symbols from another
        // source still remove their stored counterparts.
        var symbols = Storage.GetSymbols();
        for (var i = 0; i < symbols.Length; i++) {
            var symbol = symbols[i];
            if (removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode)))
                Storage.Remove(symbol);
        }
    }
    
    /// <inheritdoc />
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode) {
        // The first pass counts symbols of this provider's SymbolType so the array can be sized
        // exactly; filtering and storing both use this property rather than the symbolType
        // argument.
        var symbolsCount = 0;
        foreach (var item in addList)
            if (item.Type == this.SymbolType)
                symbolsCount++;

        // With no matching symbols, storage is left untouched.
        if (symbolsCount == 0)
            return;

        var symbols = new Symbol[symbolsCount];
        var index = 0;
        for (var i = 0; i < addList.Count; i++) {
            var source = addList[i];

            if (source.Type != this.SymbolType)
                continue;

            // Each symbol is copied into a new instance bound to this exchange, filled by Map and
            // then initialized against this provider before being stored.
            var destination = new Symbol(source.Name, Exchange.Type, source.Type);
            source.Map(destination);
            destination.Initialize(this);
            
            symbols[index++] = destination;
        }

        Storage.AddRange(symbols, SymbolType, insertMode);
    }

    #endregion

    /// <inheritdoc />
    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
        => this[type].KlineIntervalEquals(klineInterval, timeFrame);

    /// <inheritdoc />
    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
        => klineInterval == timeFrame;

    #region History Updates

    /// <inheritdoc />
    public virtual Task<Tick[]?> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
        => Task.FromResult<Tick[]?>(null);

    /// <inheritdoc />
    public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken,
        Action<Kline[], bool>? asyncUpdateKlines
    ) {
        // A banned provider returns an empty result without any requests.
        if (IsBanned)
            return new KlineData();

        var ct = cancellationToken ?? CancellationToken.None;
        ct.ThrowIfCancellationRequested();

        // One chunk spans the interval's numeric value times KlinesCountLimit times 1000, i.e. the
        // range one request can cover; with value 60 and limit 1000 that is 60,000,000.
        var unit = (long)intervalType * KlinesCountLimit(intervalType) * 1000L;

        // With that unit, a 150,000,000 range gives ceil(2.5) = 3 chunks, the last ending at end;
        // end at or before start gives zero chunks and an empty result.
        var totalChunks = (int)Math.Ceiling((decimal)(end - start) / unit);
        if (totalChunks <= 0)
            return new KlineData { IntervalType = intervalType };

        // One completion per chunk lets the fetches run in parallel while results are consumed in
        // a fixed order.
        var completions = new TaskCompletionSource<Kline[]?>[totalChunks];
        for (var i = 0; i < totalChunks; i++)
            completions[i] = new TaskCompletionSource<Kline[]?>(TaskCreationOptions.RunContinuationsAsynchronously);

        var allKlines = new List<Kline>(4096);
        const int maxRetries = 10;
        var localChunks = new Kline[totalChunks][];

        for (var chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++) {
            var localChunkIndex = chunkIndex;
            var chunkStart = start + unit * localChunkIndex;
            var chunkEnd = Math.Min(end, chunkStart + unit);

            // Fire-and-forget fetch; failures become a null result so the consumer can retry, and
            // only a requested cancellation marks the chunk canceled.
            _ = Task.Run(async () => {
                try {
                    var chunk = await GetKlineData(symbol, intervalType, chunkStart, chunkEnd, ct).ConfigureAwait(false);
                    completions[localChunkIndex].TrySetResult(chunk);
                } catch (OperationCanceledException) {
                    if (!ct.IsCancellationRequested)
                        completions[localChunkIndex].TrySetResult(null);
                    else
                        completions[localChunkIndex].TrySetCanceled(ct);
                } catch {
                    completions[localChunkIndex].TrySetResult(null);
                }
            });
        }

        try {
            // Chunks are consumed from the latest time range back to the earliest, so
            // asyncUpdateKlines receives the newest data first.
            for (var chunkIndex = totalChunks - 1; chunkIndex >= 0; chunkIndex--) {
                ct.ThrowIfCancellationRequested();

                var klines = await completions[chunkIndex].Task.ConfigureAwait(false);
                if (klines == null) {
                    // A failed chunk is retried up to 10 times with delays of 100, 200, ... 1000
                    // ms, about 5.5 s in total, stopping early if the provider becomes banned.
                    for (var attempt = 1; attempt <= maxRetries && !IsBanned; attempt++) {
                        ct.ThrowIfCancellationRequested();
                        await Task.Delay(100 * attempt, ct).ConfigureAwait(false);

                        var retryStart = start + unit * chunkIndex;
                        var retryEnd = Math.Min(end, retryStart + unit);
                        Kline[]? retried;
                        try {
                            retried = await GetKlineData(symbol, intervalType, retryStart, retryEnd, ct).ConfigureAwait(false);
                        } catch (Exception) when (!ct.IsCancellationRequested) {
                            retried = null;
                        }
                        if (retried != null) {
                            klines = retried;
                            break;
                        }
                    }
                }

                // A chunk still null after retries is left out, so the result can have gaps.
                if (klines == null)
                    continue;
            
                localChunks[chunkIndex] = klines;
                // The false flag is passed with every partial update.
                asyncUpdateKlines?.Invoke(klines, false);
            }
        } catch (OperationCanceledException) {
            // ignore
        } catch (Exception e) {
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, e);
        }
        finally {
            // Runs even after cancellation or an error, so chunks received so far are returned in
            // ascending time order, skipping missing ones.
            for (var i = 0; i < totalChunks; i++)
                if (localChunks[i] != null)
                    allKlines.AddRange(localChunks[i]);
        }
        
        return new KlineData { Klines = allKlines, IntervalType = intervalType };
    }
    
    /// <summary>
    /// Get <see cref="Kline"/>[] for symbol
    /// </summary>
    /// <param name="symbol">Symbol instance</param>
    /// <param name="intervalType">Kline interval type <see cref="KlineIntervalType"/></param>
    /// <param name="start">Start timestamp</param>
    /// <param name="end">End timestamp</param>
    /// <param name="cancellationToken">Operation cancellation token</param>
    protected virtual Task<Kline[]?> GetKlineData(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken)
        => Task.FromResult<Kline[]?>(null);
    #endregion

    /// <inheritdoc />
    public virtual Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
        => Task.FromResult<List<Symbol>?>(null);

    /// <inheritdoc />
    public OrderBook CreateOrderBook(Symbol symbol) => new BingXOrderBook(symbol);

    // ==================== Ping ====================

    private async Task StartPingAsync() {
        // A running ping loop is stopped first so only one loop exists per provider.
        if (_pingTask is { IsCompleted: false })
            await StopPingAsync().ConfigureAwait(false);

        _pingCancellationTokenSource = new CancellationTokenSource();
        var token = _pingCancellationTokenSource.Token;
        _pingTask = Task.Run(async () => {
            while(!token.IsCancellationRequested) {
                try {
                    // Every 20 seconds a server-time request keeps the REST side active;
                    // cancellation during the wait ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
                } catch (TaskCanceledException) {
                    break;
                }

                try {
                    // Failures are logged and the loop continues, so one failed request does not
                    // stop later pings.
                    await GetServerTimeAsync().ConfigureAwait(false);
                } catch (Exception e) {
                    LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: e);
                }
            }
        });
    }

    private async Task StopPingAsync() {
        // Cancelling and disposing only when not already cancelled keeps repeated stops from
        // touching a disposed source.
        if (_pingCancellationTokenSource is { IsCancellationRequested: false }) {
            await _pingCancellationTokenSource.CancelAsync().ConfigureAwait(false);
            _pingCancellationTokenSource?.Dispose();
            _pingCancellationTokenSource = null;
        }

        if (_pingTask is not null) {
            // Waits at most one second for the loop to observe cancellation, then forgets the task
            // either way.
            _ = await Task.WhenAny(_pingTask, Task.Delay(1000)).ConfigureAwait(false);
            _pingTask = null;
        }
    }
    
    // ==================== Send ====================

    /// <summary>
    /// Exchange server time
    /// </summary>
    /// <exception cref="Exception">Get time Exceptions</exception>
    protected virtual Task<long?> GetServerTimeAsync()
        => Task.FromResult<long?>(null);
    
    // ==================== Process Messages ====================
    
    /// <summary>
    /// Represents an action to process socket messages with explicit signature
    /// </summary>
    public delegate void ProcessSocketMessageAction(ReadOnlySpan<byte> data, long receivedAtMs);
    
    /// <summary>
    /// Frames are gzip; the data span handed to action points into a pooled buffer that is returned
    /// after action returns, so handlers must copy anything they keep.
    /// </summary>
    private void ProcessAggregateMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> zippedData, long receivedAtMs, ProcessSocketMessageAction action) {
        if (zippedData.Length < GzipSizeTrailerLength)
            return;

        // The last four bytes give the uncompressed size; a 200-byte frame claiming 800 passes,
        // since 800 ≤ 200 × 1032, while a negative or larger claim drops the frame.
        var estimateDecompressedSize = BinaryPrimitives.ReadInt32LittleEndian(zippedData.Slice(zippedData.Length - GzipSizeTrailerLength));
        if (estimateDecompressedSize < 0 || estimateDecompressedSize > (long)zippedData.Length * MaxDeflateRatio)
            return;

        // The pool can hand back a larger array, so only the first estimateDecompressedSize bytes
        // are used.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(estimateDecompressedSize);
        
        try {
            var decompressedBytes = Gunzip(zippedData, buffer.AsSpan(0, estimateDecompressedSize));
            // A negative count means the frame was not valid gzip and is dropped without calling
            // the handler.
            if (decompressedBytes >= 0) {
                var data = buffer.AsSpan(0, decompressedBytes);

                if (IsPing(data)) {
                    // The server's Ping is answered with Pong here, so handlers never see
                    // keep-alive frames.
                    socket.Send("Pong");
                    return;
                }
                
                action(data, receivedAtMs);
            }
        } finally {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Inflates one gzip frame into output (System.IO.Compression); -1 when it is not valid gzip.
    /// </summary>
    private static unsafe int Gunzip(ReadOnlySpan<byte> zippedData, Span<byte> output) {
        // The span is pinned so UnmanagedMemoryStream can read it without copying; the return
        // value can be less than output.Length when the stream ends early.
        fixed (byte* source = zippedData) {
            using var stream = new UnmanagedMemoryStream(source, zippedData.Length);
            using var gzip = new GZipStream(stream, CompressionMode.Decompress);
            try {
                return gzip.ReadAtLeast(output, output.Length, throwOnEndOfStream: false);
            } catch (InvalidDataException) {
                return -1;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsPing(ReadOnlySpan<byte> data) {
        // Only an exactly four-byte payload can be a ping.
        if (data.Length != 4)
            return false;

        // Ping packs the ASCII bytes of "Ping" least significant first, so this native int read
        // matches them on little-endian machines.
        return MemoryMarshal.Read<int>(data) == Ping;
    }

    /// <summary>
    /// Combining the symbol hash with the subscription type separates funding entries from ticker
    /// entries, which use the bare symbol hash.
    /// </summary>
    private static int GetSubscriptionHash(Symbol symbol, SubscriptionType subscriptionType)
        => HashCode.Combine(symbol.GetHashCode(), subscriptionType);

    private BingXSocketRequest RentRequest(string method, string args)
        => new BingXSocketRequest(method, args);

    // ==================== Connection ====================

    private async Task DisconnectWebSocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged) {
        // Removing the handler before disconnecting keeps the teardown's own status changes from
        // reaching OnSocketStatusChanged.
        if (unsubscribeStatusChanged)
            webSocket.StatusChanged -= HandleSocketStatusChanged;
        
        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    /// <summary>
    /// Returns true once requests are dispatched; it does not wait for the server to confirm them.
    /// </summary>
    private Task<bool> SubscribeAsync(Symbol symbol, SubscriptionParams subscriptionParams, ExchangeWebSocket.OnMessageReceivedEventHandler messageReceived) {
        if (Status != ConnectionStatus.Connected) {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, subscriptionParams.Type, Type, SymbolType);
            return Task.FromResult(false);
        }

        var isNeedConnect = false;
        CombinedWebSocketWrapper? socket;
        List<ISocketRequest> requestList = [];

        using (_syncObject.EnterScope()) {
            var hash = symbol.GetHashCode();
            // Combined sockets are keyed by symbol hash, so all stream types of one symbol share a
            // single connection.
            socket = _combinedSockets.Find(item => item.OwnerHash == hash);
            if (socket == null) {
                socket = new CombinedWebSocketWrapper(hash);
                socket.StatusChanged += HandleSocketStatusChanged;
                isNeedConnect = true;
                _combinedSockets.Add(socket);
            }

            // Flag combinations are split into single types, and only types the socket does not
            // already report as subscribed are requested.
            foreach (var type in subscriptionParams.Type.GetUniqueFlags())
                if (!socket.IsSubscribed(type))
                    requestList.Add(RentRequest("sub", BingXMarketDataProviderHelper.GetSubscriptionDataType(symbol.Name, type)));

            // A new socket sends its initial requests as part of Connect; an existing one sends
            // them on its live connection.
            if (isNeedConnect) {
                socket.Connect(SocketURL, requestList, Proxy, messageReceived);
            } else {
                socket.Subscribe(requestList);
            }
        }
        
        return Task.FromResult(true);
    }

    private bool Unsubscribe(Symbol symbol, SubscriptionParams subscriptionParams) {
        using (_syncObject.EnterScope()) {
            var socket = _combinedSockets.Find(item => item.OwnerHash == symbol.GetHashCode());
            if (socket == null) {
                LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, subscriptionParams.Type);
                return false;
            }

            foreach (var type in subscriptionParams.Type.GetUniqueFlags()) {
                // Each type the socket agrees to drop gets an unsub request; once nothing remains,
                // the socket is unhooked, closed, disposed and removed.
                if (socket.IsUnsubscribed(type)) {
                    socket.Unsubscribe(RentRequest("unsub", BingXMarketDataProviderHelper.GetSubscriptionDataType(symbol.Name, type)));

                    if (!socket.HasSubscription) {
                        socket.StatusChanged -= HandleSocketStatusChanged;
                        
                        socket.Disconnect();
                        socket.Dispose();
                        _combinedSockets.Remove(socket);
                    }
                }
            }
        }

        // Returns true whenever the symbol's socket existed, even if no type was actually removed.
        return true;
    }

    private void HandleSocketStatusChanged(object? sender, ConnectionStatus status) {
        // Forwards per-socket status with the socket as sender, separate from the provider's own
        // Status events.
        OnSocketStatusChanged?.Invoke(sender, status);
    }

    #region Rest

    private BingXRestService CreateRestService() {
        try {
            // The HTTP client uses the optional handler and the proxy; the service is told to use
            // a proxy when either is present.
            var client = HttpUtility.Create(_handler, Proxy);
            return new BingXRestService(client, DefaultBaseRESTUrl, useProxy: Proxy != null || _handler != null);
        } catch (Exception) {
            throw;
        }
    }

    #endregion

    #region Constants

    private const int Ping = 'P' | ('i' << 8) | ('n' << 16) | ('g' << 24);

    // Gzip trailer ends with the uncompressed size (ISIZE), 4 bytes little-endian
    private const int GzipSizeTrailerLength = 4;

    // Deflate cannot expand data by more than about 1032:1
    private const long MaxDeflateRatio = 1032;

    #endregion

    #region Overridable methods

    /// <summary>
    /// Default handlers and funding hooks do nothing; derived types override them to parse messages
    /// and poll funding.
    /// </summary>
    protected virtual void ProcessAggregateMessage(ReadOnlySpan<byte> data, long receivedAtMs) {
        return;
    }
    
    protected virtual void ProcessListingMessage(ReadOnlySpan<byte> data, long receivedAtMs) {
        return;
    }
    
    protected virtual void StartFundingPolling() {
        return;
    }

    protected virtual Task StopFundingPollingAsync() {
        return Task.CompletedTask;
    }

    #endregion
}

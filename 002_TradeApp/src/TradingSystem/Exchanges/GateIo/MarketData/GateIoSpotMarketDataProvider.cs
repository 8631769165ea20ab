/*
 * Supplies Gate.io spot market data. It opens a REST client and a ping WebSocket on connect, keeps
 * WebSocket subscriptions for tickers, per-symbol combined streams and listing watches, and loads
 * klines, trades and the symbol list over REST. Socket frames arrive in OnSpotMessageReceived or
 * OnListingMessageReceived, which route raw UTF-8 payloads by event and channel to handlers that
 * update Symbol objects found in Exchange.SymbolStorage. The three socket lists are read and
 * changed under _locker, and Status gates the work: ConnectAsync must reach Connected before any
 * Subscribe method does anything. A watchdog repeats the ping every 20 seconds, and the replies
 * feed TimeSyncer, whose offset is later used to measure order-book latency.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Braroro.Enums;
using Braroro.Utils;
using SpanJson;
using System.Linq;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.TradingSystem.Exchanges.GateIo.MarketData;

internal sealed class GateIoSpotMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// Ticker sockets. SubscribeWatchlist fills them in batches, and each wrapper carries at most
    /// MaxSymbolSubscribedCount symbol subscriptions.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _spotWatchlistSockets = new();
    /// <summary>
    /// One combined socket per symbol, found by OwnerHash equal to the symbol's hash code. These
    /// are the only wrappers that get the SocketStatusChanged handler, so teardown must detach it
    /// for them.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _orderbookSockets = new();
    /// <summary>
    /// Trade-channel sockets that watch pre-trading symbols. The first trade update on one of them
    /// flips its symbol to Trading in ProcessSpotListingMessage.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> _listingSockets = new();

    /// <summary>
    /// Guards the three socket lists and the subscription state held by their wrappers. The listing
    /// receive callback calls UnsubscribeListing, which takes this lock as well.
    /// </summary>
    private readonly Lock _locker = new();
    private readonly HttpMessageHandler? _httpMessageHandler;
    /// <summary>
    /// Receive buffer size for the watchlist and listing sockets. Combined and ping sockets pass 0
    /// instead.
    /// </summary>
    private readonly int _receiveBufferSize = 100;

    /// <summary>
    /// Shared receive callback for watchlist and combined sockets. The socket argument is not used,
    /// because routing depends only on the payload's channel.
    /// </summary>
    private void OnSpotMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        ProcessSpotMessage(data, receivedAtMs);
    }

    /// <summary>
    /// Receive callback for listing sockets only. Their frames are read as trades and used to
    /// detect when trading opens for a symbol.
    /// </summary>
    private void OnListingMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        ProcessSpotListingMessage(data);
    }

    /// <summary>
    /// Recreated on every ConnectAsync and disposed in DisconnectAsync. The REST methods check it
    /// first and give an empty or null result when it is missing or disposed.
    /// </summary>
    private GateIoRestService? _spotRestClient;

    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _watchdogTask;
    private CombinedWebSocketWrapper? _pingSocket;
    /// <summary>
    /// Replaced by each CheckPingAsync call and completed by OnPingResponse. After a timeout it is
    /// canceled, so a late reply's TrySetResult does nothing.
    /// </summary>
    private TaskCompletionSource<bool>? _pingTcs;
    /// <summary>
    /// Set right before the ping is sent. OnPingResponse subtracts it from the arrival time to get
    /// the round trip.
    /// </summary>
    private long _pingStartMs;
    /// <summary>
    /// Set after the first successful REST symbol download so that later reconnects skip it.
    /// </summary>
    private bool _symbolsLoaded;
    public event EventHandler? OnConnect;
    public event EventHandler? OnDisconnect;
    public event EventHandler<ConnectionStatus>? OnStatusChanged;
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    public IExchange Exchange { get; private set; }

    /// <summary>
    /// The proxy applies to market data only when the exchange routes all traffic through it.
    /// Otherwise REST and sockets get null here.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType == ProxyType.All
        ? Exchange.Proxy
        : null;
    /// <summary>
    /// Clock offset source: ping replies fill it, and the order-book latency calculation reads
    /// OffsetMs from it.
    /// </summary>
    public ServerTimeSyncer TimeSyncer { get; } = new();
    public ExchangeCredential? Credential { get; set; }
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;
    public bool KlinesHasCloseState => false;
    public bool CacheSavingEnabled => true;
    public bool HasCombinedDepth => false;
    public string DefaultAsset => "USDT";

    public ConnectionStatus Status
    {
        get => _status;
        private set
        {
            // Equal values are ignored, so OnStatusChanged fires once per real transition.
            if (value == _status) return;
            _status = value;
            OnStatusChanged?.Invoke(this, _status);
        }
    }

    /// <summary>
    /// Collapses the detailed status into three states. Any status not listed here, such as
    /// Disabled, throws InvalidOperationException.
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
    /// <summary>
    /// Per-socket cap on symbol subscriptions for the watchlist and listing sockets. It is also the
    /// batch size used when they are filled.
    /// </summary>
    public int MaxSymbolSubscribedCount => 512;
    /// <summary>
    /// Every channel, REST route and storage lookup in this provider uses spot symbols.
    /// </summary>
    private static SymbolType SymbolType => SymbolType.Spot;
    public bool IsBanned { get; set; }
    /// <summary>
    /// Only stores its arguments; nothing connects until ConnectAsync. A supplied handler is later
    /// passed to the REST client factory.
    /// </summary>
    public GateIoSpotMarketDataProvider(
        MarketDataProviderType type,
        IExchange exchange,
        HttpMessageHandler? handler = null)
    {
        Type = type;

        Exchange = exchange;
        Credential = null;
        _httpMessageHandler = handler;
    }

    #region Interface

    /// <summary>
    /// Looks up the provider registered on the exchange for the given type;
    /// KlineIntervalEquals(SymbolType, ...) goes through it.
    /// </summary>
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    public int StartDayTimeframe(Symbol symbol) => 0;

    public long StartWeekTimeframe(Symbol symbol) => 345600;


    /// <summary>
    /// Page size for REST kline requests. RequestKlines multiplies it by the interval to get each
    /// page's time span.
    /// </summary>
    public int KlinesCountLimit(KlineIntervalType interval) => 1000;


    /// <summary>
    /// Подключение к бирже
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        #region Status check

        // Connected and Disabled refuse a new attempt. Every other state, Connecting included,
        // restarts the whole sequence.
        switch (Status)
        {
            case ConnectionStatus.Connected:
            case ConnectionStatus.Disabled:
                return false;
            default:
                Status = ConnectionStatus.Connecting;
                break;
        }

        #endregion

        try
        {
            // A fresh REST client is built on every connect and picks up the current Proxy value.
            // The previous client is disposed first.
            _spotRestClient?.Dispose();
            _spotRestClient = CreateRestClient();

            // The ping must answer first. It opens the ping socket and shows that the WebSocket
            // endpoint responds, before symbols are loaded.
            if (!await CheckPingAsync().ConfigureAwait(false))
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // Symbols are fetched over REST once per provider, and only when they did not already
            // arrive through gRPC. A failed fetch leaves the provider Disconnected.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_symbolsLoaded)
            {
                if (!await TradingCore.SymbolsManager
                        .GetSymbolsByExchangesAsync(this, cancellationTokenSource)
                        .ConfigureAwait(false))
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }

                _symbolsLoaded = true;
            }

            // Status turns Connected before the listing subscription below, because
            // SubscribeListing does nothing in any other state.
            Status = ConnectionStatus.Connected;
            await StartWatchdogAsync().ConfigureAwait(false);
            OnConnect?.Invoke(this, EventArgs.Empty);
            // Watches every pre-trading spot symbol so that a listing socket can notice its first
            // trade.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));

            // If the shared symbols manager is still not connected, the result becomes the outcome
            // of another symbol fetch, while the provider itself stays Connected.
            if (TradingCore.SymbolsManager.State != ConnectionStatus.Connected)
                return await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);
        }
        catch (DefaultRestException exception)
        {
            // REST errors go through the exception's own handler, given the exchange and symbol
            // type, and the provider returns to Disconnected.
            exception.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception exception)
        {
            // Any other failure is logged as a connection error, and the provider returns to
            // Disconnected.
            LogManager.Logging(
                AppNotification.MarketDataProviderConnectionError,
                Type,
                SymbolType,
                exception: exception);

            Status = ConnectionStatus.Disconnected;
            return false;
        }
        
        return true;
    }

    /// <summary>
    /// Отключение от биржи
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        #region Status check

        // Only Disconnected short-circuits. On success the state passes through Disconnecting to
        // Disconnected.
        switch (Status)
        {
            case ConnectionStatus.Disconnected:
                return false;
            default:
                Status = ConnectionStatus.Disconnecting;
                break;
        }

        #endregion

        try
        {
            // The watchdog is stopped first so that no further pings run during teardown.
            await StopWatchdogAsync().ConfigureAwait(false);

            // а. выключаем подписки
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // б. сокеты
            lock (_locker)
            {
                // UnsubscribeAllAsync has already disconnected and disposed each wrapper from its
                // snapshots. The lists are emptied here so that later subscriptions start from
                // scratch.
                _orderbookSockets.Clear();
                _spotWatchlistSockets.Clear();
                _listingSockets.Clear();
            }

            // в. переводим HTTP-клиент Gate.io в «Disposed»
            _spotRestClient?.Dispose();
        }
        catch (Exception exception)
        {
            LogManager.Logging(
                AppNotification.MarketDataProviderDisconnectionError,
                SymbolType,
                Type,
                exception: exception);
            
            // On failure Status stays Disconnecting and OnDisconnect is not raised.
            return false;
        }

        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);

        return true;
    }

    /// <summary>
    /// Отключает все сокеты
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        // Copies are taken under the lock and the awaits run outside it, since a C# lock block
        // cannot contain await.
        List<BaseWebSocketWrapper> orderbookSockets, watchlistSockets, listingSockets;
        lock (_locker)
        {
            orderbookSockets = new List<BaseWebSocketWrapper>(_orderbookSockets);
            watchlistSockets = new List<BaseWebSocketWrapper>(_spotWatchlistSockets);
            listingSockets = new List<BaseWebSocketWrapper>(_listingSockets);
        }

        // All wrappers close in parallel. Only order-book wrappers detach SocketStatusChanged,
        // because only they subscribed to it. The lists themselves are not cleared here.
        await Task.WhenAll(orderbookSockets.Select(DisconnectWebsocketAndDisposeAsync)
            .Concat(watchlistSockets.Select(DisconnectWatchlistWebsocketAsync))
            .Concat(listingSockets.Select(DisconnectListingWebsocketAsync))
            .ToList()).ConfigureAwait(false);

        return false;
    }


    /// <inheritdoc cref="IMarketDataProvider.DisposeAsync"/>
    public async ValueTask DisposeAsync()
    {
        // Disposal is a disconnect. On a provider that is already disconnected, this returns at
        // once.
        await DisconnectAsync().ConfigureAwait(false);
    }

    /// <inheritdoc cref="IMarketDataProvider.SaveToDB"/>
    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
    }

    /// <inheritdoc cref="IMarketDataProvider.LoadFromDB"/>
    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
    }

    #endregion

    #region Subscription

    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(
                AppNotification.SubscriptionNotPossible,
                SubscriptionType.Tickers,
                Type,
                SymbolType);

            return;
        }

        // Collects symbols not yet subscribed. Every full batch of 512 opens its own socket, and
        // the remainder joins an open or connecting socket that has room, or else a new one.
        // Example: 1100 new symbols give two new sockets of 512, and the remaining 76 go to an
        // existing socket holding at most 436.
        var addSymbolsArgs = new List<WatchlistSocketSubscriptionArgs> { Capacity = MaxSymbolSubscribedCount };

        string subscription = GateIoMarketDataProviderHelper.GetSubscriptionChannel(
            SubscriptionType.Tickers,
            GateIoEnumConverters.ConvertToSymbolType(SymbolType));

        lock (_locker)
        {
            foreach (var symbol in symbols)
            {
                // Symbol hash codes are the subscription keys inside the wrappers.
                var symbolHash = symbol.GetHashCode();

                WatchlistWebSocketWrapper? wrapper = _spotWatchlistSockets
                    .Find(x => x.Contains(symbolHash));

                // A symbol is skipped when the first wrapper holding its hash reports it as
                // subscribed.
                if (wrapper?.IsSubscribed(symbolHash) == true)
                    continue;

                addSymbolsArgs.Add(new WatchlistSocketSubscriptionArgs(symbolHash, symbol.Name));

                // Below the cap the symbol just waits in the batch. Reaching the cap sends the
                // batch on a new socket.
                if (addSymbolsArgs.Count < MaxSymbolSubscribedCount)
                    continue;

                GateIoSocketRequest message = GetSocketRequest(
                    subscription,
                    "subscribe",
                    addSymbolsArgs.Select(x => x.Args).ToArray());

                // A full batch always gets its own new socket, even when other wrappers still have
                // room.
                wrapper = new WatchlistWebSocketWrapper();
                _spotWatchlistSockets.Add(wrapper);

                wrapper.Connect(
                    GateIoMarketDataProviderHelper.GetSocketUrl(
                        Exchange.ServerType,
                        SymbolType),
                    new []{ message },
                    addSymbolsArgs.Select(x => x.SymbolHash), 
                    Proxy, 
                    OnSpotMessageReceived,
                    _receiveBufferSize);
                    
                // The batch list is reused for the next 512 symbols.
                addSymbolsArgs.Clear();
            }

            if (addSymbolsArgs.Count > 0)
            {
                var message = GetSocketRequest(
                    subscription,
                    "subscribe",
                    addSymbolsArgs.Select(x => x.Args).ToArray());

                // The remainder goes to a wrapper whose socket is connected or connecting and that
                // stays within the cap after adding it.
                WatchlistWebSocketWrapper? wrapper = _spotWatchlistSockets
                    .Find(x => x.WebSocket is { Status: ConnectionStatus.Connected or ConnectionStatus.Connecting } &&
                               x.SubscriptionsCount + addSymbolsArgs.Count <= MaxSymbolSubscribedCount);

                if (wrapper is null)
                {
                    wrapper = new WatchlistWebSocketWrapper();
                    _spotWatchlistSockets.Add(wrapper);
                    
                    wrapper.Connect(
                        GateIoMarketDataProviderHelper.GetSocketUrl(
                            Exchange.ServerType,
                            SymbolType),
                        new [] { message },
                        addSymbolsArgs.Select(x => x.SymbolHash), 
                        Proxy, 
                        OnSpotMessageReceived,
                        _receiveBufferSize);
                    
                    // The new socket received the request with its connect call, so nothing is
                    // left to send.
                    return;
                }

                foreach (var args in addSymbolsArgs)
                {
                    wrapper.IsSubscribed(args.SymbolHash);
                }

                // An existing socket receives the whole remainder as one subscribe request.
                wrapper.Subscribe(message);
            }
        }
    }

    public void UnsubscribeWatchlist(Symbol[] symbols,
        bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // Groups the symbols by the wrapper that holds them and sends one unsubscribe request per
        // wrapper. A wrapper left with no subscriptions is disconnected, removed from the list and
        // disposed.
        lock (_locker)
        {
            string subscription = GateIoMarketDataProviderHelper.GetSubscriptionChannel(
                SubscriptionType.Tickers,
                GateIoEnumConverters.ConvertToSymbolType(SymbolType));

            Dictionary<WatchlistWebSocketWrapper, List<string>> groupedSymbols =
                new(_spotWatchlistSockets.Count);

            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();

                foreach (var wrapper in _spotWatchlistSockets)
                {
                    if (!wrapper.Contains(symbolHash))
                        continue;

                    // When the first wrapper holding the hash does not accept the removal, the
                    // symbol is dropped from this call rather than searched for in other wrappers.
                    if (!wrapper.IsUnsubscribed(symbolHash))
                        break;

                    if (!groupedSymbols.TryGetValue(wrapper, out var symbolStorage))
                    {
                        symbolStorage = new(MaxSymbolSubscribedCount);
                        groupedSymbols.Add(wrapper, symbolStorage);
                    }

                    symbolStorage.Add(symbol.Name);
                    break;
                }
            }

            // The loop iterates the dictionary, not _spotWatchlistSockets, so emptied wrappers can
            // be removed from the list inside it.
            foreach (var (wrapper, symbolsList) in groupedSymbols)
            {
                var message = GetSocketRequest(subscription, "unsubscribe", symbolsList);

                wrapper.Unsubscribe(message);

                if (wrapper.SubscriptionsCount != 0)
                    continue;

                wrapper.Disconnect();
                _spotWatchlistSockets.Remove(wrapper);
                wrapper.Dispose();
            }
        }
    }

    /// <summary>
    /// Подписка на обновление сводных данных по паре
    /// </summary>
    /// <param name="symbol">Торговая пара</param>
    /// <param name="subscriptionParams">Параметры подписки</param>
    public Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
        => SubscribeToSocketAsync(symbol, subscriptionParams, OnSpotMessageReceived);

    /// <summary>
    /// Отписка от обновления сводных данных по паре
    /// </summary>
    /// <param name="symbol">Торговая пара</param>
    /// <param name="subscriptionParams">Параметры подписки</param>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // Channels are unsubscribed first. Then the symbol's order book for the given types is
        // stopped, under the lock that guards _orderbookSockets.
        bool result = UnsubscribeFromSocket(symbol, subscriptionParams);

        lock (_locker)
        {
            BaseRootMarketDataProvider.StopOrderbook(_orderbookSockets, symbol, subscriptionParams.Type);
        }
        
        return Task.FromResult(result);
    }

    /// <summary>
    /// Подписывается на список на листинге
    /// </summary>
    /// <param name="symbols">Список символов</param>
    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(
                AppNotification.SubscriptionNotPossible,
                SubscriptionType.Trades,
                Type,
                SymbolType);
            
            return;
        }

        // Uses the same batching as SubscribeWatchlist, but on the trades channel, with the
        // listing sockets and their own receive callback.
        var addSymbolsArgs = new List<WatchlistSocketSubscriptionArgs> { Capacity = MaxSymbolSubscribedCount };

        string subscription = GateIoMarketDataProviderHelper.GetSubscriptionChannel(
            SubscriptionType.Trades,
            GateIoEnumConverters.ConvertToSymbolType(SymbolType));

        lock (_locker)
        {
            foreach (var symbol in symbols)
            {
                // Symbols quoted in usd, in any letter case, are never watched for listing.
                if (symbol.QuoteAsset.Equals("usd", StringComparison.OrdinalIgnoreCase)) continue;

                var symbolHash = symbol.GetHashCode();

                ListingWebSocketWrapper? wrapper = _listingSockets
                    .Find(x => x.Contains(symbolHash));

                if (wrapper?.IsSubscribed(symbolHash) == true)
                    continue;

                addSymbolsArgs.Add(new WatchlistSocketSubscriptionArgs(symbolHash, symbol.Name));

                if (addSymbolsArgs.Count < MaxSymbolSubscribedCount)
                    continue;

                GateIoSocketRequest message = GetSocketRequest(
                    subscription,
                    "subscribe",
                    addSymbolsArgs.Select(x => x.Args).ToArray());

                wrapper = new ListingWebSocketWrapper();
                _listingSockets.Add(wrapper);

                wrapper.Connect(
                    GateIoMarketDataProviderHelper.GetSocketUrl(
                        Exchange.ServerType,
                        SymbolType),
                    new []{ message },
                    addSymbolsArgs.Select(x => x.SymbolHash), 
                    Proxy, 
                    OnListingMessageReceived,
                    _receiveBufferSize);
                    
                addSymbolsArgs.Clear();
            }

            if (addSymbolsArgs.Count > 0)
            {
                var message = GetSocketRequest(
                    subscription,
                    "subscribe",
                    addSymbolsArgs.Select(x => x.Args).ToArray());

                // Remainder handling matches SubscribeWatchlist: a socket with room is reused,
                // otherwise a new one connects with the request.
                ListingWebSocketWrapper? wrapper = _listingSockets
                    .Find(x => x.WebSocket is { Status: ConnectionStatus.Connected or ConnectionStatus.Connecting } &&
                               x.SubscriptionsCount + addSymbolsArgs.Count <= MaxSymbolSubscribedCount);

                if (wrapper is null)
                {
                    wrapper = new ListingWebSocketWrapper();
                    _listingSockets.Add(wrapper);
                    
                    wrapper.Connect(
                        GateIoMarketDataProviderHelper.GetSocketUrl(
                            Exchange.ServerType,
                            SymbolType),
                        new [] { message },
                        addSymbolsArgs.Select(x => x.SymbolHash), 
                        Proxy, 
                        OnListingMessageReceived,
                        _receiveBufferSize);
                    
                    return;
                }

                foreach (var args in addSymbolsArgs)
                {
                    wrapper.IsSubscribed(args.SymbolHash);
                }

                wrapper.Subscribe(message);
            }
        }
    }

    /// <summary>
    /// Отписывается от листинга
    /// </summary>
    /// <param name="symbol">Торговая пара</param>
    public void UnsubscribeListing(Symbol symbol)
    {
        lock (_locker)
        {
            // Single-symbol form of UnsubscribeWatchlist: at most one wrapper gets an unsubscribe,
            // and an emptied wrapper is closed and dropped. It also runs from
            // ProcessSpotListingMessage, inside the listing socket's receive callback.
            string subscription = GateIoMarketDataProviderHelper.GetSubscriptionChannel(
                SubscriptionType.Trades,
                GateIoEnumConverters.ConvertToSymbolType(SymbolType));

            Dictionary<ListingWebSocketWrapper, List<string>> groupedSymbols =
                new(_listingSockets.Count);

            var symbolHash = symbol.GetHashCode();
            foreach (var wrapper in _listingSockets)
            {
                if (!wrapper.Contains(symbolHash))
                    continue;

                // A wrapper that does not accept the removal ends the search, and no unsubscribe
                // is sent.
                if (!wrapper.IsUnsubscribed(symbolHash))
                    break;

                if (!groupedSymbols.TryGetValue(wrapper, out var symbolStorage))
                {
                    symbolStorage = new(MaxSymbolSubscribedCount);
                    groupedSymbols.Add(wrapper, symbolStorage);
                }

                symbolStorage.Add(symbol.Name);
                break;
            }

            foreach (var (wrapper, symbolsList) in groupedSymbols)
            {
                var message = GetSocketRequest(subscription, "unsubscribe", symbolsList);

                wrapper.Unsubscribe(message);

                if (wrapper.SubscriptionsCount != 0)
                    continue;

                wrapper.Disconnect();
                _listingSockets.Remove(wrapper);
                wrapper.Dispose();
            }
        }
    }

    /// <summary>
    /// Запрашивает снепшот стакана с сервера
    /// </summary>
    /// <param name="symbol">Торговый символ</param>
    public Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        // Re-subscribes the symbol's order-book channel on the socket that carries it, passing an
        // unsubscribe and a subscribe to one ReSubscribe call. Returns false when no socket has
        // that subscription or when ReSubscribe fails.
        bool result = true;
        CombinedWebSocketWrapper? candidate;
        lock (_locker)
        {
            // The lookup goes by the symbol's hash and the OrderBook subscription type.
            candidate = BaseRootMarketDataProvider
                .GetSocketBySubscription(_orderbookSockets, symbol.GetHashCode(), new SubscriptionParams(SubscriptionType.OrderBook));

            if (candidate == null)
            {
                LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, SubscriptionType.OrderBook);
                return Task.FromResult(false);
            }

            // Two separate GetChannelArgs calls give two request objects, so setting Event on one
            // does not change the other.
            var unsubscribeRequest = GateIoMarketDataProviderHelper
                .GetChannelArgs(symbol.Type, symbol.Name, new SubscriptionParams(SubscriptionType.OrderBook))[0];
            unsubscribeRequest.Event = "unsubscribe";

            var subscribeRequest = GateIoMarketDataProviderHelper
                .GetChannelArgs(symbol.Type, symbol.Name, new SubscriptionParams(SubscriptionType.OrderBook))[0];

            subscribeRequest.Event = "subscribe";
            // Only the subscribe request gets the timestamping serializer as its Authenticate
            // callback.
            subscribeRequest.Authenticate = ForceSignGateIoRequest;

            result &= candidate.ReSubscribe(unsubscribeRequest, subscribeRequest);
        }
        return Task.FromResult(result);
    }

    public Task<bool> ResubscribeOrderBookAsync(SymbolType type)
    {
       return Task.FromResult(false); 
    }

    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
    {
        return Task.FromResult(false);
    }

    public List<DomDepthInfo>? GetDomDepthInfos(SymbolType type) => null;
    public List<string>? GetDomDepthDescriptions(SymbolType type) => null;

    public DomDepthInfo? GetDomDepthInfo(Symbol symbol) => null;

    #endregion

    /// <summary>
    /// Формирует сообщение для подписки/отписки
    /// </summary>
    /// <param name="channelName">Название канала</param>
    /// <param name="eventType">Событие ("subscribe"/"unsubscribe")</param>
    /// <param name="args">Параметры канала</param>
    /// <returns>Запрос для подписки</returns>
    private GateIoSocketRequest GetSocketRequest(
        string channelName, string eventType, IEnumerable<object> args)
    {
        // Each argument is converted with ToString, so callers may pass names or any object whose
        // text is the channel parameter. ForceSignGateIoRequest is passed in as the request's
        // callback.
        return new GateIoSocketRequest(ForceSignGateIoRequest, channelName, eventType,
            args.Select(x => x.ToString()!).ToArray());
    }

    private void ProcessSpotOrderBook(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        GateIoSocketMessage<GateIoSpotOrderBookMessage>? message;
            
        message = JsonSerializer.Generic.Utf8.Deserialize<
            GateIoSocketMessage<GateIoSpotOrderBookMessage>>(ref data);

        if (message == null)
        {
            LogManager.Logging(AppNotification.BadSocketMessage, "GateIoSpotOrderbookMessage", Encoding.UTF8.GetString(data));
            return;
        }

        // Frames without a result carry nothing to apply and are dropped silently.
        if (message.Result == null)
            return;

        // The pair name is the text between the first and last dot of the result's symbol field;
        // for "ob.BTC_USDT.50" that is BTC_USDT. With no dot both indexes are -1, Substring
        // throws, and ProcessSpotMessage logs the frame.
        int firstDotIndex = message.Result.Symbol.IndexOf('.');
        int lastDotIndex = message.Result.Symbol.LastIndexOf('.');

        string symbolName = message.Result.Symbol.Substring(firstDotIndex + 1, lastDotIndex - firstDotIndex - 1);
        var symbol = Exchange.SymbolStorage[symbolName, SymbolType];

        if (symbol == null)
            return;

        // The mapper may return null, in which case the frame is dropped.
        var orderBookUpdate = GateOrderBookMapper.ToOrderBookUpdate(message.Result, symbol);

        if (orderBookUpdate is null)
            return;

        // A snapshot restarts the local book and is then applied as a forced update. Any other
        // update is applied on top of the current book.
        if (orderBookUpdate.IsSnapshot)
        {
            symbol.OrderBook.RestartProcess(false);
            symbol.OnForceOrderBookUpdate(orderBookUpdate);
        }
        else
        {
            symbol.OnOrderBookUpdate(orderBookUpdate);
        }

        if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
        {
            // Latency is the local arrival time, corrected by the server clock offset, minus the
            // server timestamp. Example: arrival 10,000, offset -40 and timestamp 9,900 give 60.
            // Values of zero or below are ignored.
            long delta = receivedAtMs + TimeSyncer.OffsetMs - message.Timestamp;
            if (delta > 0)
            {
                PingHandler.AddMarketSample(symbol, delta);
                // Once warmed up, the UI ping is pushed at most every 300 ms per symbol. Samples
                // are still added on every frame.
                if (symbol.IsPingWarmedUp)
                {
                    if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                    {
                        TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                        symbol.LastPingUIUpdate = receivedAtMs;
                    }
                    return;
                }

                // Warm-up: the first sample only records its time. The first sample at least 5000
                // ms later sets IsPingWarmedUp, and UI pushes start with the sample after that.
                if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                {
                    if (symbol.LastPingUIUpdate == 0)
                    {
                        symbol.LastPingUIUpdate = receivedAtMs;
                        return;
                    }
                    symbol.IsPingWarmedUp = true;
                }
            }
        }
    }

    private void ProcessSpotTrade(ReadOnlySpan<byte> data)
    {
        var message = JsonSerializer.Generic.Utf8.Deserialize<
            GateIoSocketMessage<GateIoSpotTradeMessage>>(ref data);

        if (message == null)
        {
            LogManager.Logging(AppNotification.BadSocketMessage, "GateIoSpotTradeMessage", Encoding.UTF8.GetString(data));
            return;
        }

        // Trades for symbols missing from storage are logged; tickers in the same situation are
        // dropped without a log.
        var symbol = Exchange.SymbolStorage[message.Result.Symbol, SymbolType];

        if (symbol is null)
        {
            LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, Exchange.Type, message.Result);
            return;
        }
        
        var tick = GateTradeMapper.ToTick(message.Result, symbol);

        symbol.OnTickUpdate(tick);
    }

    private void ProcessSpotTicker(ReadOnlySpan<byte> data)
    {
        var message = JsonSerializer.Generic.Utf8.Deserialize<
            GateIoSocketMessage<GateIoSpotTickerMessage>>(ref data);

        if (message == null)
        {
            LogManager.Logging(AppNotification.BadSocketMessage, "GateIoSpotTickerMessage", Encoding.UTF8.GetString(data));
            return;
        }

        var symbol = Exchange.SymbolStorage[message.Result.Symbol, SymbolType];
        if (symbol is null) return;

        // The mapper may reject the ticker, so only an actual value is forwarded to the symbol.
        var ticker = GateTradeMapper.ToTicker(message.Result, Exchange, SymbolType);
        if (ticker.HasValue)
            symbol.OnTickersUpdate(ticker.Value);
    }

    private void ProcessSpotMessage(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            // Cheap byte checks run before full deserialization: frames whose event value does not
            // start with the update marker are dropped.
            if (!GateIoMarketDataProviderHelper.ExtractEventValue(data).StartsWith(GateIoConsts.UpdateEventBytes))
                return;
            
            var channel = GateIoMarketDataProviderHelper.ExtractChannelValue(data);
            
            // Routing is by channel suffix, checked in the order order book, trade, ticker. A
            // channel that matches none of them is ignored.
            if (channel.EndsWith(GateIoConsts.OrderBookChannelNameBytes))
            {
                ProcessSpotOrderBook(data, receivedAtMs);
                return;
            }
            
            if (channel.EndsWith(GateIoConsts.TradeChannelNameBytes))
            {
                ProcessSpotTrade(data);
                return;
            }
            
            if (channel.EndsWith(GateIoConsts.TickerChannelNameBytes))
            {
                ProcessSpotTicker(data);
                return;
            }
        }
        catch (Exception exc)
        {
            // Any failure in parsing or handling is logged with the raw frame and does not
            // propagate to the socket.
            LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), exc);
        }
    }

    private void ProcessSpotListingMessage(ReadOnlySpan<byte> data)
    {
        try
        {
            // Applies the same update-event filter as ProcessSpotMessage before the trade is
            // parsed.
            if (!GateIoMarketDataProviderHelper.ExtractEventValue(data).StartsWith(GateIoConsts.UpdateEventBytes))
                return;

            var message = JsonSerializer.Generic.Utf8.Deserialize<
                GateIoSocketMessage<GateIoSpotTradeMessage>>(ref data);

            if (message == null)
            {
                LogManager.Logging(AppNotification.BadSocketMessage, "GateIoSpotTradeMessage", Encoding.UTF8.GetString(data));
                return;
            }

            //отписка от листинга
            var symbol = Storage[message.Result.Symbol, SymbolType];
            // Trades for symbols no longer in storage are ignored, and their watch stays in place.
            if (symbol is null)
            {
                return;
            }

            // The watch ends at the first trade update. Then a copy of the symbol with status
            // Trading replaces the stored one in Modify mode.
            UnsubscribeListing(symbol);

            var symbolEdit = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);

            symbol.Map(symbolEdit);
            symbolEdit.Status = TradeStatus.Trading;

            Storage.AddRange(new Symbol[] { symbolEdit }, SymbolType, SymbolsStorageInsertMode.Modify);
        }
        catch (Exception e)
        {
            LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), e);
            return;
        }
    }

    /// <summary>
    /// Загружает свечи постранично, параллельными запросами, с повторами для неудавшихся страниц
    /// </summary>
    public async Task<KlineData?> RequestKlines(Symbol symbol,
        KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        // The code treats the interval enum's numeric value as seconds. Intervals under 60
        // seconds, and a banned state, yield an empty result.
        if ((int)intervalType < 60)
            return new KlineData();

        if (IsBanned)
            return new KlineData();

        // Requests reach back at most 9900 intervals from now. Example: a 60-second interval gives
        // 594,000,000 ms, about 6.9 days. A range ending before that reports completion with a
        // null page and returns empty; a range starting earlier is clipped.
        long oldestAllowed = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow)!.Value;
        long intervalInMilliseconds = (int)intervalType * 1000L;
        oldestAllowed -= intervalInMilliseconds * 9900L;

        if (end <= oldestAllowed)
        {
            asyncUpdateKlines?.Invoke(null!, true);
            return new KlineData();
        }

        if (start < oldestAllowed && oldestAllowed > 0)
            start = oldestAllowed;

        CancellationToken cancellation = cancellationToken ?? CancellationToken.None;
        cancellation.ThrowIfCancellationRequested();

        // Each page spans 1000 intervals. Example: a 60-second interval gives 60,000,000 ms per
        // page, so a 150,000,000 ms range needs ceil(2.5) = 3 pages.
        long pageSpan = (long)(int)intervalType * KlinesCountLimit(intervalType) * 1000L;
        int pageCount = (int)Math.Ceiling((decimal)(end - start) / pageSpan);

        if (pageCount <= 0)
            return new KlineData();

        // One completion source per page lets every page load in parallel while the results are
        // consumed in a fixed order.
        var pages = new TaskCompletionSource<Kline[]?>[pageCount];
        for (int i = 0; i < pageCount; i++)
        {
            pages[i] = new TaskCompletionSource<Kline[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        var klines = new List<Kline>(4096);
        const int maxRetries = 10;
        var loadedPages = new Kline[pageCount][];

        for (int i = 0; i < pageCount; i++)
        {
            int index = i;
            long pageStart = start + pageSpan * index;
            long pageEnd = Math.Min(end, pageStart + pageSpan);

            // Fire-and-forget loader: every outcome becomes a page result, and null means the page
            // failed and should be retried. Only a real caller cancellation cancels the page.
            // Because exceptions are swallowed here, an InvalidSymbolStatusException from a first
            // attempt also becomes null.
            _ = Task.Run(async () =>
            {
                try
                {
                    var page = await RequestKlinesPageAsync(symbol, intervalType, pageStart, pageEnd, cancellation)
                        .ConfigureAwait(false);
                    pages[index].TrySetResult(page);
                }
                catch (OperationCanceledException)
                {
                    if (!cancellation.IsCancellationRequested)
                        pages[index].TrySetResult(null);
                    else
                        pages[index].TrySetCanceled(cancellation);
                }
                catch
                {
                    pages[index].TrySetResult(null);
                }
            });
        }

        try
        {
            // Pages are consumed from newest to oldest, so asyncUpdateKlines receives recent data
            // first.
            for (int pageIndex = pageCount - 1; pageIndex >= 0; pageIndex--)
            {
                cancellation.ThrowIfCancellationRequested();

                Kline[]? page = await pages[pageIndex].Task.ConfigureAwait(false);

                int attempt = 0;
                // A failed page is retried serially up to 10 times with delays of 100, 200, up to
                // 1000 ms, 5.5 s in total, and retries stop early once IsBanned is set. A page
                // that still fails is skipped, leaving a gap.
                while (page is null && attempt < maxRetries && !IsBanned)
                {
                    cancellation.ThrowIfCancellationRequested();
                    attempt++;
                    await Task.Delay(100 * attempt, cancellation).ConfigureAwait(false);

                    long pageStart = start + pageSpan * pageIndex;
                    long pageEnd = Math.Min(end, pageStart + pageSpan);

                    page = await RequestKlinesPageAsync(symbol, intervalType, pageStart, pageEnd, cancellation)
                        .ConfigureAwait(false);
                }

                if (page is null)
                    continue;

                loadedPages[pageIndex] = page;
                asyncUpdateKlines?.Invoke(page, false);
            }
        }
        catch (InvalidSymbolStatusException)
        {
            // Raised by a retry when the pair is rejected as invalid; the caller then gets an
            // empty result.
            return new KlineData();
        }
        catch (OperationCanceledException)
        {
            return new KlineData();
        }
        catch (Exception exc)
        {
            // Other failures are logged, and the pages loaded so far are still returned.
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, exception: exc);
        }
        finally
        {
            // Runs on every exit path and assembles the loaded pages in ascending time order. On
            // the early returns above, the assembled list is discarded.
            for (int i = 0; i < pageCount; i++)
            {
                if (loadedPages[i] != null)
                    klines.AddRange(loadedPages[i]);
            }
        }

        return new KlineData { Klines = klines, IntervalType = intervalType };
    }

    private async Task<Kline[]?> RequestKlinesPageAsync(Symbol symbol,
        KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken)
    {
        // Null means the page failed, and RequestKlines may retry it. A missing or disposed REST
        // client also gives null.
        if (_spotRestClient?.IsDisposed ?? true) return null;

        try
        {
            long intervalInMilliseconds = (int)intervalType * 1000L;

            Dictionary<string, object?> request = new(StringComparer.Ordinal)
            {
                { "currency_pair", symbol.Name },
                { "interval", EnumExtension.GetEnumMemberValue(GateIoEnumConverters.ConvertToKlineIntervalType(intervalType)) }
            };

            if (start == 0 && end == 0)
            {
                // With no range given, only a count limit is sent.
                request.Add("limit", KlinesCountLimit(intervalType));
            }
            else
            {
                // The current time is taken at whole-second precision, in milliseconds. A range
                // ending in the future is shifted back so that it ends now and keeps its length.
                // Example: an end 5,000 ms past now moves both start and end back by 5,000.
                long? currentUtcTimeInMilliseconds = DateTimeUtility.ConvertToSeconds(DateTime.UtcNow) * 1000;

                if (end > currentUtcTimeInMilliseconds)
                {
                    long temp = Math.Abs(end - currentUtcTimeInMilliseconds.Value);
                    end -= temp;
                    start -= temp;
                }

                // The query takes seconds, and from is start plus one interval. Example: start
                // 60,000 ms with a 60 s interval sends from = 120.
                if (start != 0) request.Add("from", (start + intervalInMilliseconds) / 1000);
                if (end != 0) request.Add("to", end / 1000);
            }

            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;
            // Each page gets a 15 s limit on top of the caller's token. A cancellation from either
            // token that arrives here as OperationCanceledException returns null.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeout.Token);

            GateIoSpotKline[]? klines = await _spotRestClient.SendPublicAsync<GateIoSpotKline[]>(
                    "/api/v4/spot/candlesticks", HttpMethod.Get, linked.Token, request)
                .ConfigureAwait(false);

            // A successful response clears IsBanned, which lets RequestKlines and its retries run
            // again.
            IsBanned = false;

            int count = klines.Length;
            var mapped = new Kline[count];

            for (int i = 0; i < count; i++)
            {
                mapped[i] = GateKlineMapper.ToKline(klines[i], intervalType);
            }

            return mapped;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (DefaultRestException restException)
        {
            // может кидать только если не верный symbol
            var label = restException.ApiException?.Label;
            // An invalid pair becomes InvalidSymbolStatusException so that RequestKlines can stop
            // instead of retrying. Other REST errors are processed and give null.
            if (label is not null && label.Equals("INVALID_CURRENCY_PAIR", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidSymbolStatusException();
            }
            restException.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
            return null;
        }
        catch (Exception exc)
        {
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType,
                "MarketData", exception: exc);

            return null;
        }
    }

    /// <summary>
    /// Загружает последние котировки с биржи для указанного символа.
    /// </summary>
    /// <param name="symbol">Символ, для которого запрашиваются котировки</param>
    /// <param name="cancellationToken">Токен отмены операции</param>
    /// <returns></returns>
    public async Task<Tick[]?> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        // Fetches the latest 1000 trades as ticks. An empty array means no data or an error, while
        // null marks the pair as invalid.
        if (_spotRestClient?.IsDisposed ?? true) return [];

        try
        {
            Dictionary<string, object?> request = new(2, StringComparer.OrdinalIgnoreCase)
            {
                { "currency_pair", symbol.Name },
                { "limit", 1000 }
            };

            CancellationToken cancellation = cancellationToken ?? CancellationToken.None;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeout.Token);

            GateIoSpotTrade[] trades = await _spotRestClient.SendPublicAsync<GateIoSpotTrade[]>(
                    "/api/v4/spot/trades", HttpMethod.Get, linked.Token, request)
                .ConfigureAwait(false);

            IsBanned = false;

            var ticks = new Tick[trades.Length];

            for (var i = 0; i < trades.Length; i++)
            {
                ticks[i] = GateTradeMapper.ToTick(trades[i], symbol);
            }

            return ticks;
        }
        catch (DefaultRestException restException)
        {
            // может кидать только если не верный symbol
            var label = restException.ApiException?.Label;
            if (label is not null && label.Equals("INVALID_CURRENCY_PAIR", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            restException.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
            return [];
        }
        catch (Exception exc)
        {
            // Other failures are logged and fall through to the empty result.
            LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type, exception: exc);
        }

        return [];
    }

    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
        => this[type].KlineIntervalEquals(klineInterval, timeFrame);

    /// <summary>
    /// Order books for this provider use the Gate.io-specific implementation.
    /// </summary>
    public OrderBook CreateOrderBook(Symbol symbol) => new GateIoOrderBook(symbol);

    /// <summary>
    /// Возвращает список торговых символов с биржи
    /// </summary>
    public async Task<List<Symbol>> GetSymbolsInfoAsync(
        CancellationTokenSource? cancellationTokenSource = null)
    {
        // Downloads all spot currency pairs and maps them, skipping pairs the mapper rejects, and
        // initializes each kept symbol with this provider. Any failure gives an empty list.
        if (_spotRestClient?.IsDisposed ?? true) return [];

        try
        {
            // The caller's token, if any, is linked with a 120 s limit; without a caller token
            // only the limit applies.
            using var multipleTokenSource = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            
            multipleTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            var symbols = await _spotRestClient
                .SendPublicAsync<GateIoSpotSymbol[]>("/api/v4/spot/currency_pairs", HttpMethod.Get, multipleTokenSource.Token)
                .ConfigureAwait(false);
            
            var result = new List<Symbol>();
            foreach (var src in symbols)
            {
                var symbol = GateSymbolMapper.ToSymbol(src, Exchange);
                
                if (symbol is null) continue;

                result.Add(symbol);
                symbol.Initialize(this);
            }

            return result;
        }
        catch (DefaultRestException exception)
        {
            LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData",
                exception: exception);
            
            exception.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception exc)
        {
            LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData",
                exception: exc);
        }

        return [];
    }
    
    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        // One-hour klines count as matching a two-hour timeframe, and one-day klines as matching a
        // one-month one. All other pairs must be equal.
        if (timeFrame == KlineIntervalType.TwoHours && klineInterval == KlineIntervalType.OneHour) return true;

        if (timeFrame == KlineIntervalType.OneMonth && klineInterval == KlineIntervalType.OneDay) return true;
        
        return klineInterval == timeFrame;
    }

    /// <summary>
    /// Удаление символов
    /// </summary>
    ///<param name="removeList"> Список удаляемых значений</param>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        // Removal compares ServerHashCode, not object identity, so any Symbol with the same
        // ServerHashCode matches a stored one.
        var exists = Storage.GetSymbols(false);

        for (var i = 0; i < exists.Length; i++)
        {
            var currentSymbol = exists[i];

            if (removeList.Exists(x => x.ServerHashCode.Equals(currentSymbol.ServerHashCode)))
                Storage.Remove(currentSymbol);
        }
    }

    /// <summary>
    /// Добавление символов
    /// </summary>
    /// <param name="addList"> Добавляемых символов</param>
    /// <param name="symbolType">Тип торговли</param>
    ///<param name="insertMode">Как добавлять </param>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        // Two passes: the first counts symbols of this provider's spot type so that the array has
        // the exact size, and the second copies them. When none qualify, storage is not called.
        int itemsCount = 0;

        foreach (var symbol in addList)
        {
            if (symbol.Type == SymbolType)
                itemsCount++;
        }

        if (itemsCount == 0)
            return;

        var symbols = new Symbol[itemsCount];

        int index = 0;
        for (int i = 0; i < addList.Count; i++)
        {
            var symbol = addList[i];

            if (symbol.Type != SymbolType)
                continue;

            // Each copy is rebuilt with this exchange's type, filled by Map and initialized with
            // this provider before it is stored.
            var newSymbol = new Symbol(symbol.Name, Exchange.Type, symbol.Type);

            symbol.Map(newSymbol);

            newSymbol.Initialize(this);

            symbols[index++] = newSymbol;
        }
        
        Storage.AddRange(symbols, SymbolType, insertMode);
    }
    
    #region Helpers

    /// <summary>
    /// Запуск фоновой проверки соединения
    /// </summary>
    private async Task StartWatchdogAsync()
    {
        // A running watchdog is stopped first, so a second call replaces the loop instead of
        // adding another.
        if (_watchdogTask is not null && !_watchdogTask.IsCompleted)
            await StopWatchdogAsync().ConfigureAwait(false);

        _cancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = _cancellationTokenSource.Token;

        // Every 20 s the loop runs CheckPingAsync, which reopens the ping socket when it is closed
        // and feeds TimeSyncer. Its result does not change Status. Cancellation ends the loop
        // during the delay.
        _watchdogTask = Task.Run(async () =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                await CheckPingAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Остановка фоновой проверки соединения
    /// </summary>
    private async Task StopWatchdogAsync()
    {
        // Cancel and dispose happen together and the field is cleared, so a later
        // StartWatchdogAsync creates a fresh source.
        if (_cancellationTokenSource is not null && !_cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }

        if (_watchdogTask is null)
            return;

        // Waits at most one second for the loop to finish before the task reference is dropped.
        await Task.WhenAny(_watchdogTask, Task.Delay(1000)).ConfigureAwait(false);
        _watchdogTask = null;
    }

    private GateIoRestService CreateRestClient()
    {
        try
        {
            // The third argument is true when a proxy or a custom handler is in use.
            return new GateIoRestService(
                HttpUtility.Create(_httpMessageHandler, Proxy),
                GateIoMarketDataProviderHelper.GetRestUrl(Exchange.ServerType),
                Proxy is not null || _httpMessageHandler is not null);
        }
        catch (Exception)
        {
            throw;
        }
    }

    #endregion

    private async Task<bool> CheckPingAsync()
    {
        // Round-trip check on a dedicated spot socket: it sends spot.ping and waits for
        // OnPingResponse to complete this source. The result is true only when a reply arrives
        // within 5 s. A socket that does not open within 10 × 200 ms = 2 s, or any error, gives
        // false.
        _pingTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pingStartMs = 0;

        try
        {
            // The ping socket is reused across checks and rebuilt only when it is missing or
            // closed.
            if (_pingSocket is null || _pingSocket.IsClosed)
            {
                _pingSocket?.Dispose();
                _pingSocket = new CombinedWebSocketWrapper(-1);
                _pingSocket.Connect(
                    GateIoMarketDataProviderHelper.GetSocketUrl(Exchange.ServerType, SymbolType.Spot),
                    Array.Empty<ISocketRequest>(),
                    null,
                    OnPingResponse,
                    0);
            }

            for (int attempt = 0; attempt < 10 && !_pingSocket.WebSocket!.IsOpen; attempt++)
                await Task.Delay(200).ConfigureAwait(false);
            
            if (!_pingSocket.WebSocket!.IsOpen)
                throw new SocketException(-1, "WebSocket not opened.");

            // Timing starts only after the socket is open, so connect time is not counted in the
            // round trip.
            _pingStartMs = TradingCore.GetFastUnixTimeMs();

            _pingSocket.WebSocket.Send(
                new GateIoSocketRequest(
                    null,
                    "spot.ping",
                    string.Empty,
                    null));

            var completedTask = await Task.WhenAny(_pingTcs.Task, Task.Delay(5000)).ConfigureAwait(false);

            // On timeout the source is canceled so that a late reply cannot complete it.
            if (!ReferenceEquals(completedTask, _pingTcs.Task) && !_pingTcs.Task.IsCompleted)
            {
                _pingTcs.TrySetCanceled();
                return false;
            }

            return await _pingTcs.Task.ConfigureAwait(false);
        }
        catch (Exception exc)
        {
            LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: exc);
            return false;
        }
    }

    private void OnPingResponse(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            long now = TradingCore.GetFastUnixTimeMs();
            // The clock is read before deserializing, so parsing time stays out of the round trip.
            var message = JsonSerializer.Generic.Utf8.Deserialize<GateIoTimestampSocketMessage>(ref data);

            long pingMs = now - _pingStartMs;

            if (pingMs < 0)
                return;

            // The offset assumes the server stamped the reply halfway through the round trip.
            // Example: sent at 1000, received at 1100 and server time 1080 give 1080 − 1050 = 30.
            // Round trips above 500 ms are not fed to TimeSyncer but still count as a successful
            // ping.
            long offset = message.Timestamp - (_pingStartMs + pingMs / 2);

            if (pingMs <= 500)
            {
                TimeSyncer.AddSample(pingMs, offset);
            }

            // Completes whichever ping source is current; a source already canceled by a timeout
            // ignores this.
            _pingTcs!.TrySetResult(true);
        }
        catch (Exception exc)
        {
            // A reply that cannot be parsed fails the ping, and the catch in CheckPingAsync turns
            // that into false.
            _pingTcs!.TrySetException(exc);
        }
    }

    private async Task DisconnectWebsocketAsync(BaseWebSocketWrapper webSocket,
        bool unsubscribeStatusChanged)
    {
        // Detaches SocketStatusChanged only when asked to, then disconnects and disposes the
        // wrapper.
        if (unsubscribeStatusChanged)
            webSocket.StatusChanged -= SocketStatusChanged;

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    private Task DisconnectWebsocketAndDisposeAsync(BaseWebSocketWrapper webSocket)
        => DisconnectWebsocketAsync(webSocket, true);

    private Task DisconnectWatchlistWebsocketAsync(BaseWebSocketWrapper webSocket)
        => DisconnectWebsocketAsync(webSocket, false);

    private Task DisconnectListingWebsocketAsync(BaseWebSocketWrapper webSocket)
        => DisconnectWebsocketAsync(webSocket, false);


    /// <summary>
    /// Подписка на сокеты
    /// </summary>
    private Task<bool> SubscribeToSocketAsync(Symbol symbol, SubscriptionParams subscribeParams,
        ExchangeWebSocket.OnMessageReceivedEventHandler onMessageReceived)
    {
        // Requires Connected. Each flag in subscribeParams.Type is handled separately and skipped
        // when it is already subscribed; the others become subscribe requests. A new socket
        // connects with all of them, and an existing one gets a Subscribe call. The result is true
        // even when nothing new was requested.
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible,
                subscribeParams.Type,
                Type,
                SymbolType);
            
            return Task.FromResult(false);
        }

        bool create = false;
        var channelArgs = new List<ISocketRequest>();
        lock (_locker)
        {
            var hash = symbol.GetHashCode();
            
            CombinedWebSocketWrapper? socketWrapper = _orderbookSockets
                .Find(item => item.OwnerHash == hash);

            if (socketWrapper is null)
            {
                socketWrapper = new CombinedWebSocketWrapper(hash);
                // This handler is the one that DisconnectWebsocketAsync and UnsubscribeFromSocket
                // later remove.
                socketWrapper.StatusChanged += SocketStatusChanged;
                create = true;
                _orderbookSockets.Add(socketWrapper);
            }

            foreach (var subscription in subscribeParams.Type.GetUniqueFlags())
            {
                if (socketWrapper.IsSubscribed(subscription))
                    continue;

                var args = GateIoMarketDataProviderHelper.GetChannelArgs(
                    symbol.Type, 
                    symbol.Name,
                    new SubscriptionParams(subscription, subscribeParams));
                
                var requests = new List<ISocketRequest>(args.Count);

                foreach (var request in args)
                {
                    request.Event = "subscribe";
                    // ForceSignGateIoRequest is set on each request as its Authenticate callback.
                    request.Authenticate = ForceSignGateIoRequest;

                    requests.Add(request);
                }

                channelArgs.AddRange(requests);
            }

            if (create)
            {
                socketWrapper.Connect(
                    GateIoMarketDataProviderHelper.GetSocketUrl(
                        Exchange.ServerType,
                        SymbolType),
                    channelArgs,
                    Proxy,
                    onMessageReceived,
                    0);

                return Task.FromResult(true);
            }
            
            socketWrapper.Subscribe(channelArgs);

            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Отписка от сокетов
    /// </summary>
    private bool UnsubscribeFromSocket(Symbol symbol, SubscriptionParams subscribeParams)
    {
        // Sends an unsubscribe for each flag the wrapper agrees to drop. Returns false only when
        // the symbol has no combined socket.
        lock (_locker)
        {
            var hash = symbol.GetHashCode();
            CombinedWebSocketWrapper? socketWrapper = _orderbookSockets
                .Find(item => item.OwnerHash == hash);

            if (socketWrapper == null)
            {
                LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, subscribeParams.Type);

                return false;
            }

            foreach (var subscription in subscribeParams.Type.GetUniqueFlags())
            {
                if (!socketWrapper.IsUnsubscribed(subscription)) continue;
                
                var args = GateIoMarketDataProviderHelper.GetChannelArgs(
                    symbol.Type, 
                    symbol.Name,
                    new SubscriptionParams(subscription, subscribeParams));
                
                var list = new List<ISocketRequest>(args.Count);

                foreach (var arg in args)
                {
                    arg.Event = "unsubscribe";
                    list.Add(arg);
                }
                    
                socketWrapper.Unsubscribe(list);
            }

            // Any remaining stream keeps the socket open; otherwise the wrapper is detached,
            // disconnected, disposed and removed.
            if (socketWrapper.HasSubscription)
                return true;
            
            // unsubscribe status changed
            socketWrapper.StatusChanged -= SocketStatusChanged;
            socketWrapper.Disconnect();
            socketWrapper.Dispose();
            _orderbookSockets.Remove(socketWrapper);
        }

        return true;
    }

    #region EventHandlers

    private string ForceSignGateIoRequest(ISocketRequest socketRequest)
    {
        // Non-Gate.io requests give an empty string. Gate.io requests are stamped with the current
        // UTC time in seconds and then serialized to a UTF-16 JSON string, so the timestamp
        // reflects the moment this callback runs.
        if (socketRequest is not GateIoSocketRequest request)
            return string.Empty;

        request.Timestamp = DateTimeUtility.ConvertToSeconds(DateTime.UtcNow)!.Value;
        return JsonSerializer.Generic.Utf16.Serialize(request);
    }

    private void SocketStatusChanged(object? sender, ConnectionStatus status)
    {
        // Forwards status changes of order-book sockets to OnSocketStatusChanged, with the wrapper
        // as the sender.
        OnSocketStatusChanged?.Invoke(sender, status);
    }

    #endregion
}

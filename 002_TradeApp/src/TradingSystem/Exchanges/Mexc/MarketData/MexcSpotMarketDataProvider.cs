/*
 * Supplies MEXC spot market data to the trading system. ConnectAsync builds two REST clients,
 * syncs server time, loads symbols and browser metadata, marks the provider Connected, starts a
 * 20-second time-sync loop and subscribes pre-trading symbols to trade streams. Live data then
 * arrives over three pools of WebSocket wrappers guarded by one lock: per-symbol combined sockets,
 * plus shared watchlist ticker sockets and listing trade sockets that are filled in batches of up
 * to 28 symbols. Incoming protobuf frames are decoded by ParseMarketUpdate or
 * ParsePublicDealsUpdate and pushed into Symbol objects from the exchange's storage. REST helpers
 * load klines in parallel chunks, order book snapshots, trades and symbol lists, and every
 * subscription method requires Connected status, so ConnectAsync must succeed first.
 */
using System.Collections.Concurrent;
using System.Text;
using DynamicData;
using EnumsNET;
using global::Mexc.Protobuf;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Spot;
using TradeApp.TradingSystem.Exchanges.Mexc.JsonFormatters;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.Mexc.MarketData;

/// <summary>
/// Implements IMarketDataProvider for the spot market only; the SymbolType property fixes every
/// lookup, subscription and storage call here to SymbolType.Spot.
/// </summary>
internal sealed class MexcSpotMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// Watchlist sockets carrying mini-ticker channels; symbols are tracked by hash code, and
    /// several symbols share one socket up to MaxSymbolSubscribedCount.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _privateSubscriptions = [];
    /// <summary>
    /// Combined sockets, one per symbol keyed by OwnerHash, carrying whichever ticker, trade, depth
    /// and book-ticker channels were requested for that symbol.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _webSockets = [];
    /// <summary>
    /// Listing sockets carrying aggregated-deal channels for pre-trading symbols; the first deal
    /// received moves the symbol to Trading and drops its subscription.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> _listingWebSockets = [];
    /// <summary>
    /// Guards the three socket lists; every read or change of them, including the searches inside
    /// subscribe and unsubscribe, happens inside this lock.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Optional handler passed into every REST client built by CreateRestClient.
    /// </summary>
    private readonly HttpMessageHandler? _httpHandler;
    /// <summary>
    /// Passed to each watchlist and listing socket's Connect call as its chunk size.
    /// </summary>
    private readonly int _maxSubscriptionChunk = 100;
    private MexcRestService? _apiRestClient;
    private MexcRestService? _webRestClient;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private CancellationTokenSource? _cancellation;
    private Task? _pingTask;
    /// <summary>
    /// Set after the first successful symbol load in ConnectAsync and not cleared by
    /// DisconnectAsync, so later reconnects skip that load.
    /// </summary>
    private volatile bool _isConnected;
    /// <summary>
    /// Maps stored spot symbols to their entries from the web symbols endpoint; rebuilt by each
    /// LoadBrowserSymbolsAsync call and read by GetBrowserSymbolInfo.
    /// </summary>
    private ConcurrentDictionary<Symbol, MexcBrowserSymbol> _browserSymbols = [];

    /// <summary>
    /// Credential starts null; every REST call in this class goes through SendPublicAsync.
    /// </summary>
    public MexcSpotMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null)
    {
        Type = type;
        Exchange = exchange;
        Credential = null;
        _httpHandler = handler;
    }

    public event EventHandler? OnConnect;
    public event EventHandler? OnDisconnect;
    public event EventHandler<ConnectionStatus>? OnStatusChanged;
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    public IExchange Exchange { get; private set; }
    public ServerTimeSyncer TimeSyncer { get; } = new();
    /// <summary>
    /// The exchange proxy is applied only when its ProxyType is All; with any other setting null is
    /// passed to the REST clients and sockets.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType != ProxyType.All ? null : Exchange.Proxy;
    public ExchangeCredential? Credential { get; set; }
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;
    public bool KlinesHasCloseState => false;
    public bool CacheSavingEnabled => true;
    public bool HasCombinedDepth => false;
    public string DefaultAsset => "USDT";

    /// <summary>
    /// The setter ignores assignments of the current value, so OnStatusChanged fires only on real
    /// transitions.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _status;
        private set
        {
            if (value == _status) return;
            _status = value;
            OnStatusChanged?.Invoke(this, _status);
        }
    }
    /// <summary>
    /// Collapses the detailed status into three states; all transitional states report InProgress,
    /// and any status not listed, such as Disabled, throws.
    /// </summary>
    public ExchangeStatus ShortStatus => Status switch
    {
        ConnectionStatus.None         => ExchangeStatus.Disconnected,
        ConnectionStatus.Disconnected => ExchangeStatus.Disconnected,
        ConnectionStatus.Disposed     => ExchangeStatus.Disconnected,
        ConnectionStatus.Connected    => ExchangeStatus.Connected,
        ConnectionStatus.Connecting   => ExchangeStatus.InProgress,
        ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
        ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
        _ => throw new InvalidOperationException($"Unsupported connection status: {Status}")
    };
    public MarketDataProviderType Type { get; }
    /// <summary>
    /// Batch size for watchlist and listing sockets: a new socket receives at most this many
    /// symbols per request, and an existing one is reused only if the new args still fit under it.
    /// </summary>
    public int MaxSymbolSubscribedCount => 28;

    public bool IsBanned { get; set; }

    private static SymbolType SymbolType => SymbolType.Spot;

    /// <summary>
    /// Routes to the exchange's provider for another symbol type; used by the three-argument
    /// KlineIntervalEquals.
    /// </summary>
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    public int StartDayTimeframe(Symbol symbol) => 0;

    public long StartWeekTimeframe(Symbol symbol) => 345600L;

    /// <summary>
    /// Per-request kline limit; RequestKlines also uses it to size the time span of each parallel
    /// chunk.
    /// </summary>
    public int KlinesCountLimit(KlineIntervalType interval) => 500;

    /// <summary>
    /// Returns false without work when already Connected or Disabled; every other status, including
    /// Connecting, starts a fresh attempt.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var status = Status;
        if (status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
            return false;

        Status = ConnectionStatus.Connecting;
        try
        {
            // Clients left from an earlier session are disposed before new API and web clients
            // replace them.
            _apiRestClient?.Dispose();
            _webRestClient?.Dispose();
            _apiRestClient = CreateRestClient(MexcConsts.ApiUrl);
            _webRestClient = CreateRestClient(MexcConsts.WebUrl);

            // A null server time means the API client is missing or the request failed, which
            // aborts the connection; a success also feeds a sample to TimeSyncer.
            var serverTimestamp = await GetServerTimeAsync().ConfigureAwait(false);
            if (serverTimestamp == null)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // Load symbols only once
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_isConnected)
            {
                // Symbols must be in storage before browser symbols load, because
                // LoadBrowserSymbolsAsync only keeps entries whose names already resolve in
                // SymbolStorage.
                var symbolsLoaded = await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource)
                    .ConfigureAwait(false);
                if (!symbolsLoaded)
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }
                _isConnected = true;
            }

            var browserSymbolsLoaded = await LoadBrowserSymbolsAsync().ConfigureAwait(false);
            // LoadBrowserSymbolsAsync returns null on failure, so only an explicit true lets the
            // connection continue.
            if (browserSymbolsLoaded != true)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // Status must be Connected before SubscribeListing runs, since it logs and returns
            // immediately otherwise.
            Status = ConnectionStatus.Connected;

            await StartPingAsync().ConfigureAwait(false);
            OnConnect?.Invoke(this, EventArgs.Empty);
            // Subscribes every stored pre-trading spot symbol to its deals channel so that its
            // first trade can be detected.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));

            // The result is true at once when the symbols manager already reports Connected;
            // otherwise a further symbol request decides it, while the provider itself stays
            // Connected either way.
            return TradingCore.SymbolsManager.State == ConnectionStatus.Connected ||
                   await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this)
                       .ConfigureAwait(false);
        }
        catch (DefaultRestException exception)
        {
            // REST failures are handed to ProcessException for this exchange and symbol type; both
            // catch paths leave the provider Disconnected.
            exception.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError, [Type, SymbolType], exception);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
    }

    /// <summary>
    /// An already disconnected provider returns false. The ping loop stops first, then all sockets
    /// are disposed, the lists cleared and both REST clients disposed; an exception returns false
    /// before Status reaches Disconnected and before OnDisconnect fires.
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        if (Status == ConnectionStatus.Disconnected)
            return false;

        Status = ConnectionStatus.Disconnecting;
        try
        {
            await StopPingAsync().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // The sockets were already disposed by UnsubscribeAllAsync; clearing under the lock
            // drops the references that its snapshot left in place.
            lock (_lock)
            {
                _webSockets.Clear();
                _privateSubscriptions.Clear();
                _listingWebSockets.Clear();
            }

            _apiRestClient?.Dispose();
            _webRestClient?.Dispose();
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, [SymbolType, Type], exception);
            return false;
        }

        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);

        return true;
    }

    /// <summary>
    /// Disposes every socket in all three pools concurrently; the lists themselves are left intact
    /// for the caller to clear.
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        List<BaseWebSocketWrapper> combinedSockets;
        List<BaseWebSocketWrapper> watchlistSockets;
        List<BaseWebSocketWrapper> listingSockets;

        // Copies are taken under the lock because Lock.Scope is a ref struct and cannot be held
        // across the awaits below.
        using (_lock.EnterScope())
        {
            combinedSockets = new List<BaseWebSocketWrapper>(_webSockets);
            watchlistSockets = new List<BaseWebSocketWrapper>(_privateSubscriptions);
            listingSockets = new List<BaseWebSocketWrapper>(_listingWebSockets);
        }

        // Only combined sockets had OnWebSocketStatusChanged attached, so only their disposal
        // detaches it.
        await Task.WhenAll(combinedSockets.Select(DisposeCombinedWebSocketAsync)
            .Concat(watchlistSockets.Select(DisposeWatchlistWebSocketAsync))
            .Concat(listingSockets.Select(DisposeListingWebSocketAsync))
            .ToList()).ConfigureAwait(false);

        return false;
    }

    /// <summary>
    /// Delegates to DisconnectAsync, which returns early when the provider is already Disconnected.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
    }

    #region Socket subscriptions

    /// <summary>
    /// Step 1: collect not-yet-subscribed symbols as message args, grouping them into
    /// batches of <see cref="MaxSymbolSubscribedCount"/>.
    /// Step 2: reuse an existing WebSocket with free capacity or create a new one,
    /// passing the full list of batched args to <c>Connect</c>.
    /// </summary>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Tickers, Type, SymbolType]);
            return;
        }

        // Holds the args of the current batch; it is cleared each time a full batch of
        // MaxSymbolSubscribedCount is sent.
        var uniqueArgs = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);

        using (_lock.EnterScope())
        {
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                // Only the first socket whose tracked set contains the hash is checked; if none
                // does, or IsSubscribed reports false for it, the symbol becomes a new arg.
                var alreadySubscribed = _privateSubscriptions.Find(x => x.Contains(symbolHash));
                if (alreadySubscribed == null || !alreadySubscribed.IsSubscribed(symbolHash))
                {
                    var args = new WatchlistSocketSubscriptionArgs(symbolHash, GetChannelAlias(SubscriptionType.Tickers, symbol));
                    uniqueArgs.Add(args);
                    // Example: 60 new symbols produce two full batches of 28, each on its own new
                    // socket, and a remainder of 4 handled after the loop.
                    if (uniqueArgs.Count == MaxSymbolSubscribedCount)
                    {
                        var fullBatchPayload = new List<string>();
                        fullBatchPayload.Add(uniqueArgs.Select(x => (string)x.Args));
                        var fullBatchRequest = GetSocketRequest("SUBSCRIPTION", fullBatchPayload);
                        // Full batches are never merged into existing sockets; each one opens its
                        // own.
                        var fullBatchSocket = new WatchlistWebSocketWrapper(periodicSubscription: MexcConsts.GetPeriodicPingArgs());
                        _privateSubscriptions.Add(fullBatchSocket);
                        fullBatchSocket.Connect(MexcConsts.SpotSocketUrl, [fullBatchRequest],
                            uniqueArgs.Select(x => x.SymbolHash),
                            Proxy,
                            (_, data, receivedAtMs) => ParseMarketUpdate(data, receivedAtMs),
                            _maxSubscriptionChunk);
                        uniqueArgs.Clear();
                    }
                }
            }

            // The remainder goes to the first socket that is Connected or Connecting and still has
            // room for all of it; a socket holding 20 accepts up to 8 more, otherwise a new socket
            // is opened.
            if (uniqueArgs.Count > 0)
            {
                var payload = new List<string>();
                payload.Add(uniqueArgs.Select(x => (string)x.Args));
                var request = GetSocketRequest("SUBSCRIPTION", payload);
                var webSocket = _privateSubscriptions.Find(x =>
                    x.WebSocket is { Status: ConnectionStatus.Connected or ConnectionStatus.Connecting } &&
                    x.SubscriptionsCount + uniqueArgs.Count <= MaxSymbolSubscribedCount);
                if (webSocket == null)
                {
                    webSocket = new WatchlistWebSocketWrapper(periodicSubscription: MexcConsts.GetPeriodicPingArgs());
                    _privateSubscriptions.Add(webSocket);
                    webSocket.Connect(MexcConsts.SpotSocketUrl, [request], uniqueArgs.Select(x => x.SymbolHash), Proxy,
                        (_, data, receivedAtMs) => ParseMarketUpdate(data, receivedAtMs),
                        _maxSubscriptionChunk);
                }
                else
                {
                    // On a reused socket each new hash is passed to IsSubscribed before the single
                    // combined request is sent.
                    foreach (var arg in uniqueArgs)
                        webSocket.IsSubscribed(arg.SymbolHash);
                    webSocket.Subscribe(request);
                }
            }
        }
    }

    /// <summary>
    /// Step 1: find which sockets contain the symbols to unsubscribe and collect their ticker channel args.
    /// Step 2: send one Unsubscribe request per affected socket.
    /// Step 3: disconnect and remove any socket that has no remaining subscriptions.
    /// </summary>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        using (_lock.EnterScope())
        {
            // Collects the channel names to drop per affected socket, so each socket gets one
            // unsubscription request.
            var affectedSockets = new Dictionary<WatchlistWebSocketWrapper, List<string>>(_privateSubscriptions.Count);
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();

                // Only the first socket containing the hash is examined: if IsUnsubscribed reports
                // false the symbol is skipped, otherwise its ticker channel is queued for that
                // socket.
                foreach (var message in _privateSubscriptions)
                {
                    if (!message.Contains(symbolHash)) continue;

                    if (!message.IsUnsubscribed(symbolHash)) break;

                    if (!affectedSockets.TryGetValue(message, out var args))
                    {
                        args = new List<string>(MaxSymbolSubscribedCount);
                        affectedSockets.Add(message, args);
                    }

                    args.Add(GetChannelAlias(SubscriptionType.Tickers, symbol));
                    break;
                }
            }

            foreach (var target in affectedSockets)
            {
                var request = GetSocketRequest("UNSUBSCRIPTION", target.Value);
                target.Key.Unsubscribe(request);
                // A socket left with no subscriptions is disconnected, removed from the pool and
                // disposed; the loop runs over the dictionary, so removing from the list here is
                // allowed.
                if (target.Key.SubscriptionsCount == 0)
                {
                    target.Key.Disconnect();
                    _privateSubscriptions.Remove(target.Key);
                    target.Key.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Subscribes the symbol's combined socket and, where needed, loads a REST snapshot so
    /// incremental depth updates have a base.
    /// </summary>
    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // A snapshot is wanted only when an order book is requested and the symbol's socket does
        // not yet carry the OrderBook channel.
        var requestSnapshot = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);
        if (requestSnapshot)
        {
            using (_lock.EnterScope())
            {
                foreach (var webSocket in _webSockets)
                {
                    if (webSocket.OwnerHash == symbol.GetHashCode() && webSocket.Contains(SubscriptionType.OrderBook))
                    {
                        requestSnapshot = false;
                        break;
                    }
                }
            }
        }

        var result = await SubscribeCombinedAsync(symbol, subscriptionParams, OnCombinedMessageReceived).ConfigureAwait(false);

        // A snapshot is also requested whenever the order book is not processing: a second
        // OrderBook request on a processing book skips the REST call, but an idle book is reloaded
        // even without OrderBook in the params.
        if (requestSnapshot || !symbol.OrderBook.IsProcessing)
        {
            await RequestOrderBookSnapshot(symbol).ConfigureAwait(false);
            symbol.OrderBook.StartProcess();
        }

        return result;
    }

    /// <summary>
    /// All work runs synchronously and the result is wrapped; StopOrderbook runs under the lock
    /// because it reads the shared combined socket list.
    /// </summary>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var result = UnsubscribeCombined(symbol, subscriptionParams);
        using (_lock.EnterScope())
        {
            BaseRootMarketDataProvider.StopOrderbook(_webSockets, symbol, subscriptionParams.Type);
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Same batching as SubscribeWatchlist, but with the aggregated-deals channel, the listing pool
    /// and ParsePublicDealsUpdate as the handler.
    /// </summary>
    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Tickers, Type, SymbolType]);
            return;
        }

        var uniqueArgs = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);
        using (_lock.EnterScope())
        {
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                var alreadySubscribed = _listingWebSockets.Find(x => x.Contains(symbolHash));
                if (alreadySubscribed == null || !alreadySubscribed.IsSubscribed(symbolHash))
                {
                    var args = new WatchlistSocketSubscriptionArgs(symbolHash, GetChannelAlias(SubscriptionType.Trades, symbol));
                    uniqueArgs.Add(args);
                    if (uniqueArgs.Count == MaxSymbolSubscribedCount)
                    {
                        var fullBatchPayload = new List<string>();
                        fullBatchPayload.Add(uniqueArgs.Select(x => (string)x.Args));
                        var fullBatchRequest = GetSocketRequest("SUBSCRIPTION", fullBatchPayload);
                        var fullBatchSocket = new ListingWebSocketWrapper(periodicSubscription: MexcConsts.GetPeriodicPingArgs());
                        _listingWebSockets.Add(fullBatchSocket);
                        fullBatchSocket.Connect(MexcConsts.SpotSocketUrl, [fullBatchRequest],
                            uniqueArgs.Select(x => x.SymbolHash),
                            Proxy,
                            (_, data, _) => ParsePublicDealsUpdate(data),
                            _maxSubscriptionChunk);
                        uniqueArgs.Clear();
                    }
                }
            }

            if (uniqueArgs.Count > 0)
            {
                var payload = new List<string>();
                payload.Add(uniqueArgs.Select(x => (string)x.Args));
                var request = GetSocketRequest("SUBSCRIPTION", payload);
                var webSocket = _listingWebSockets.Find(x =>
                    x.WebSocket is { Status: ConnectionStatus.Connected or ConnectionStatus.Connecting } &&
                    x.SubscriptionsCount + uniqueArgs.Count <= MaxSymbolSubscribedCount);
                if (webSocket == null)
                {
                    webSocket = new ListingWebSocketWrapper(periodicSubscription: MexcConsts.GetPeriodicPingArgs());
                    _listingWebSockets.Add(webSocket);
                    webSocket.Connect(MexcConsts.SpotSocketUrl, [request], uniqueArgs.Select(x => x.SymbolHash), Proxy,
                        (_, data, _) => ParsePublicDealsUpdate(data),
                        _maxSubscriptionChunk);
                }
                else
                {
                    foreach (var arg in uniqueArgs)
                        webSocket.IsSubscribed(arg.SymbolHash);
                    webSocket.Subscribe(request);
                }
            }
        }
    }

    /// <summary>
    /// Handles one symbol: only the first listing socket containing its hash is considered, and a
    /// socket emptied by the request is disconnected, removed and disposed. Called from
    /// ParsePublicDealsUpdate on that symbol's first deal.
    /// </summary>
    public void UnsubscribeListing(Symbol symbol)
    {
        using (_lock.EnterScope())
        {
            var affectedSockets = new Dictionary<ListingWebSocketWrapper, List<string>>(_listingWebSockets.Count);
            var symbolHash = symbol.GetHashCode();
            foreach (var message in _listingWebSockets)
            {
                if (!message.Contains(symbolHash)) continue;

                if (!message.IsUnsubscribed(symbolHash)) break;

                if (!affectedSockets.TryGetValue(message, out var args))
                {
                    args = new List<string>(MaxSymbolSubscribedCount);
                    affectedSockets.Add(message, args);
                }

                args.Add(GetChannelAlias(SubscriptionType.Trades, symbol));
                break;
            }

            foreach (var target in affectedSockets)
            {
                var request = GetSocketRequest("UNSUBSCRIPTION", target.Value);
                target.Key.Unsubscribe(request);
                if (target.Key.SubscriptionsCount == 0)
                {
                    target.Key.Disconnect();
                    _listingWebSockets.Remove(target.Key);
                    target.Key.Dispose();
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Returns false without a request while banned, or when the REST call yields null; on success
    /// the mapped depth is flagged as a snapshot, forced into the symbol and processing is started.
    /// </summary>
    public async Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        if (IsBanned)
        {
            return false;
        }
        var orderBook = await RequestSpotOrderBookAsync(symbol).ConfigureAwait(false);
        if (orderBook != null)
        {
            var depth = MexcOrderBookMapper.ToOrderBookUpdate(orderBook, symbol);
            depth.IsSnapshot = true;
            symbol.OnForceOrderBookUpdate(depth);
            symbol.OrderBook.StartProcess();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resubscription is not supported here; both overloads return false.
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
    /// No DOM depth settings exist for this provider; these getters return null.
    /// </summary>
    public List<DomDepthInfo>? GetDomDepthInfos(SymbolType type)
    {
        return null;
    }

    public List<string>? GetDomDepthDescriptions(SymbolType type)
    {
        return null;
    }

    public DomDepthInfo? GetDomDepthInfo(Symbol symbol)
    {
        return null;
    }

    /// <summary>
    /// Returns an empty KlineData for intervals below OneMinute or while banned. The range is split
    /// into chunks of KlinesCountLimit klines that are all requested in parallel, then awaited from
    /// the last chunk to the first with retries, and finally joined in ascending order.
    /// </summary>
    public async Task<KlineData?> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        if (intervalType < KlineIntervalType.OneMinute)
            return new KlineData();
        if (IsBanned)
        {
            return new KlineData();
        }

        var token = cancellationToken ?? CancellationToken.None;
        token.ThrowIfCancellationRequested();

        // Example: an interval value of 60 gives 60 * 500 * 1000 = 30,000,000 per chunk; a range
        // of 70,000,000 then yields ceil(2.33) = 3 chunks, the last one cut off at end.
        var loadKlinesInterval = (long)intervalType * KlinesCountLimit(intervalType) * 1000L;
        var klinesCountLoadIterations = (int)Math.Ceiling((decimal)(end - start) / loadKlinesInterval);
        // An end that is not after start gives zero or fewer chunks and an empty result with only
        // the interval set.
        if (klinesCountLoadIterations <= 0)
            return new KlineData { IntervalType = intervalType };
        // One completion source per chunk lets the loader tasks finish in any order while the
        // consumer awaits them by index.
        var tasks = new TaskCompletionSource<Kline[]?>[klinesCountLoadIterations];
        for (var i = 0; i < klinesCountLoadIterations; i++)
        {
            tasks[i] = new TaskCompletionSource<Kline[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        var results = new List<Kline>();
        var pageSize = 10;
        var klineChunks = new Kline[klinesCountLoadIterations][];
        for (var i = 0; i < klinesCountLoadIterations; i++)
        {
            var localI = i;
            var chunkFrom = start + loadKlinesInterval * localI;
            var chunkTo = Math.Min(end, chunkFrom + loadKlinesInterval);
            // Any failure or timeout completes the chunk with null so the consumer retries it;
            // only cancellation of the caller's token marks the chunk canceled, which ends the
            // consumer loop through the catch below.
            async Task LoadChunk()
            {
                try
                {
                    var klines = await RequestKlinesChunkAsync(symbol, intervalType, chunkFrom, chunkTo, token).ConfigureAwait(false);
                    tasks[localI].TrySetResult(klines);
                }
                catch (OperationCanceledException)
                {
                    if (!token.IsCancellationRequested)
                        tasks[localI].TrySetResult(null);
                    else
                        tasks[localI].TrySetCanceled(token);
                }
                catch
                {
                    tasks[localI].TrySetResult(null);
                }
            }
            _ = Task.Run(LoadChunk);
        }

        try
        {
            // Walking backwards hands asyncUpdateKlines the chunks nearest end first.
            for (var i = klinesCountLoadIterations - 1; i >= 0; i--)
            {
                token.ThrowIfCancellationRequested();

                var result = await tasks[i].Task.ConfigureAwait(false);

                if (result == null)
                {
                    // A null chunk is retried up to 10 times with delays of 100, 200 … 1000 ms
                    // (5.5 s in total), stopping early once IsBanned is set.
                    var retryAttempts = 0;
                    while (retryAttempts < pageSize && !IsBanned)
                    {
                        token.ThrowIfCancellationRequested();
                        retryAttempts++;
                        await Task.Delay(100 * retryAttempts, token).ConfigureAwait(false);
                        var retryFrom = start + loadKlinesInterval * i;
                        var retryTo = Math.Min(end, retryFrom + loadKlinesInterval);
                        result = await RequestKlinesChunkAsync(symbol, intervalType, retryFrom, retryTo, token).ConfigureAwait(false);
                        if (result != null)
                            break;
                    }
                }

                if (result != null)
                {
                    klineChunks[i] = result;
                    // The bool passed to the callback is false on every call in this method.
                    asyncUpdateKlines?.Invoke(result, false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other exception is logged; the chunks loaded so far are still assembled and
            // returned.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, exception);
        }
        finally
        {
            // Собираем все успешно загруженные свечи, в правильном порядке
            for (var j = 0; j < klinesCountLoadIterations; j++)
            {
                if (klineChunks[j] != null)
                    results.AddRange(klineChunks[j]!);
            }
        }

        // Если была отмена, результат может быть неполным, но мы возвращаем то, что успели загрузить
        return new KlineData { Klines = results, IntervalType = intervalType };
    }

    /// <summary>
    /// Each symbol gets a MEXC spot order book instance.
    /// </summary>
    public OrderBook CreateOrderBook(Symbol symbol)
    {
        return new MexcSpotOrderBook(symbol);
    }

    /// <summary>
    /// Returns an empty list when no usable API client exists, null when the request fails, and
    /// otherwise the mapped symbols, each already initialized against this provider; a 120-second
    /// limit is linked to any caller token.
    /// </summary>
    public async Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_apiRestClient?.IsDisposed ?? true)
        {
            return [];
        }

        try
        {
            using var tokenSource = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            tokenSource.CancelAfter(TimeSpan.FromSeconds(120));
            var symbolsInfo = await _apiRestClient.SendPublicAsync<MexcSymbols>("/api/v3/exchangeInfo", HttpMethod.Get, tokenSource.Token).ConfigureAwait(false);
            var symbols = new List<Symbol>();
            if (symbolsInfo?.Symbols == null)
                return symbols;
            foreach (var mexcSymbol in symbolsInfo.Symbols)
            {
                // Entries that ToSymbol cannot map come back null and are skipped.
                var symbol = mexcSymbol.ToSymbol(Exchange);
                if (symbol != null)
                {
                    symbols.Add(symbol);
                    symbol.Initialize(this);
                }
            }
            return symbols;
        }
        catch (DefaultRestException exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], exception);
            exception.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], exception);
        }

        return null;
    }

    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return this[type].KlineIntervalEquals(klineInterval, timeFrame);
    }

    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        // A two-hour timeframe also accepts one-hour klines: (OneHour, TwoHours) is true but
        // (TwoHours, OneHour) is false.
        return (timeFrame == KlineIntervalType.TwoHours && klineInterval == KlineIntervalType.OneHour) || klineInterval == timeFrame;
    }

    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
        // No persistence needed for this exchange
    }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
        // No persistence needed for this exchange
    }

    /// <summary>
    /// Fetches up to 1000 recent trades with a 15-second timeout linked to the caller's token; a
    /// missing client or any failure yields an empty array.
    /// </summary>
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        try
        {
            if (_apiRestClient?.IsDisposed ?? true)
            {
                return Array.Empty<Tick>();
            }
            var param = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase) { { "symbol", symbol.Name }, { "limit", 1000 } };
            var ct = cancellationToken ?? CancellationToken.None;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            var trades = await _apiRestClient.SendPublicAsync<MexcRestResponse<MexcSpotTrade[]>>(
                "/api/v3/trades", HttpMethod.Get, linked.Token, param).ConfigureAwait(false);
            // A successful response clears IsBanned; the other REST helpers do the same.
            IsBanned = false;
            if (trades.Data == null)
                return Array.Empty<Tick>();
            var ticks = new Tick[trades.Data.Length];
            for (var i = 0; i < trades.Data.Length; i++)
            {
                ticks[i] = trades.Data[i].ToTick(symbol);
            }
            return ticks;
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, [Type, "MarketData", symbol.Type], exception);
        }

        return Array.Empty<Tick>();
    }

    /// <summary>
    /// Besides returning server time, estimates the clock offset as server time minus the local
    /// midpoint of the request. Example: sent at 1,000, answered at 1,200, server says 1,350:
    /// roundtrip 200, midpoint 1,100, delta 250.
    /// </summary>
    public async Task<long?> GetServerTimeAsync()
    {
        try
        {
            if (_apiRestClient?.IsDisposed ?? true)
            {
                return null;
            }
            using var retrieveTimeTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var retrieveStart = TradingCore.GetFastUnixTimeMs();
            var serverTime = await _apiRestClient.SendPublicAsync<MexcServerTime>("/api/v3/time", HttpMethod.Get, retrieveTimeTokenSource.Token).ConfigureAwait(false);
            var retrieveEnd = TradingCore.GetFastUnixTimeMs();

            var roundtripMs = retrieveEnd - retrieveStart;
            // A negative roundtrip means the local clock stepped back, so no sample is taken.
            if (roundtripMs < 0)
                return serverTime.ServerTime;

            var delta = serverTime.ServerTime - (retrieveStart + roundtripMs / 2);
            // Samples with a round trip above 500 ms are not fed to TimeSyncer.
            if (roundtripMs <= 500)
                TimeSyncer.AddSample(roundtripMs, delta);

            return serverTime.ServerTime;
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Exchange.Type, SymbolType, "Market"], exception);
        }

        return null;
    }

    /// <summary>
    /// Removes every stored symbol whose ServerHashCode matches an entry in removeList, scanning
    /// removeList once per stored symbol.
    /// </summary>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        var symbols = Storage.GetSymbols(false);
        for (var i = 0; i < symbols.Length; i++)
        {
            var symbol = symbols[i];
            if (!removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode))) continue;
            Storage.Remove(symbol);
        }
    }

    /// <summary>
    /// Counts spot entries first to size the array exactly, then copies each into a new Symbol
    /// carrying this exchange's type, initialized against this provider, and adds them in one
    /// AddRange; a list with no spot entries leaves storage untouched.
    /// </summary>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        var size = 0;

        for (var i = 0; i < addList.Count; i++)
        {
            if (addList[i].Type == SymbolType)
                size++;
        }

        if (size == 0)
        {
            return;
        }

        var symbols = new Symbol[size];
        var count = 0;
        for (var i = 0; i < addList.Count; i++)
        {
            var symbol = addList[i];

            if (symbol.Type == SymbolType)
            {
                var newSymbol = new Symbol(symbol.Name, Exchange.Type, symbol.Type);

                symbol.Map(newSymbol);

                newSymbol.Initialize(this);

                symbols[count++] = newSymbol;
            }
        }

        Storage.AddRange(symbols, SymbolType, insertMode);
    }

    /// <summary>
    /// Returns null for symbols not matched during the last LoadBrowserSymbolsAsync.
    /// </summary>
    internal MexcBrowserSymbol? GetBrowserSymbolInfo(Symbol symbol)
    {
        return _browserSymbols.TryGetValue(symbol, out var result) ? result : null;
    }

    #region MexcSpotMarketDataProvider private methods

    /// <summary>
    /// Builds the protobuf stream channel name for a symbol; types without a mapping give an empty
    /// string.
    /// </summary>
    private static string GetChannelAlias(SubscriptionType type, Symbol symbol)
    {
        return type switch
        {
            SubscriptionType.Tickers => $"spot@public.miniTicker.v3.api.pb@{symbol.Name}@UTC+0",
            SubscriptionType.Trades => $"spot@public.aggre.deals.v3.api.pb@10ms@{symbol.Name}",
            SubscriptionType.OrderBook => $"spot@public.aggre.depth.v3.api.pb@100ms@{symbol.Name}",
            SubscriptionType.BookTicker => $"spot@public.aggre.bookTicker.v3.api.pb@100ms@{symbol.Name}",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Builds one klines request, leaving a zero start or end out of the query, with a 15-second
    /// timeout linked to the token. Cancellation, timeout, REST errors and other failures all
    /// return null, which RequestKlines treats as a chunk to retry.
    /// </summary>
    private async Task<Kline[]?> RequestKlinesChunkAsync(
        Symbol symbol,
        KlineIntervalType intervalType,
        long start,
        long end,
        CancellationToken? cancellationToken)
    {
        if (_apiRestClient?.IsDisposed ?? true)
        {
            return null;
        }
        try
        {
            var intervalMappedType = intervalType.ConvertToKlineIntervalType();
            var param = new Dictionary<string, object>
            {
                { "symbol", symbol.Name },
                { "interval", intervalMappedType.GetSpotKlineDescription() },
                { "limit", KlinesCountLimit(intervalType) }
            };
            if (start != 0)
                param.Add("startTime", start);
            if (end != 0)
                param.Add("endTime", end);
            var ct = cancellationToken ?? CancellationToken.None;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            var klines = await _apiRestClient.SendPublicAsync<MexcSpotKline[]>("/api/v3/klines", HttpMethod.Get, linked.Token, param).ConfigureAwait(false);
            IsBanned = false;
            if (klines == null)
                return null;
            // Null entries in the response are counted out first so the result array is sized
            // exactly.
            var count = 0;
            for (var i = 0; i < klines.Length; i++)
            {
                if (klines[i] != null)
                    count++;
            }
            var result = new Kline[count];
            var index = 0;
            for (var i = 0; i < klines.Length; i++)
            {
                if (klines[i] != null)
                    result[index++] = klines[i].ToKline(intervalType);
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, [intervalType, Type, SymbolType, "MarketData"], exception);
        }

        return null;
    }
    /// <summary>
    /// Requests up to 5000 depth levels with its own 15-second timeout and no caller token; errors
    /// return null.
    /// </summary>
    private async Task<MexcSpotOrderBookResponse?> RequestSpotOrderBookAsync(Symbol symbol)
    {
        if (_apiRestClient?.IsDisposed ?? true)
        {
            return null;
        }
        try
        {
            var param = new Dictionary<string, object> { { "symbol", symbol.Name }, { "limit", 5000 } };
            using var timeoutCt = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var orderBook = await _apiRestClient.SendPublicAsync<MexcSpotOrderBookResponse>("/api/v3/depth", HttpMethod.Get, timeoutCt.Token, param).ConfigureAwait(false);
            IsBanned = false;
            return orderBook;
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOrderBookFailed, [Type, SymbolType, "MarketData"], exception);
        }

        return null;
    }
    /// <summary>
    /// Forwards a combined socket's status change, keeping the socket as sender.
    /// </summary>
    private void OnWebSocketStatusChanged(object? sender, ConnectionStatus status)
    {
        OnSocketStatusChanged?.Invoke(sender, status);
    }

    /// <summary>
    /// The third argument is true when either a proxy or a custom handler is in use.
    /// </summary>
    private MexcRestService CreateRestClient(string baseUrl)
    {
        var httpClient = HttpUtility.Create(_httpHandler, Proxy);
        var restService = new MexcRestService(httpClient, baseUrl, Proxy != null || _httpHandler != null);
        return restService;
    }

    /// <summary>
    /// Starts a background loop that refreshes server time every 20 seconds, keeping TimeSyncer
    /// samples current; a running loop is stopped first so only one exists.
    /// </summary>
    private async Task StartPingAsync()
    {
        if (_pingTask != null && !_pingTask.IsCompleted)
            await StopPingAsync().ConfigureAwait(false);
        _cancellation = new CancellationTokenSource();
        var ct = _cancellation.Token;

        _pingTask = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Cancellation during the delay ends the loop; cancellation noticed after
                    // GetServerTimeAsync ends it at the while check.
                    await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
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
    /// Cancels and disposes the token source, then waits at most one second for the loop before
    /// dropping the reference whether it finished or not.
    /// </summary>
    private async Task StopPingAsync()
    {
        if (_cancellation != null && !_cancellation.IsCancellationRequested)
        {
            _cancellation?.Cancel();
            _cancellation?.Dispose();
            _cancellation = null;
        }

        if (_pingTask == null) return;
        _ = await Task.WhenAny(_pingTask, Task.Delay(1000)).ConfigureAwait(false);
        _pingTask = null;
    }

    /// <summary>
    /// Rebuilds _browserSymbols from the web endpoint with a 120-second timeout. Entries are
    /// grouped by quote asset and a name is formed as base plus quote, so base BTC under quote USDT
    /// looks up BTCUSDT in spot storage; unmatched entries are skipped. Returns true on success,
    /// even with no data, and null on failure.
    /// </summary>
    private async Task<bool?> LoadBrowserSymbolsAsync()
    {
        if (_apiRestClient?.IsDisposed ?? true)
        {
            return null;
        }
        try
        {
            // Cleared first so entries from an earlier load never survive a reload.
            _browserSymbols.Clear();
            using var cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var exchangeInfo = await _webRestClient.SendPublicAsync<MexcRestResponse<MexcBrowserSymbols>>("/api/platform/spot/market-v2/web/symbolsV2", HttpMethod.Get, cancellationToken.Token).ConfigureAwait(false);
            if(exchangeInfo?.Data?.Symbols != null)
                foreach (var quoteAsset in exchangeInfo.Data.Symbols.Keys)
                {
                    if (exchangeInfo.Data.Symbols.TryGetValue(quoteAsset, out var symbolEntries))
                        foreach (var symbolEntry in symbolEntries)
                        {
                            var confirmedSymbol = Exchange.SymbolStorage[symbolEntry.BaseAsset + quoteAsset, SymbolType.Spot];
                            if (confirmedSymbol != null)
                                _browserSymbols.TryAdd(confirmedSymbol, symbolEntry);
                        }
                }

            return true;
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], exception);
        }

        return null;
    }

    /// <summary>
    /// Detaching before the disconnect means this provider stops forwarding that socket's status
    /// changes.
    /// </summary>
    private async Task DisposeWebSocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        if (unsubscribeStatusChanged)
            webSocket.StatusChanged -= OnWebSocketStatusChanged;

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    private Task DisposeCombinedWebSocketAsync(BaseWebSocketWrapper webSocket)
    {
        return DisposeWebSocketAsync(webSocket, true);
    }

    private Task DisposeWatchlistWebSocketAsync(BaseWebSocketWrapper webSocket)
    {
        return DisposeWebSocketAsync(webSocket, false);
    }

    private Task DisposeListingWebSocketAsync(BaseWebSocketWrapper webSocket)
    {
        return DisposeWebSocketAsync(webSocket, false);
    }

    /// <summary>
    /// Keeps one combined socket per symbol, found by OwnerHash. Each flag in the params is handled
    /// separately and already subscribed types are skipped; a new socket connects with all requests
    /// at once, an existing one receives them through Subscribe. Returns false only when not
    /// Connected.
    /// </summary>
    private Task<bool> SubscribeCombinedAsync(Symbol symbol, SubscriptionParams subscriptionParams, ExchangeWebSocket.OnMessageReceivedEventHandler messageReceivedEventHandler)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [subscriptionParams.Type, Type, SymbolType]);
            return Task.FromResult(false);
        }

        var isFirst = false;
        CombinedWebSocketWrapper? webSocket;
        var requests = new List<ISocketRequest>();

        using (_lock.EnterScope())
        {
            var symbolHash = symbol.GetHashCode();
            webSocket = _webSockets.Find(w => w.OwnerHash == symbolHash);

            if (webSocket == null)
            {
                webSocket = new CombinedWebSocketWrapper(symbolHash, periodicSubscription: MexcConsts.GetPeriodicPingArgs());
                // Only combined sockets forward their status through OnSocketStatusChanged.
                webSocket.StatusChanged += OnWebSocketStatusChanged;
                isFirst = true;
                _webSockets.Add(webSocket);
            }

            var types = subscriptionParams.Type.GetUniqueFlags();
            foreach (var type in types)
            {
                if (webSocket.IsSubscribed(type)) continue;

                var channel = GetChannelAlias(type, symbol);
                requests.Add(new MexcSpotSocketRequest("SUBSCRIPTION", [channel]));
            }

            if (isFirst)
            {
                webSocket.Connect(MexcConsts.SpotSocketUrl, requests, Proxy, messageReceivedEventHandler);
                return Task.FromResult(true);
            }

            webSocket.Subscribe(requests);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// The using declaration holds the lock for the whole method. Types for which IsUnsubscribed
    /// reports true get an unsubscription request; once no subscription remains, the socket is
    /// detached, disconnected, disposed and removed. Returns false only when the symbol has no
    /// combined socket.
    /// </summary>
    private bool UnsubscribeCombined(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        using var _ = _lock.EnterScope();
        var symbolHash = symbol.GetHashCode();
        var webSocket = _webSockets.Find(w => w.OwnerHash == symbolHash);
        if (webSocket == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, [symbol, subscriptionParams.Type]);
            return false;
        }

        var types = subscriptionParams.Type.GetUniqueFlags();
        foreach (var type in types)
        {
            if (!webSocket.IsUnsubscribed(type)) continue;

            var channel = GetChannelAlias(type, symbol);
            var request = new MexcSpotSocketRequest("UNSUBSCRIPTION", [channel]);
            webSocket.Unsubscribe(request);
        }

        if (webSocket.HasSubscription) return true;

        webSocket.StatusChanged -= OnWebSocketStatusChanged;
        webSocket.Disconnect();
        webSocket.Dispose();
        _webSockets.Remove(webSocket);

        return true;
    }

    private MexcSpotSocketRequest GetSocketRequest(string op, List<string> payload)
    {
        return new MexcSpotSocketRequest(op, payload);
    }

    /// <summary>
    /// Handles frames from listing sockets. Empty frames and frames starting with '[' or '{' are
    /// treated as JSON text and skipped. The first aggregated-deal frame for a stored symbol ends
    /// its listing subscription and writes a Trading copy of the symbol back to storage in Modify
    /// mode.
    /// </summary>
    private void ParsePublicDealsUpdate(ReadOnlySpan<byte> data)
    {
        try
        {
            if (data.Length == 0)
                return;
            var firstByte = data[0];
            if (firstByte is (byte)'[' or (byte)'{')
                return;

            var wrapper = PushDataV3ApiWrapper.Parser.ParseFrom(data);
            switch (wrapper.BodyCase)
            {
                case PushDataV3ApiWrapper.BodyOneofCase.PublicAggreDeals:
                {
                    var symbol = Exchange.SymbolStorage[wrapper.Symbol, SymbolType];
                    if (symbol == null) return;
                    UnsubscribeListing(symbol);
                    // The copy carries the mapped fields with only Status changed, and it is
                    // passed to storage instead of changing the stored instance.
                    var copySymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                    symbol.Map(copySymbol);
                    copySymbol.Status = TradeStatus.Trading;
                    Storage.AddRange([copySymbol], SymbolType, SymbolsStorageInsertMode.Modify);
                    break;
                }
            }
        }
        catch (Exception exception)
        {
            // Parse failures are logged with the frame decoded as UTF-8 and do not propagate to
            // the socket.
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), exception);
        }
    }

    /// <summary>
    /// Dispatches protobuf push frames from watchlist and combined sockets by body type: mini
    /// tickers, aggregated deals as individual ticks, and aggregated depth as order book updates.
    /// Frames for symbols missing from storage are dropped.
    /// </summary>
    private void ParseMarketUpdate(ReadOnlySpan<byte> data, long receivedAtMs)
    {
        try
        {
            if (data.Length == 0)
                return;
            var firstByte = data[0];
            if (firstByte is (byte)'[' or (byte)'{')
                return;

            var wrapper = PushDataV3ApiWrapper.Parser.ParseFrom(data);
            switch (wrapper.BodyCase)
            {
                case PushDataV3ApiWrapper.BodyOneofCase.PublicMiniTicker:
                {
                    var symbol = Exchange.SymbolStorage[wrapper.Symbol, SymbolType];
                    if (symbol == null) return;
                    var ticker = MexcProtobufFormatter.ConvertTicker(symbol, wrapper.PublicMiniTicker);
                    symbol.OnTickersUpdate(ticker);
                    break;
                }
                case PushDataV3ApiWrapper.BodyOneofCase.PublicAggreDeals:
                {
                    var symbol = Exchange.SymbolStorage[wrapper.Symbol, SymbolType];
                    if (symbol == null) return;
                    var ticks = MexcProtobufFormatter.ConvertTrades(symbol, wrapper.PublicAggreDeals);
                    foreach (var trade in ticks)
                    {
                        symbol.OnTickUpdate(trade);
                    }
                    break;
                }
                case PushDataV3ApiWrapper.BodyOneofCase.PublicAggreDepths:
                {
                    var symbol = Exchange.SymbolStorage[wrapper.Symbol, SymbolType];
                    if (symbol == null) return;

                    var depth = MexcProtobufFormatter.ConvertOrderBook(symbol, wrapper.PublicAggreDepths);
                    // ConvertOrderBook may return null, in which case the frame is skipped.
                    if (depth == null)
                        return;
                    symbol.OnOrderBookUpdate(depth);

                    if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
                    {
                        // Latency is local receive time corrected by the server offset, minus the
                        // server send time: received 10,000, offset 30, sent 9,950 gives 80 ms.
                        // Values that are not positive are ignored.
                        var ping = receivedAtMs + TimeSyncer.OffsetMs - wrapper.SendTime;
                        if (ping > 0)
                        {
                            PingHandler.AddMarketSample(symbol, ping);

                            // Once warmed up, a symbol's ping is pushed to the UI at most every
                            // 300 ms.
                            if (symbol.IsPingWarmedUp)
                            {
                                if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                                {
                                    TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                                    symbol.LastPingUIUpdate = receivedAtMs;
                                }
                            }
                            else
                            {
                                // Warm-up: the first sample only records its time and breaks out
                                // of the switch; a later sample arriving 5000 ms or more after
                                // that marks the symbol warmed up. Samples are still collected
                                // during warm-up.
                                if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                                {
                                    if (symbol.LastPingUIUpdate == 0)
                                    {
                                        symbol.LastPingUIUpdate = receivedAtMs;
                                        break;
                                    }

                                    symbol.IsPingWarmedUp = true;
                                }
                            }
                        }
                    }

                    break;
                }
            }
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), exception);
        }
    }

    /// <summary>
    /// Handler for combined sockets; their frames are parsed the same way as watchlist frames.
    /// </summary>
    private void OnCombinedMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        ParseMarketUpdate(data, receivedAtMs);
    }
    #endregion
}

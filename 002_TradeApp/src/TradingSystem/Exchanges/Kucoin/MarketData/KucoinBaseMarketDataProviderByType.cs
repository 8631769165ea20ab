/*
 * Runs one KuCoin market-data connection for a single symbol type and spreads symbol subscriptions
 * across pooled WebSocket wrappers. ConnectAsync builds a REST client, checks server time, fetches
 * a public socket token, loads symbols once, marks the provider Connected, then starts a periodic
 * REST poll and subscribes pre-trading symbols to the listing feed. Subscriptions go into three
 * wrapper pools that share one lock: watchlist tickers and listing trades are packed up to
 * MaxSymbolSubscribedCount per socket, while combined feeds get one socket per symbol. Incoming
 * frames are passed to overridable parse hooks. Klines are fetched as parallel chunks, retried
 * newest first and joined in date order.
 */
using EnumsNET;
using MessagePack;
using SpanJson;
using TradeApp.Core.Configuration.Contexts;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.MarketData;

/// <summary>
/// Token, server time, klines and message parsing come from virtual members whose base versions
/// return null, false or nothing. A derived type has to override them, or ConnectAsync stops at the
/// server-time check.
/// </summary>
internal class KucoinBaseMarketDataProviderByType : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// Wrappers carrying ticker (and, for futures, funding-rate) subscriptions. Each holds at most
    /// MaxSymbolSubscribedCount keys.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _watchlistWebSocketWrappers = [];
    /// <summary>
    /// One wrapper per symbol, matched by OwnerHash, carrying order book and other combined feeds.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _combinedWebSocketWrappers = [];
    /// <summary>
    /// Wrappers carrying trade-channel subscriptions for listing symbols.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> _listingWebSocketWrappers = [];
    /// <summary>
    /// Guards all three wrapper lists. Every add, remove, lookup and snapshot of them runs inside
    /// this lock.
    /// </summary>
    private readonly Lock _endPointsLock = new();
    /// <summary>
    /// Optional handler that CreateRestService passes to HttpUtility.Create. When it is set, the
    /// REST service is built with its third argument true.
    /// </summary>
    private readonly HttpMessageHandler? _socketMessageHandler;

    /// <summary>
    /// Passed to Connect for watchlist and listing wrappers only; combined wrappers are connected
    /// with 0.
    /// </summary>
    private readonly int _socketTcpKeepAliveDurationMs = 100;

    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private CancellationTokenSource? _pingPingTaskCancellationTokenSource;
    private Task? _pingPongTask;
    /// <summary>
    /// Set after the first successful symbol load, so later reconnects of this instance skip
    /// loading symbols through this provider.
    /// </summary>
    private bool _symbolsLoaded;
    private bool _isBanned;
    /// <summary>
    /// Set in ConnectAsync. The subscribe paths dereference it with !, so they assume a successful
    /// connect has already happened.
    /// </summary>
    private KucoinToken? _token;

    public KucoinBaseMarketDataProviderByType(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null)
    {
        Type = type;
        Exchange = exchange;
        Credential = null;

        _socketMessageHandler = handler;
    }

    #region Events

    public event EventHandler? OnConnect;
    public event EventHandler? OnDisconnect;
    public event EventHandler<ConnectionStatus>? OnStatusChanged;
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    #endregion

    #region Properties

    public IExchange Exchange { get; protected set; }

    /// <summary>
    /// Returns the exchange proxy only when the exchange routes everything through it
    /// (ProxyType.All); any other proxy type yields null, both for sockets and REST.
    /// </summary>
    public ExchangeProxy? Proxy
    {
        get
        {
            if (Exchange.ProxyType != ProxyType.All)
            {
                return null;
            }

            return Exchange.Proxy;
        }
    }

    public ExchangeCredential? Credential { get; set; }

    // ReSharper disable once MemberCanBePrivate.Global
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

    public ServerTimeSyncer TimeSyncer { get; } = new();

    // ReSharper disable once MemberCanBePrivate.Global
    public bool KlinesHasCloseState => false;

    /// <summary>
    /// Raises OnStatusChanged only on a real change; setting the same value again is silent.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _status;
        private set
        {
            if (value == _status)
            {
                return;
            }

            _status = value;
            OnStatusChanged?.Invoke(this, _status);
        }
    }

    /// <summary>
    /// Collapses the detailed status into three states: None, Disconnected and Disposed map to
    /// Disconnected, and the transitional states map to InProgress. Any other value, including
    /// Disabled, throws.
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

    public MarketDataProviderType Type { get; protected set; }

    // ReSharper disable once CollectionNeverQueried.Local
    public int MaxSymbolSubscribedCount => 100; // https://www.kucoin.com/docs-new/websocket-api/base-info/request-rate-limit

    public bool IsBanned
    {
        get => _isBanned;
        set => _isBanned = value;
    }

    public bool CacheSavingEnabled => true;

    public bool HasCombinedDepth => false;

    public string DefaultAsset => "USDT";

    /// <summary>
    /// Chosen by derived types. It decides which symbols this provider stores and which channel
    /// names are used, and funding-rate topics are only built for Future.
    /// </summary>
    protected virtual SymbolType SymbolType { get; }

    protected KucoinRestService? RestService { get; private set; }
    /// <summary>
    /// Base REST address handed to KucoinRestService. Derived types override it per market.
    /// </summary>
    protected virtual string DefaultBaseRESTUrl { get; } = string.Empty;
    /// <summary>
    /// Routes to the exchange's provider for another symbol type, which the two-argument
    /// KlineIntervalEquals relies on.
    /// </summary>
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    #endregion
    
    #region Time Frames
    // ReSharper disable once MemberCanBePrivate.Global
    public int StartDayTimeframe(Symbol symbol) => 0;

    public virtual int KlinesCountLimit(KlineIntervalType interval) => 1000;

    /// <summary>
    /// Non-spot types get an offset of 4 * 24 * 3600 = 345600; spot gets 0.
    /// </summary>
    public long StartWeekTimeframe(Symbol symbol) => SymbolType == SymbolType.Spot ? 0 : 4 * 24 * 3600;
    #endregion

    #region Connections

    /// <summary>
    /// Returns false at once when already Connected or Disabled. Every failure path sets
    /// Disconnected before returning false.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
        {
            return false;
        }

        Status = ConnectionStatus.Connecting;

        try
        {
            // Any previous REST client is disposed, so each connect attempt starts with a fresh
            // client using the current proxy settings.
            RestService?.Dispose();
            RestService = CreateRestService();

            // A null server time counts as no connectivity and aborts before any token or symbol
            // work.
            var time = await GetServerTimeAsync().ConfigureAwait(false);
            if (time == null)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // The token holds the socket servers and the token string that every wrapper Connect
            // call later appends to each endpoint.
            _token = await GetPublicTokenAsync().ConfigureAwait(false);
            if (_token == null)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // Symbols are loaded here only if neither the gRPC path nor an earlier connect of this
            // instance has loaded them.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_symbolsLoaded)
            {
                if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false))
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }

                _symbolsLoaded = true;
            }

            // Must be set before SubscribeListing below, because that method refuses to subscribe
            // unless Status is Connected.
            Status = ConnectionStatus.Connected;

            await StartPingPongAsync().ConfigureAwait(false);

            // ReSharper disable once PossibleNullReferenceException
            OnConnect?.Invoke(this, EventArgs.Empty);

            // Subscribes every stored pre-trading symbol of this type to the trade feed, so new
            // listings are watched from connect time.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));
            // Succeeds at once if the shared symbols manager is already Connected; otherwise it
            // makes one more symbol load attempt and returns that result.
            return TradingCore.SymbolsManager.State == ConnectionStatus.Connected ||
                   await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.MarketDataProviderConnectionError, [Type, SymbolType], exception);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
    }

    /// <summary>
    /// Returns false if already Disconnected. If any step throws, it logs, returns false and leaves
    /// Status at Disconnecting without raising OnDisconnect.
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        if (Status == ConnectionStatus.Disconnected)
        {
            return false;
        }

        Status = ConnectionStatus.Disconnecting;

        try
        {
            // The poll loop is stopped first, so no REST call runs against the client that is
            // disposed further down.
            await CancelPingPongTaskAsync().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // UnsubscribeAllAsync closed snapshots of the lists, so the lists themselves are
            // emptied here under the lock.
            lock (_endPointsLock)
            {
                _combinedWebSocketWrappers.Clear();
                _watchlistWebSocketWrappers.Clear();
                _listingWebSocketWrappers.Clear();
            }

            RestService?.Dispose();
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, [SymbolType, Type], exception);
            return false;
        }

        Status = ConnectionStatus.Disconnected;

        // ReSharper disable once PossibleNullReferenceException
        OnDisconnect?.Invoke(this, EventArgs.Empty);

        return true;
    }

    /// <summary>
    /// Disposal simply runs the full disconnect sequence.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
    }

    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
        // Lazy load by api
    }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
        // Lazy load by api
    }

    #endregion

    #region Subscribes

    /// <summary>
    /// Подписка к оновленю тикеров (watchlist)
    /// </summary>
    /// <param name="symbols">Символы, на которые нужно подписаться</param>
    /// <param name="includeFundingRate">Включить в подписку FundingRate</param>
    /// <param name="includeMarkPrice">Включить в подписку MarkPrice</param>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // Without a connection there is no token to build endpoints from, so the request is only
        // logged.
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Tickers, Type, SymbolType], null);
            return;
        }

        // Funding-rate topics apply only to futures, and asking for either funding rate or mark
        // price enables them.
        var withFundingRate = SymbolType == SymbolType.Future && (includeFundingRate || includeMarkPrice);

        // Sized for the worst case of two keys per symbol (ticker hash plus funding-rate key) per
        // socket batch.
        var newHashes = new List<int>(withFundingRate ? 2 * MaxSymbolSubscribedCount : MaxSymbolSubscribedCount);
        var newSymbolNames = new List<string>(MaxSymbolSubscribedCount);
        var newFundingRateSymbolNames = new List<string>(MaxSymbolSubscribedCount);

        using (_endPointsLock.EnterScope())
        {
            foreach (var symbol in symbols)
            {
                var hash = symbol.GetHashCode();
                var fundingRateHash = GetSubscriptionKey(symbol, SubscriptionType.FundingRate);

                // A symbol already known to some wrapper, by either key, stays on that wrapper
                // rather than joining a new batch.
                var current =
                    _watchlistWebSocketWrappers.Find(x =>
                        x.Contains(hash) ||
                        withFundingRate && x.Contains(fundingRateHash));

                if (current != null)
                {
                    var sendSymbolNames = new List<string>(1);
                    var sendFundingRateSymbolNames = new List<string>(1);

                    if (!current.IsSubscribed(hash))
                    {
                        sendSymbolNames.Add(symbol.Name);
                    }

                    if (withFundingRate && !current.IsSubscribed(fundingRateHash))
                    {
                        sendFundingRateSymbolNames.Add(symbol.Name);
                    }

                    // Only the missing parts are sent. If both are already subscribed, the lists
                    // are empty and GetTickersSocketRequests returns no requests.
                    current.Subscribe(GetTickersSocketRequests("subscribe", sendSymbolNames, sendFundingRateSymbolNames));
                    continue;
                }

                newHashes.Add(hash);
                newSymbolNames.Add(symbol.Name);

                if (withFundingRate)
                {
                    newHashes.Add(fundingRateHash);
                    newFundingRateSymbolNames.Add(symbol.Name);
                }

                // Batches are flushed by key count, not symbol count. With funding rates on, each
                // symbol adds 2 keys, so a full socket of 100 keys holds 50 symbols; without them
                // it holds 100 symbols.
                if (newHashes.Count < MaxSymbolSubscribedCount)
                {
                    continue;
                }

                var socketRequests = GetTickersSocketRequests("subscribe", newSymbolNames, newFundingRateSymbolNames);

                current = new WatchlistWebSocketWrapper(periodicSubscription: GetPingMessageArgs());

                _watchlistWebSocketWrappers.Add(current);

                // Each server endpoint gets the token as a query string. The wrapper receives the
                // whole list together with the batch's requests and keys.
                current.Connect(_token!.Servers.Select(s => s.Endpoint + "?token=" + _token!.Token + "&connectId=VAT").ToList(),
                    socketRequests, newHashes, Proxy, OnSocketReceiveAggregateData, _socketTcpKeepAliveDurationMs);

                // The batch lists are reused for the next socket, so they are cleared after
                // handing off.
                newHashes.Clear();
                newSymbolNames.Clear();
                newFundingRateSymbolNames.Clear();
            }

            // Leftover keys after the loop go to an already connected wrapper with enough free
            // room. If none has room, a new wrapper is opened.
            if (newHashes.Count > 0)
            {
                var socketRequests = GetTickersSocketRequests("subscribe", newSymbolNames, newFundingRateSymbolNames);

                var current = _watchlistWebSocketWrappers.Find(x =>
                    x.WebSocket is { Status: ConnectionStatus.Connected } &&
                    x.SubscriptionsCount + newHashes.Count <= MaxSymbolSubscribedCount);

                if (current == null)
                {
                    current = new WatchlistWebSocketWrapper(periodicSubscription: GetPingMessageArgs());

                    _watchlistWebSocketWrappers.Add(current);

                    current.Connect(_token!.Servers.Select(s => s.Endpoint + "?token=" + _token!.Token + "&connectId=VAT")
                        .ToList(), socketRequests, newHashes, Proxy, OnSocketReceiveAggregateData, _socketTcpKeepAliveDurationMs);
                }
                else
                {
                    // ToArray forces IsSubscribed to be called for each leftover key on the chosen
                    // wrapper; the array itself is thrown away.
                    var _ = newHashes.Select(x => current.IsSubscribed(x)).ToArray();

                    current.Subscribe(socketRequests);
                }
            }
        }
    }

    /// <summary>
    /// Builds the periodic ping message that each wrapper sends on its own schedule, serialized
    /// once per wrapper.
    /// </summary>
    private static PeriodicSocketSubscriptionArgs GetPingMessageArgs() => new(
        JsonSerializer.Generic.Utf16.Serialize(new KucoinSocketRequest("ping", null)),
        15);

    /// <summary>
    /// Отписка от оновленія тикеров (watchlist)
    /// </summary>
    /// <param name="symbols">Символы, на которые нужно подписаться</param>
    /// <param name="includeFundingRate">Включить в подписку FundingRate</param>
    /// <param name="includeMarkPrice">Включить в подписку MarkPrice</param>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        using (_endPointsLock.EnterScope())
        {
            // Uses the same futures-only funding-rate rule as SubscribeWatchlist, so the keys that
            // get checked match the ones that were created.
            var withFundingRate = SymbolType == SymbolType.Future && (includeFundingRate || includeMarkPrice);

            // Names are grouped per wrapper, so each socket gets at most one ticker unsubscribe
            // and one funding-rate unsubscribe request.
            var symbolNameByWebSocket = new Dictionary<WatchlistWebSocketWrapper, List<string>>(_watchlistWebSocketWrappers.Count);

            var fundingRateSymbolNameByWebSocket = new Dictionary<WatchlistWebSocketWrapper, List<string>>(_watchlistWebSocketWrappers.Count);

            foreach (var symbol in symbols)
            {
                var hash = symbol.GetHashCode();
                var fundingRateHash = GetSubscriptionKey(symbol, SubscriptionType.FundingRate);

                foreach (var webSocket in _watchlistWebSocketWrappers)
                {
                    // A key counts for removal only if the wrapper holds it and IsUnsubscribed
                    // reports true for it.
                    var isSymbol = webSocket.Contains(hash) && webSocket.IsUnsubscribed(hash);
                    var isFundingRate = withFundingRate && webSocket.Contains(fundingRateHash) && webSocket.IsUnsubscribed(fundingRateHash);

                    if (isSymbol)
                    {
                        AddSymbolName(symbolNameByWebSocket, webSocket, symbol.Name);
                    }

                    if (isFundingRate)
                    {
                        AddSymbolName(fundingRateSymbolNameByWebSocket, webSocket, symbol.Name);
                    }
                }
            }

            // A wrapper may appear in one map or both. Distinct makes sure each wrapper is
            // processed once.
            foreach (var webSocket in symbolNameByWebSocket.Keys.Concat(fundingRateSymbolNameByWebSocket.Keys).Distinct())
            {
                var symbolNames = symbolNameByWebSocket.GetValueOrDefault(webSocket) ?? [];
                var fundingRateSymbolNames = fundingRateSymbolNameByWebSocket.GetValueOrDefault(webSocket) ?? [];

                foreach (var request in GetTickersSocketRequests("unsubscribe", symbolNames, fundingRateSymbolNames))
                {
                    webSocket.Unsubscribe(request);
                }

                // Wrappers left with no subscriptions are disconnected, removed from the pool and
                // disposed, in that order.
                if (webSocket.SubscriptionsCount != 0)
                {
                    continue;
                }

                webSocket.Disconnect();

                _watchlistWebSocketWrappers.Remove(webSocket);

                webSocket.Dispose();
            }
        }
    }

    /// <summary>
    /// Get-or-create helper that adds a symbol name to the wrapper's list in the map.
    /// </summary>
    private static void AddSymbolName(Dictionary<WatchlistWebSocketWrapper, List<string>> symbolNameByWebSocket,
        WatchlistWebSocketWrapper webSocket, string symbolName)
    {
        if (!symbolNameByWebSocket.TryGetValue(webSocket, out var list))
        {
            list = new List<string>();
            symbolNameByWebSocket.Add(webSocket, list);
        }

        list.Add(symbolName);
    }

    /// <summary>
    /// Mixes the subscription type into the symbol hash. This keeps a symbol's funding-rate key
    /// apart from its plain ticker hash inside the same wrapper.
    /// </summary>
    private static int GetSubscriptionKey(Symbol symbol, SubscriptionType type) =>
        HashCode.Combine(symbol.GetHashCode(), type);

    private KucoinSocketRequest CreateRequest(string action, string topic) => new(action, topic, false);

    /// <summary>
    /// Builds up to two requests: one ticker topic and, for futures only, one funding-rate topic.
    /// Each topic is the channel name, a colon and the comma-joined symbol names, e.g.
    /// "channel:A,B". Empty name lists produce no request.
    /// </summary>
    private List<ISocketRequest> GetTickersSocketRequests(string action, IReadOnlyCollection<string> symbolNames,
        IReadOnlyCollection<string> fundingRateSymbolNames)
    {
        var requests = new List<ISocketRequest>(2);

        if (symbolNames.Count > 0)
        {
            requests.Add(CreateRequest(action,
                $"{KucoinMarketDataProviderHelper.GetSubscriptionChannel(SymbolType, SubscriptionType.Tickers)}:{string.Join(',', symbolNames)}"));
        }

        if (SymbolType == SymbolType.Future && fundingRateSymbolNames.Count > 0)
        {
            requests.Add(CreateRequest(action,
                $"{KucoinMarketDataProviderHelper.GetSubscriptionChannel(SymbolType, SubscriptionType.FundingRate)}:{string.Join(',', fundingRateSymbolNames)}"));
        }

        return requests;
    }

    /// <summary>
    /// Order book processing is restarted only when this call adds a new order book feed or the
    /// book is not already processing.
    /// </summary>
    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var types = subscriptionParams.Type;
        var isOrderBookUpdate = types.HasAnyFlags(SubscriptionType.OrderBook);

        if (isOrderBookUpdate)
        {
            // If this symbol's combined wrapper already carries OrderBook, the request is not
            // treated as a new order book feed.
            using (_endPointsLock.EnterScope())
            {
                foreach (var webSocket in _combinedWebSocketWrappers)
                {
                    if (webSocket.OwnerHash == symbol.GetHashCode() && webSocket.Contains(SubscriptionType.OrderBook))
                    {
                        isOrderBookUpdate = false;
                        break;
                    }
                }
            }
        }

        var result = await CreateCombinedWebSocketAsync(symbol, subscriptionParams, OnSocketReceiveAggregateData)
            .ConfigureAwait(false);

        // Runs whether or not socket creation succeeded, since result is not checked here.
        if (isOrderBookUpdate || !symbol.OrderBook.IsProcessing)
        {
            symbol.OrderBook.StartProcess();
        }

        return result;
    }

    /// <summary>
    /// The unsubscribe itself runs synchronously. The order book is then stopped under the lock,
    /// and the result is wrapped in a completed task.
    /// </summary>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var result = UnsubscribeFromCombinedWebsocketAsync(symbol, subscriptionParams);

        lock (_endPointsLock)
        {
            BaseRootMarketDataProvider.StopOrderbook(_combinedWebSocketWrappers, symbol, subscriptionParams.Type);
        }

        return Task.FromResult(result);
    }

    public void SubscribeListing(List<Symbol> symbols)
    {
        // The log message uses SubscriptionType.Trades because listing symbols are watched through
        // the trade channel.
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Trades, Type, SymbolType], null);
            return;
        }

        // Each entry pairs a symbol hash (for the wrapper's key set) with its name (for the topic
        // string).
        var newHashes = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);

        lock (_endPointsLock)
        {
            foreach (var symbol in symbols)
            {
                var hash = symbol.GetHashCode();

                var current = _listingWebSocketWrappers.Find(x => x.Contains(hash));

                // Symbols already subscribed on some listing wrapper are skipped, so repeated
                // calls add no duplicates.
                if (current != null && current.IsSubscribed(hash))
                {
                    continue;
                }

                var arg = new WatchlistSocketSubscriptionArgs(hash, symbol.Name);

                newHashes.Add(arg);

                // A full batch is flushed only when it reaches exactly MaxSymbolSubscribedCount
                // entries, since entries are added one at a time.
                if (newHashes.Count != MaxSymbolSubscribedCount)
                {
                    continue;
                }

                var socketRequests = new List<ISocketRequest>
                {
                    new KucoinSocketRequest("subscribe",
                        KucoinMarketDataProviderHelper.GetSubscriptionChannel(SymbolType, SubscriptionType.Trades) + ":" +
                        string.Join(',', newHashes.Select(x => x.Args)))
                };

                current = new ListingWebSocketWrapper(periodicSubscription: GetPingMessageArgs());

                _listingWebSocketWrappers.Add(current);

                current.Connect(
                    _token!.Servers.Select(s => s.Endpoint + "?token=" + _token!.Token + "&connectId=VAT").ToList(),
                    socketRequests, newHashes.Select(x => x.SymbolHash).ToList(), Proxy,
                    OnSocketReceiveListing, _socketTcpKeepAliveDurationMs);

                newHashes.Clear();
            }

            if (newHashes.Count > 0)
            {
                var socketRequests = new List<ISocketRequest>
                {
                    new KucoinSocketRequest("subscribe",
                        KucoinMarketDataProviderHelper.GetSubscriptionChannel(SymbolType, SubscriptionType.Trades) + ":" +
                        string.Join(',', newHashes.Select(x => x.Args)))
                };

                // Unlike the watchlist path, a wrapper that is still Connecting also counts as a
                // target for the remainder, as long as it has room.
                var current = _listingWebSocketWrappers.Find(x =>
                    x.WebSocket is { Status: ConnectionStatus.Connected or ConnectionStatus.Connecting } &&
                    x.SubscriptionsCount + newHashes.Count <= MaxSymbolSubscribedCount);

                if (current == null)
                {
                    current = new ListingWebSocketWrapper(periodicSubscription: GetPingMessageArgs());

                    _listingWebSocketWrappers.Add(current);

                    current.Connect(_token!.Servers.Select(s => s.Endpoint + "?token=" + _token!.Token + "&connectId=VAT")
                            .ToList(), socketRequests, newHashes.Select(x => x.SymbolHash).ToList(), Proxy,
                        OnSocketReceiveListing, _socketTcpKeepAliveDurationMs);
                }
                else
                {
                    // As in SubscribeWatchlist, IsSubscribed is called for each hash on the reused
                    // wrapper and the resulting array is discarded.
                    var _ = newHashes.Select(x => current.IsSubscribed(x.SymbolHash)).ToArray();

                    current.Subscribe(socketRequests);
                }
            }
        }
    }

    /// <summary>
    /// Acts only on the first wrapper that contains the symbol's hash. If that wrapper's
    /// IsUnsubscribed returns false, nothing is sent.
    /// </summary>
    public void UnsubscribeListing(Symbol symbol)
    {
        lock (_endPointsLock)
        {
            var symbolNameByWebSocket = new Dictionary<ListingWebSocketWrapper, List<string>>(_listingWebSocketWrappers.Count);

            var hash = symbol.GetHashCode();

            foreach (var webSocket in _listingWebSocketWrappers)
            {
                if (!webSocket.Contains(hash))
                {
                    continue;
                }

                if (!webSocket.IsUnsubscribed(hash))
                {
                    break;
                }

                if (!symbolNameByWebSocket.TryGetValue(webSocket, out var list))
                {
                    list = new List<string>(MaxSymbolSubscribedCount);
                    symbolNameByWebSocket.Add(webSocket, list);
                }

                list.Add(symbol.Name);
                break;
            }

            foreach (var pair in symbolNameByWebSocket)
            {
                var request = new KucoinSocketRequest("unsubscribe",
                    KucoinMarketDataProviderHelper.GetSubscriptionChannel(SymbolType, SubscriptionType.Trades) + ":" +
                    string.Join(',', pair.Value));

                pair.Key.Unsubscribe(request);

                // A listing socket left with no subscriptions is disconnected, removed from the
                // pool and disposed.
                if (pair.Key.SubscriptionsCount != 0)
                {
                    continue;
                }

                pair.Key.Disconnect();

                _listingWebSocketWrappers.Remove(pair.Key);

                pair.Key.Dispose();
            }
        }
    }

    #endregion

    #region OrderBook

    /// <summary>
    /// Base provider offers no snapshots or resubscription; the three members below return
    /// completed false or null results.
    /// </summary>
    public virtual Task<bool> RequestOrderBookSnapshot(Symbol symbol) => Task.FromResult(false);

    public Task<bool> ResubscribeOrderBookAsync(SymbolType type) => Task.FromResult(false);

    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol) => Task.FromResult(false);

    public List<DomDepthInfo>? GetDomDepthInfos(SymbolType type)
    {
        // Have no depth info here
        return null;
    }

    public List<string>? GetDomDepthDescriptions(SymbolType type)
    {
        // Have no depth info here
        return null;
    }

    public DomDepthInfo? GetDomDepthInfo(Symbol symbol)
    {
        // Have no depth info here
        return null;
    }

    #endregion

    #region Symbols

    /// <summary>
    /// Matches by ServerHashCode rather than by reference, so symbol instances from another source
    /// can remove the stored ones. The cost is stored count × remove-list count.
    /// </summary>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        var symbols = Storage.GetSymbols();
        for (var index = 0; index < symbols.Length; index++)
        {
            var symbol = symbols[index];
            if (removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode)))
            {
                Storage.Remove(symbol);
            }
        }
    }

    public OrderBook CreateOrderBook(Symbol symbol) => new KucoinOrderBook(symbol);

    /// <summary>
    /// The symbolType argument is not used for filtering. Only symbols whose Type equals this
    /// provider's SymbolType are added.
    /// </summary>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        // First pass counts matching symbols so the array passed to AddRange is sized exactly; an
        // empty match returns before touching storage.
        var count = 0;

        foreach (var symbol in addList)
        {
            if (symbol.Type == SymbolType)
            {
                count++;
            }
        }

        if (count == 0)
        {
            return;
        }

        var add = new Symbol[count];

        count = 0;
        for (var index = 0; index < addList.Count; index++)
        {
            var symbol = addList[index];

            if (symbol.Type != SymbolType)
            {
                continue;
            }

            // A fresh Symbol is created for this exchange, filled from the incoming one by Map,
            // and bound to this provider by Initialize.
            var newSymbol = new Symbol(symbol.Name, Exchange.Type, symbol.Type);

            symbol.Map(newSymbol);

            newSymbol.Initialize(this);

            add[count++] = newSymbol;
        }

        Storage.AddRange(add, SymbolType, insertMode);
    }

    #endregion

    #region Klines/Ticks

    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame) =>
        this[type].KlineIntervalEquals(klineInterval, timeFrame);

    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame) => klineInterval == timeFrame;

    public virtual Task<Tick[]?> RequestTicks(Symbol symbol, CancellationToken? cancellationToken) => Task.FromResult<Tick[]?>(null);

    /// <summary>
    /// Splits [start, end) into chunks of KlinesCountLimit candles each and loads all chunks in
    /// parallel. Chunks are then awaited newest first with retries, and the result is assembled
    /// oldest first. While banned, it returns an empty KlineData with no interval set.
    /// </summary>
    public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        // Запрет на обновление свечей
        if (IsBanned)
        {
            return new KlineData();
        }

        var token = cancellationToken ?? CancellationToken.None;
        token.ThrowIfCancellationRequested();

        // Параметры
        var klineTimestampValue = (long)intervalType * KlinesCountLimit(intervalType) * 1000L;

        // With that span, a range of 150,000,000 ms gives ceil(2.5) = 3 chunks. An empty or
        // reversed range gives 0 and returns no klines.
        var loadDataCount = (int)Math.Ceiling((decimal)(end - start) / klineTimestampValue);
        if (loadDataCount <= 0)
        {
            return new KlineData { IntervalType = intervalType };
        }

        var loadTasks = new TaskCompletionSource<Kline[]?>[loadDataCount];
        for (var i = 0; i < loadDataCount; i++)
        {
            // Continuations run asynchronously, so completing a source from a worker task does not
            // run the awaiting loop on that worker.
            loadTasks[i] = new TaskCompletionSource<Kline[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        var klines = new List<Kline>(4096);

        var delayTimes = 10;

        var klineByDateByOrder = new Kline[loadDataCount][];

        for (var i = 0; i < loadDataCount; i++)
        {
            // The loop index is copied so each lambda keeps its own chunk number.
            var order = i;
            var orderStart = start + klineTimestampValue * order;
            var orderEnd = Math.Min(end, orderStart + klineTimestampValue);

            // Fire-and-forget loads. Any failure becomes a null result, and a cancellation caused
            // by the caller's token becomes a cancelled source, so the await below never hangs.
            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await GetKlineData(symbol, intervalType, orderStart, orderEnd, token).ConfigureAwait(false);
                    loadTasks[order].TrySetResult(result);
                }
                catch (OperationCanceledException)
                {
                    if (token.IsCancellationRequested)
                    {
                        loadTasks[order].TrySetCanceled(token);
                    }
                    else
                    {
                        loadTasks[order].TrySetResult(null);
                    }
                }
                catch
                {
                    loadTasks[order].TrySetResult(null);
                }
            });
        }

        try
        {
            // Walks from the newest chunk back to the oldest, so asyncUpdateKlines gets the most
            // recent candles first.
            for (var number = loadDataCount - 1; number >= 0; number--)
            {
                token.ThrowIfCancellationRequested();

                var klineByOrder = await loadTasks[number].Task.ConfigureAwait(false);

                // Retries a null chunk up to 10 times with delays of 100, 200, … 1000 ms (5.5 s
                // total), stopping early if a ban is set.
                for (var delay = 0; klineByOrder == null && delay < delayTimes && !IsBanned;)
                {
                    token.ThrowIfCancellationRequested();

                    await Task.Delay(100 * ++delay, token).ConfigureAwait(false);

                    // The same bounds the worker used are recomputed from the chunk number for the
                    // retry.
                    var startByOrder = start + klineTimestampValue * number;
                    var endByOrder = Math.Min(end, startByOrder + klineTimestampValue);

                    klineByOrder = await GetKlineData(symbol, intervalType, startByOrder, endByOrder, token).ConfigureAwait(false);
                }

                if (klineByOrder != null)
                {
                    klineByDateByOrder[number] = klineByOrder;
                    asyncUpdateKlines?.Invoke(klineByOrder, false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // ignored
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, exception);
        }
        finally
        {
            // Joins chunks in ascending chunk order, so the list is in date order no matter which
            // chunks failed or their arrival order.
            for (var index = 0; index < loadDataCount; index++)
            {
                if (klineByDateByOrder[index] != null)
                {
                    klines.AddRange(klineByDateByOrder[index]);
                }
            }
        }

        return new KlineData { Klines = klines, IntervalType = intervalType };
    }

    #endregion

    #region Protected

    /// <summary>
    /// Overridable hooks whose base versions return null or do nothing. Connect, kline loading and
    /// message parsing depend on derived overrides.
    /// </summary>
    public virtual Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null) =>
        Task.FromResult<List<Symbol>?>(null);

    protected virtual Task<Kline[]?> GetKlineData(Symbol symbol, KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken) => Task.FromResult<Kline[]?>(null);

    protected virtual Task<KucoinToken?> GetPublicTokenAsync() => Task.FromResult<KucoinToken?>(null);

    protected virtual Task<long?> GetServerTimeAsync() => Task.FromResult<long?>(null);

    protected virtual void ProcessAggregateMessage(ReadOnlySpan<byte> data, long receivedAtMs)
    {
    }

    protected virtual void ProcessListingMessage(ReadOnlySpan<byte> data)
    {
    }

    #endregion

    #region Private

    /// <summary>
    /// A still-running loop is cancelled first, so at most one poll loop exists per provider.
    /// </summary>
    private async Task StartPingPongAsync()
    {
        if (_pingPongTask is { IsCompleted: false })
        {
            await CancelPingPongTaskAsync().ConfigureAwait(false);
        }

        _pingPingTaskCancellationTokenSource = new();

        var cancellationToken = _pingPingTaskCancellationTokenSource.Token;

        _pingPongTask = Task.Run(async () =>
        {
            // Calls GetServerTimeAsync every 20 seconds until cancelled; the returned time is
            // ignored.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // Generated when program closes
                    break;
                }

                _ = await GetServerTimeAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Cancels and disposes the token source, then waits for the loop to finish but gives up after
    /// 1000 ms.
    /// </summary>
    private async Task CancelPingPongTaskAsync()
    {
        if (_pingPingTaskCancellationTokenSource != null && !_pingPingTaskCancellationTokenSource.IsCancellationRequested)
        {
            await _pingPingTaskCancellationTokenSource.CancelAsync().ConfigureAwait(false);
            _pingPingTaskCancellationTokenSource?.Dispose();
            _pingPingTaskCancellationTokenSource = null;
        }

        if (_pingPongTask != null)
        {
            _ = await Task.WhenAny(_pingPongTask, Task.Delay(1000)).ConfigureAwait(false);
            _pingPongTask = null;
        }
    }

    /// <summary>
    /// Создает вебсокет для обработки изменения
    /// </summary>
    private Task<bool> CreateCombinedWebSocketAsync(Symbol symbol, SubscriptionParams subscriptionParams, ExchangeWebSocket.OnMessageReceivedEventHandler
        callback)
    {
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, [subscriptionParams.Type, Type, SymbolType], null);
            return Task.FromResult(false);
        }

        var isConnect = false;

        CombinedWebSocketWrapper? current;

        var socketRequests = new List<ISocketRequest>();

        using (_endPointsLock.EnterScope())
        {
            var hash = symbol.GetHashCode();

            current = _combinedWebSocketWrappers.Find(item => item.OwnerHash == hash);

            if (current == null)
            {
                current = new CombinedWebSocketWrapper(hash, periodicSubscription: GetPingMessageArgs());
                // New combined wrappers forward their socket status through OnSocketStatusChanged.
                // This handler is detached again before disposal.
                current.StatusChanged += CurrentOnStatusChanged;

                isConnect = true;

                _combinedWebSocketWrappers.Add(current);
            }

            foreach (var type in subscriptionParams.Type.GetUniqueFlags())
            {
                if (current.IsSubscribed(type))
                {
                    continue;
                }

                socketRequests.Add(new KucoinSocketRequest("subscribe",
                    KucoinMarketDataProviderHelper.GetSubscriptionChannel(SymbolType, type) + ":" + symbol.Name));
            }

            if (isConnect)
            {
                current.Connect(_token!.Servers.Select(s => s.Endpoint + "?token=" + _token!.Token + "&connectId=VAT")
                    .ToList(), socketRequests, Proxy, callback, 0);
            }
            else
            {
                current.Subscribe(socketRequests);
            }
        }

        // Always reports true once a connect or subscribe was issued; only a missing connection
        // yields false.
        return Task.FromResult(true);
    }

    /// <summary>
    /// Sends one unsubscribe per flag for which the wrapper's IsUnsubscribed returns true. Once no
    /// subscription is left, the status handler is detached and the wrapper is closed, disposed and
    /// dropped from the pool.
    /// </summary>
    private bool UnsubscribeFromCombinedWebsocketAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        using var __ = _endPointsLock.EnterScope();

        var hash = symbol.GetHashCode();

        var current = _combinedWebSocketWrappers.Find(item => item.OwnerHash == hash);

        if (current == null)
        {
            // No wrapper for this symbol means nothing was subscribed; the call is logged and
            // returns false.
            LogManager.Logging(AppNotification.SubscriptionNotExist, [symbol, subscriptionParams.Type], null);
            return false;
        }

        foreach (var type in subscriptionParams.Type.GetUniqueFlags())
        {
            if (!current.IsUnsubscribed(type))
            {
                continue;
            }

            current.Unsubscribe(new KucoinSocketRequest("unsubscribe",
                KucoinMarketDataProviderHelper.GetSubscriptionChannel(SymbolType, type) + ":" + symbol.Name));

            if (current.HasSubscription)
            {
                continue;
            }

            current.StatusChanged -= CurrentOnStatusChanged;
            current.Disconnect();
            current.Dispose();

            _combinedWebSocketWrappers.Remove(current);
        }

        return true;
    }

    private void CurrentOnStatusChanged(object? sender, ConnectionStatus e)
    {
        OnSocketStatusChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// Создает клиента для запроса Rest API
    /// </summary>
    private KucoinRestService? CreateRestService()
    {
        try
        {
            // Uses the proxy only under ProxyType.All. The third argument is true whenever a proxy
            // or a custom handler is in use.
            return new KucoinRestService(
                HttpUtility.Create(_socketMessageHandler, Proxy), DefaultBaseRESTUrl,
                Proxy != null || _socketMessageHandler != null);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Takes the wrapper snapshots under the lock, then closes every socket in parallel outside it,
    /// so the async disconnects never run while the lock is held.
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        List<BaseWebSocketWrapper> combined;
        List<BaseWebSocketWrapper> watchlist;
        List<BaseWebSocketWrapper> listing;

        lock (_endPointsLock)
        {
            combined = new List<BaseWebSocketWrapper>(_combinedWebSocketWrappers);
            watchlist = new List<BaseWebSocketWrapper>(_watchlistWebSocketWrappers);
            listing = new List<BaseWebSocketWrapper>(_listingWebSocketWrappers);
        }

        // Only combined wrappers have their StatusChanged handler detached; watchlist and listing
        // wrappers never had it attached here.
        await Task.WhenAll(
            combined.Select(UnsubscribeAllWebSocketAsync)
                .Concat(watchlist.Select(UnsubscribeAllWebSocketCombinedWithoutEventAsync))
                .Concat(listing.Select(UnsubscribeAllWebSocketListingWithoutEventAsync)).ToList()).ConfigureAwait(false);

        return false;
    }

    /// <summary>
    /// Отменяет подписку на все запросы данных
    /// </summary>
    private Task UnsubscribeAllWebSocketAsync(BaseWebSocketWrapper webSocket) => UnsubscribeWebSocketAsync(webSocket, true);

    /// <summary>
    /// Отменяет подписку на все запросы данных
    /// </summary>
    private Task UnsubscribeAllWebSocketCombinedWithoutEventAsync(BaseWebSocketWrapper webSocket) => UnsubscribeWebSocketAsync(webSocket);

    /// <summary>
    /// Отменяет подписку на все запросы данных
    /// </summary>
    private Task UnsubscribeAllWebSocketListingWithoutEventAsync(BaseWebSocketWrapper webSocket) => UnsubscribeWebSocketAsync(webSocket);

    /// <summary>
    /// Detaches the status relay when asked to, then awaits the socket close before disposing the
    /// wrapper.
    /// </summary>
    private async Task UnsubscribeWebSocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged = false)
    {
        if (unsubscribeStatusChanged)
        {
            webSocket.StatusChanged -= CurrentOnStatusChanged;
        }

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    /// <summary>
    /// Socket callback shared by watchlist and combined wrappers; it forwards raw bytes and receive
    /// time to the overridable parser.
    /// </summary>
    private void OnSocketReceiveAggregateData(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
        => ProcessAggregateMessage(data, receivedAtMs);

    /// <summary>
    /// Listing socket callback; the receive timestamp is dropped because the listing parser takes
    /// only the data.
    /// </summary>
    private void OnSocketReceiveListing(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
        => ProcessListingMessage(data);

    #endregion
}

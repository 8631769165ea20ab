/*
 * Implements a Coinbase market-data provider for one SymbolType. It combines a REST service
 * (symbols, candles, trades, server time) with pooled websocket wrappers for tickers, listing
 * trades and per-symbol combined order-book streams. ConnectAsync must succeed before any
 * subscribe call does work: it builds the REST service, samples server time, loads symbols if
 * needed, starts a 20-second server-time loop feeding TimeSyncer, and subscribes pre-trading
 * symbols for listing detection. Watchlist and listing symbols are packed up to
 * MaxSymbolSubscribedCount per socket, while combined subscriptions get one socket per symbol
 * hash. Stream lists and routing maps are guarded by _sync, and every incoming message is
 * dispatched by channel in ProcessSocketMessage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Coinbase.MarketData;

internal partial class CoinbaseBaseMarketDataProviderByType : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// Parsed once and filled with the product name through string.Format on each request.
    /// </summary>
    private static readonly CompositeFormat KlinesPath = CompositeFormat.Parse("/api/v3/brokerage/market/products/{0}/candles");
    private static readonly CompositeFormat TickerPath = CompositeFormat.Parse("/api/v3/brokerage/market/products/{0}/ticker");

    /// <summary>
    /// Routing map from product key (WebSocketName or Name) to all Symbol objects sharing it.
    /// Lookups are ordinal and case-sensitive. Values are whole arrays that get replaced, never
    /// edited in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, Symbol[]> _watchlistSymbolsBuffer = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Symbol[]> _listingSymbolsBuffer = new(StringComparer.Ordinal);
    /// <summary>
    /// Each watchlist wrapper tracks its subscribed symbols by GetHashCode. A wrapper with zero
    /// subscriptions is closed and removed from the list.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _watchlistStreams = [];
    /// <summary>
    /// Holds one CombinedWebSocketWrapper per symbol, found by OwnerHash equal to the symbol's hash
    /// code.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _orderBookStreams = [];
    private readonly List<ListingWebSocketWrapper> _listingStreams = [];
    /// <summary>
    /// Guards the three stream lists and the read-modify-write steps on both routing maps.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Attaches an order-book sequencing state to a combined socket without keeping the socket
    /// alive. The entry is created on that socket's first message.
    /// </summary>
    private readonly ConditionalWeakTable<ExchangeWebSocket, CoinbaseOrderBookStream> _orderBookMessageStates = new();
    /// <summary>
    /// Optional HTTP handler given to HttpUtility.Create. When it is set, the REST service is built
    /// as if a proxy were present.
    /// </summary>
    private readonly HttpMessageHandler? _testHandler;
    private ConnectionStatus _connectionStatus = ConnectionStatus.Disconnected;
    private CancellationTokenSource? _orderBookSnapshotCts;
    private Task? _orderBookSnapshotRequestTask;
    /// <summary>
    /// Set after the first successful symbol load, so later reconnects skip that load.
    /// </summary>
    private bool _symbolsWarmedUp;

    public CoinbaseBaseMarketDataProviderByType(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null)
    {
        Type = type;
        Exchange = exchange;
        Credential = null;
        _testHandler = handler;
    }

    public event EventHandler? OnConnect;
    public event EventHandler? OnDisconnect;
    public event EventHandler<ConnectionStatus>? OnStatusChanged;
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    /// <summary>
    /// RequestCoinbaseServerTime feeds clock-offset samples into TimeSyncer, and the order-book
    /// handler reads OffsetMs from it for ping estimates.
    /// </summary>
    public ServerTimeSyncer TimeSyncer { get; } = new();

    public IExchange Exchange { get; protected set; }
    /// <summary>
    /// Market data uses the exchange proxy only when ProxyType is All.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;

    public ExchangeCredential? Credential { get; set; }

    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

    public bool KlinesHasCloseState => false;

    /// <summary>
    /// The setter raises OnStatusChanged only when the value actually changes.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _connectionStatus;
        private set
        {
            if (value == _connectionStatus) return;

            _connectionStatus = value;
            OnStatusChanged?.Invoke(this, _connectionStatus);
        }
    }

    /// <summary>
    /// Any status without an arm here, for example ConnectionStatus.Disabled, throws
    /// InvalidOperationException.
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

    /// <summary>
    /// Serves both as the batch size for one subscribe request and as the per-socket cap on symbols
    /// for watchlist and listing sockets.
    /// </summary>
    public int MaxSymbolSubscribedCount => 100;

    public bool IsBanned { get; set; } = false;

    public bool CacheSavingEnabled => true;

    public bool HasCombinedDepth => false;

    public virtual string DefaultAsset => "USDT";

    /// <summary>
    /// Derived providers choose the market. GetSymbolsInfoAsync accepts only Spot and Future and
    /// throws for anything else.
    /// </summary>
    protected virtual SymbolType SymbolType { get; }

    /// <summary>
    /// Null until ConnectAsync runs. REST callers guard with RestService?.IsDisposed ?? true before
    /// using it.
    /// </summary>
    protected CoinbaseRestService RestService { get; private set; } = null!;
    protected string DefaultBaseRESTUrl => CoinbaseConsts.DefaultBaseRESTUrl;
    protected virtual string SocketURL => CoinbaseConsts.SocketURL;

    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    public int StartDayTimeframe(Symbol symbol)
    {
        return 0;
    }

    public long StartWeekTimeframe(Symbol symbol)
    {
        return 345600;
    }

    /// <summary>
    /// Candles requested per call. RequestKlines also uses this value to size each time window.
    /// </summary>
    public int KlinesCountLimit(KlineIntervalType interval) => 300;

    /// <summary>
    /// Returns false without doing anything when already Connected or Disabled. Any failure along
    /// the way leaves Status as Disconnected.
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
            // The previous REST service is disposed so a reconnect picks up the current proxy and
            // handler.
            RestService?.Dispose();
            RestService = CreateRestService();
            // The server-time call doubles as a connectivity probe and provides the first
            // TimeSyncer sample. No answer aborts the connect.
            var serverTime = await RequestCoinbaseServerTime().ConfigureAwait(false);
            if (!serverTime.HasValue)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // The symbol load is skipped when symbols already came over gRPC or were loaded on an
            // earlier connect.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_symbolsWarmedUp)
            {
                var symbolsLoaded = await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource)
                    .ConfigureAwait(false);

                if (!symbolsLoaded)
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }

                _symbolsWarmedUp = true;
            }

            // Status must be Connected before SubscribeListing runs, because that method refuses
            // to subscribe otherwise.
            Status = ConnectionStatus.Connected;
            await StartOrderInBookSnapshotRequester().ConfigureAwait(false);

            OnConnect?.Invoke(this, EventArgs.Empty);
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));

            // The result is true when the symbols manager is already connected. Otherwise it is
            // the result of one more load attempt. Status stays Connected even when this returns
            // false.
            var symbolsLoadResult = TradingCore.SymbolsManager.State == ConnectionStatus.Connected ||
                                    await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);

            return symbolsLoadResult;
        }
        catch (DefaultRestException restException)
        {
            // REST errors go to ProcessException, and any other exception is logged. Both paths
            // mark the provider Disconnected and return false.
            restException.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: e);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
    }

    /// <summary>
    /// Returns false when already Disconnected. The order is: stop the server-time loop, close
    /// every socket, clear the lists and maps, then dispose REST. If an exception occurs, Status
    /// stays Disconnecting and OnDisconnect is not raised.
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        if (Status is ConnectionStatus.Disconnected)
        {
            return false;
        }

        Status = ConnectionStatus.Disconnecting;

        try
        {
            await StopOrderInBookSnapshotRequester().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // The lists are cleared only after UnsubscribeAllAsync has closed the sockets.
            // UnsubscribeAllAsync disposes wrappers without removing them from the lists.
            lock (_sync)
            {
                _watchlistSymbolsBuffer.Clear();
                _listingSymbolsBuffer.Clear();
                _orderBookStreams.Clear();
                _watchlistStreams.Clear();
                _listingStreams.Clear();
            }

            RestService?.Dispose();
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, SymbolType, Type, exception: e);
            return false;
        }

        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// The lists are copied under the lock and the sockets are closed outside it, all in parallel.
    /// Only combined streams are detached from HandleSocketStatusChanged, because only
    /// SubscribeGenericStreamAsync attaches that handler.
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        List<BaseWebSocketWrapper> orderBookStreams;
        List<BaseWebSocketWrapper> watchlistStreams;
        List<BaseWebSocketWrapper> listingStreams;

        lock (_sync)
        {
            orderBookStreams = new List<BaseWebSocketWrapper>(_orderBookStreams);
            watchlistStreams = new List<BaseWebSocketWrapper>(_watchlistStreams);
            listingStreams = new List<BaseWebSocketWrapper>(_listingStreams);
        }

        await Task.WhenAll(orderBookStreams.Select(x => DisconnectStreamAsync(x, true))
            .Concat(watchlistStreams.Select(x => DisconnectStreamAsync(x, false)))
            .Concat(listingStreams.Select(x => DisconnectStreamAsync(x, false)))
            .ToList()).ConfigureAwait(false);

        return false;
    }

    /// <summary>
    /// Disposal is just a disconnect.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
    }

    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
        // Not required
    }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
        // Not required
    }

    /// <summary>
    /// A symbol already held by a stream is resent to that stream on its own. Other symbols are
    /// buffered, and every full batch of MaxSymbolSubscribedCount opens a new socket. The remainder
    /// goes to the first connected socket with room, or to a new one. Example: 250 new symbols give
    /// two new sockets of 100; the last 50 join a connected socket holding at most 50, otherwise a
    /// third socket.
    /// </summary>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        if (Status is not ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type, SymbolType);
            return;
        }

        var buffer = new List<Symbol>(MaxSymbolSubscribedCount);

        lock (_sync)
        {
            foreach (var symbol in symbols)
            {
                // The map is updated before the stream check, so messages route to this Symbol
                // even when its hash is already subscribed.
                AddSymbolToMap(_watchlistSymbolsBuffer, symbol);
                var symbolName = symbol.Name;
                // Streams identify symbols by this hash, while subscribe requests carry the name.
                var symbolHash = symbol.GetHashCode();

                var existingStream = _watchlistStreams.Find(w => w.Contains(symbolHash));
                if (existingStream is not null)
                {
                    var request = new CoinbaseSocketRequest(
                        "subscribe",
                        [symbolName], CoinbaseConsts.GetSubscriptionChannel(SubscriptionType.Tickers));

                    existingStream.Subscribe(request);
                    continue;
                }

                buffer.Add(symbol);

                if (buffer.Count >= MaxSymbolSubscribedCount)
                {
                    var request = new CoinbaseSocketRequest(
                        "subscribe",
                        [.. buffer.Select(x => x.Name)], CoinbaseConsts.GetSubscriptionChannel(SubscriptionType.Tickers));

                    existingStream = new WatchlistWebSocketWrapper();
                    _watchlistStreams.Add(existingStream);
                    existingStream.Connect(SocketURL,
                        [request], buffer.Select(x => x.GetHashCode()), Proxy, OnWatchlistMessage);
                    buffer.Clear();
                }
            }

            if (buffer.Count == 0)
                return;

            var batchRequest = new CoinbaseSocketRequest(
                "subscribe",
                [.. buffer.Select(x => x.Name)], CoinbaseConsts.GetSubscriptionChannel(SubscriptionType.Tickers));

            // Only sockets already Connected are candidates, so a socket that is still connecting
            // is not topped up and may lead to an extra socket.
            var emptyStream = _watchlistStreams.Find(x =>
                x.WebSocket?.Status == ConnectionStatus.Connected &&
                x.SubscriptionsCount + buffer.Count <= MaxSymbolSubscribedCount);

            if (emptyStream is null)
            {
                emptyStream = new WatchlistWebSocketWrapper();
                _watchlistStreams.Add(emptyStream);
                emptyStream.Connect(SocketURL,
                    [batchRequest], buffer.Select(x => x.GetHashCode()), Proxy, OnWatchlistMessage);
                return;
            }

            foreach (var symbol in buffer)
            {
                emptyStream.IsSubscribed(symbol.GetHashCode());
            }

            // The batch goes to the chosen socket in one subscribe request.
            emptyStream.Subscribe(batchRequest);
        }
    }

    /// <summary>
    /// Symbols are collected per stream whose IsUnsubscribed accepts the hash. Each stream then
    /// gets one unsubscribe request. A symbol no stream accepts stays in the routing map.
    /// </summary>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        lock (_sync)
        {
            var newStreamData = new Dictionary<WatchlistWebSocketWrapper, List<string>>(_watchlistStreams.Count);

            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();

                foreach (var stream in _watchlistStreams)
                {
                    var consumed = stream.Contains(symbolHash) && stream.IsUnsubscribed(symbolHash);

                    if (consumed)
                    {
                        RemoveSymbolFromMap(_watchlistSymbolsBuffer, symbol);

                        if (!newStreamData.TryGetValue(stream, out var subscribedSymbols))
                        {
                            subscribedSymbols = new List<string>(MaxSymbolSubscribedCount);
                            newStreamData.Add(stream, subscribedSymbols);
                        }

                        if (consumed)
                        {
                            subscribedSymbols.Add(symbol.Name);
                        }
                    }
                }
            }

            // Streams are removed here, after the scan, so _watchlistStreams is not modified while
            // it is being enumerated.
            foreach (var (existingStream, symbols2) in newStreamData)
            {
                var unsubscribeRequest = new CoinbaseSocketRequest(
                    "unsubscribe",
                    [.. symbols2],
                    CoinbaseConsts.GetSubscriptionChannel(SubscriptionType.Tickers));

                existingStream.Unsubscribe(unsubscribeRequest);

                // A stream with no subscriptions left is disconnected, removed and disposed.
                if (existingStream.SubscriptionsCount == 0)
                {
                    existingStream.Disconnect();
                    _watchlistStreams.Remove(existingStream);
                    existingStream.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// The handler captures the symbol. Trades and tickers from this socket go only to
    /// trackedSymbols, whatever product id they carry.
    /// </summary>
    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var trackedSymbols = new[] { symbol };

        void ProcessMessagesFunc(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
        {
            // The order-book state is created on the socket's first message, because the socket
            // object only exists once the message arrives.
            if (!_orderBookMessageStates.TryGetValue(socket, out _))
            {
                _orderBookMessageStates.GetValue(socket, key => CreateOrderBookStream(key, symbol));
            }

            ProcessSocketMessage(socket, data, receivedAtMs, trackedSymbols);
        }

        return await SubscribeGenericStreamAsync(
            symbol,
            subscriptionParams,
            ProcessMessagesFunc
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs synchronously. The generic unsubscribe result is returned after the order book is
    /// stopped under the lock.
    /// </summary>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var status = UnsubscribeGenericStreamAsync(symbol, subscriptionParams);
        lock (_sync)
        {
            BaseRootMarketDataProvider.StopOrderbook(_orderBookStreams, symbol, subscriptionParams.Type);
        }

        return Task.FromResult(status);
    }

    /// <summary>
    /// Subscribes pre-trading symbols to the trades channel, using the same batching as
    /// SubscribeWatchlist. Each symbol is added to the listing routing map first.
    /// </summary>
    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status is not ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible,
                SubscriptionType.Trades,
                Type, SymbolType);
            return;
        }

        var buffer = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);

        lock (_sync)
        {
            foreach (var symbol in symbols)
            {
                AddSymbolToMap(_listingSymbolsBuffer, symbol);

                var symbolHash = symbol.GetHashCode();
                var existingStream = _listingStreams.Find(l => l.Contains(symbolHash));
                if (existingStream is not null && existingStream.IsSubscribed(symbolHash))
                    continue; //  Предотвращает повторную подписку.

                var args = new WatchlistSocketSubscriptionArgs(symbolHash, symbol.Name);
                buffer.Add(args);

                // Equality is enough because the buffer is cleared every time it reaches the cap.
                if (buffer.Count == MaxSymbolSubscribedCount)
                {
                    var listingRequest = new CoinbaseSocketRequest(
                        "subscribe",
                        [.. buffer.Select(x => (string)x.Args)], CoinbaseConsts.GetSubscriptionChannel(SubscriptionType.Trades));

                    existingStream = new ListingWebSocketWrapper();
                    _listingStreams.Add(existingStream);
                    existingStream.Connect(SocketURL,
                        [listingRequest], buffer.Select(x => x.SymbolHash), Proxy, OnListingMessage);
                    buffer.Clear();
                }
            }

            if (buffer.Count <= 0)
                return;

            var request = new CoinbaseSocketRequest("subscribe",
                [.. buffer.Select(x => (string)x.Args)], CoinbaseConsts.GetSubscriptionChannel(SubscriptionType.Trades));

            // Only a connected socket whose current count plus this batch fits under the cap is
            // reused.
            var emptyStream = _listingStreams.Find(x => x.WebSocket?.Status == ConnectionStatus.Connected && x.SubscriptionsCount + buffer.Count <= MaxSymbolSubscribedCount);
            if (emptyStream is null)
            {
                emptyStream = new ListingWebSocketWrapper();
                _listingStreams.Add(emptyStream);
                emptyStream.Connect(SocketURL, [request],
                    buffer.Select(x => x.SymbolHash), Proxy, OnListingMessage);
                return;
            }

            foreach (var symbol in buffer)
            {
                emptyStream.IsSubscribed(symbol.SymbolHash);
            }

            emptyStream.Subscribe(request);
        }
    }

    /// <summary>
    /// Only the first stream containing the hash is examined. If that stream refuses the
    /// unsubscribe, the loop stops and the symbol stays in the routing map.
    /// ProcessListingTradeMessage calls this once a symbol trades.
    /// </summary>
    public void UnsubscribeListing(Symbol symbol)
    {
        lock (_sync)
        {
            var newStreamData = new Dictionary<ListingWebSocketWrapper, List<string>>(_listingStreams.Count);
            var symbolHash = symbol.GetHashCode();

            foreach (var stream in _listingStreams)
            {
                if (!stream.Contains(symbolHash)) continue;
                if (!stream.IsUnsubscribed(symbolHash)) break;

                RemoveSymbolFromMap(_listingSymbolsBuffer, symbol);

                if (!newStreamData.TryGetValue(stream, out var subscribedSymbols))
                {
                    subscribedSymbols = new List<string>(MaxSymbolSubscribedCount);
                    newStreamData.Add(stream, subscribedSymbols);
                }

                subscribedSymbols.Add(symbol.Name);
                break;
            }

            foreach (var (existingStream, symbols) in newStreamData)
            {
                var requests = symbols.Select(x => new CoinbaseSocketRequest(
                    "unsubscribe",
                    [symbol.Name],
                    CoinbaseConsts.GetSubscriptionChannel(SubscriptionType.Trades)));

                // After unsubscribing, a stream left empty is closed and dropped from
                // _listingStreams.
                existingStream.Unsubscribe(requests);

                if (existingStream.SubscriptionsCount == 0)
                {
                    existingStream.Disconnect();
                    _listingStreams.Remove(existingStream);
                    existingStream.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Sends an unsubscribe then subscribe for the order-book channel on the symbol's combined
    /// socket. CreateOrderBookStream wires this method in as the stream's snapshot callback.
    /// Returns false and logs when the symbol has no order-book socket.
    /// </summary>
    public Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        CombinedWebSocketWrapper? socket;

        lock (_sync)
        {
            socket = BaseRootMarketDataProvider.GetSocketBySubscription(_orderBookStreams, symbol.GetHashCode(),
                new SubscriptionParams(SubscriptionType.OrderBook));

            if (socket is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, SubscriptionType.OrderBook);
                return Task.FromResult(false);
            }

            var unsubscribeRequest = new CoinbaseSocketRequest(
                "unsubscribe",
                [symbol.Name],
                CoinbaseConsts.GetSubscriptionChannel(SubscriptionType.OrderBook));

            var subscribeRequest = new CoinbaseSocketRequest(
                "subscribe",
                [symbol.Name],
                CoinbaseConsts.GetSubscriptionChannel(SubscriptionType.OrderBook));

            var result = socket.ReSubscribe(unsubscribeRequest, subscribeRequest);
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Resubscribing by type or by symbol is not supported here; both overloads report false.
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
    /// This provider exposes no DOM depth options, so the depth queries return null.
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
    /// Storage symbols are matched to removeList by ServerHashCode, checking every stored symbol
    /// against the whole list.
    /// </summary>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        var wasSymbols = Storage.GetSymbols(false);
        for (int i = 0; i < wasSymbols.Length; i++)
        {
            var s = wasSymbols[i];
            if (removeList.Exists(x => x.ServerHashCode.Equals(s.ServerHashCode)))
            {
                Storage.Remove(s);
            }
        }
    }

    /// <summary>
    /// The first pass counts matching symbols so the array can be sized exactly. Symbols of another
    /// type are ignored. Each kept symbol is copied onto this exchange, then mapped and initialized
    /// with this provider.
    /// </summary>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        int count = 0;
        foreach (var item in addList)
        {
            if (item.Type != SymbolType)
                continue;

            count++;
        }

        if (count == 0)
            return;

        var symbols = new Symbol[count];
        int index = 0;

        for (int i = 0; i < addList.Count; i++)
        {
            var s = addList[i];
            if (s.Type != SymbolType) continue;

            Symbol symbol = new Symbol(s.Name, Exchange.Type, s.Type);
            s.Map(symbol);
            symbol.Initialize(this);
            symbols[index++] = symbol;
        }

        Storage.AddRange(symbols, SymbolType, insertMode);
    }

    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return this[type].KlineIntervalEquals(klineInterval, timeFrame);
    }

    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return klineInterval == timeFrame;
    }

    /// <summary>
    /// Requests up to 1000 recent trades from the ticker endpoint. A 15-second timeout is linked
    /// with the caller's token. Any failure yields an empty array, and a successful call clears
    /// IsBanned.
    /// </summary>
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (RestService?.IsDisposed ?? true)
            return [];

        Dictionary<string, object> query = new(2, StringComparer.OrdinalIgnoreCase)
        {
            { "limit", 1000 }
        };

        var cancellation = cancellationToken ?? CancellationToken.None;

        using var timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        try
        {
            using var resultCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeoutCancellationTokenSource.Token);

            CoinbaseTrades? response = await RestService.SendPublicAsync<CoinbaseTrades>(
                string.Format(CultureInfoUtility.DefaultCultureInfo, TickerPath, symbol.Name),
                HttpMethod.Get,
                resultCancellationTokenSource.Token,
                query).ConfigureAwait(false);

            IsBanned = false;

            if (response is null)
            {
                return [];
            }

            var result = new Tick[response.Trades.Length];
            for (int i = 0; i < response.Trades.Length; i++)
            {
                result[i] = CoinabseTradeMapper.ToTick(response.Trades[i], symbol);
            }

            return result;
        }
        catch (DefaultRestException restException)
        {
            restException.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type, exception: e);
        }

        return [];
    }

    /// <summary>
    /// The interval enum's numeric value times 1000 is treated as milliseconds per candle, and each
    /// window covers 300 candles. Example: a value of 60 gives 18,000,000 ms windows, so a
    /// 43,200,000 ms range needs ceil(43,200,000 / 18,000,000) = 3 windows.
    /// </summary>
    public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        if (IsBanned)
        {
            return new KlineData();
        }

        cancellationToken ??= CancellationToken.None;
        cancellationToken.Value.ThrowIfCancellationRequested();

        long interval = (long)intervalType * KlinesCountLimit(intervalType) * 1000L;
        int data_completed = (int)Math.Ceiling((decimal)(end - start) / interval);
        // An empty or inverted range returns no candles without any request.
        if (data_completed <= 0)
        {
            return new KlineData { IntervalType = intervalType };
        }

        List<Kline> klines = new(4096);

        var retryCount = 10;

        //  Need load from end to start
        if (intervalType >= KlineIntervalType.OneDay)
        {
            // Daily and longer intervals walk backward one window at a time, up to 10 attempts per
            // window with delays of 100, 200, 300 ms and so on. An empty batch marks the start of
            // history and is reported with the final flag set.
            long endLocal = end;
            while (endLocal > start)
            {
                cancellationToken.Value.ThrowIfCancellationRequested();
                var startLocal = Math.Max(start, (endLocal - interval));

                Kline[]? values = null;
                for (int i = 0; i < retryCount && !IsBanned; i++)
                {
                    cancellationToken.Value.ThrowIfCancellationRequested();
                    values = await RequestKlines(symbol, intervalType, startLocal, endLocal, cancellationToken).ConfigureAwait(false);
                    if (values is not null) break;
                    await Task.Delay(100 * (i + 1), cancellationToken.Value).ConfigureAwait(false);
                }

                // If every retry returns null, or IsBanned is set, the loop stops and returns
                // what was loaded so far.
                if (values is null)
                    break;

                if (values is not null)
                {
                    if (values.Length == 0)
                    {
                        asyncUpdateKlines?.Invoke(values, true);
                        break;
                    }

                    klines.AddRange(values);
                    asyncUpdateKlines?.Invoke(values, false);
                    endLocal = startLocal;
                }
            }

            return new KlineData { Klines = klines, IntervalType = intervalType };
        }

        // Shorter intervals fetch every window in parallel. Each TaskCompletionSource receives its
        // window's result. RunContinuationsAsynchronously keeps the consumer loop from running on
        // a worker's thread.
        TaskCompletionSource<Kline[]?>[] tasks = new TaskCompletionSource<Kline[]?>[data_completed];
        for (int i = 0; i < data_completed; i++)
        {
            tasks[i] = new TaskCompletionSource<Kline[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        async Task Worker(int index)
        {
            var startLocal = start + interval * index;
            long endLocal = Math.Min(end, startLocal + interval);
            var token = cancellationToken.Value;

            try
            {
                var values = await RequestKlines(symbol, intervalType, startLocal, endLocal, token).ConfigureAwait(false);
                tasks[index].TrySetResult(values);
            }
            catch (OperationCanceledException)
            {
                // A cancellation that did not come from the caller's token yields null, so the
                // consumer retries that window. A caller cancellation cancels the slot instead.
                if (!token.IsCancellationRequested)
                    tasks[index].TrySetResult(null);
                else
                    tasks[index].TrySetCanceled(token);
            }
            catch
            {
                tasks[index].TrySetResult(null);
            }
        }

        var klinesWorks = new Kline[data_completed][];
        for (int i = 0; i < data_completed; i++)
        {
            int index = i;
            _ = Task.Run(() => Worker(index));
        }

        // Windows are consumed from the newest down, so asyncUpdateKlines sees recent data first.
        // A window that returned null is retried inline up to 10 times with growing delays. A
        // window that still fails is left empty.
        int loadedWork = data_completed - 1;
        try
        {
            while (loadedWork >= 0)
            {
                cancellationToken.Value.ThrowIfCancellationRequested();
                Kline[]? values = await tasks[loadedWork].Task.ConfigureAwait(false);

                if (values is null)
                {
                    //  Retry
                    int retry;
                    for (retry = 0; retry < retryCount && !IsBanned; retry++)
                    {
                        cancellationToken.Value.ThrowIfCancellationRequested();
                        await Task.Delay(100 * (retry + 1), cancellationToken.Value).ConfigureAwait(false);
                        var startLocal = start + interval * loadedWork;
                        var endLocal = Math.Min(end, startLocal + interval);
                        values = await RequestKlines(symbol, intervalType, startLocal, endLocal, cancellationToken).ConfigureAwait(false);
                        if (values is not null) break;
                    }
                }

                if (values is not null)
                {
                    klinesWorks[loadedWork] = values;
                    asyncUpdateKlines?.Invoke(values, false);
                    values = null;
                }

                loadedWork--;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, e);
        }
        finally
        {
            // The finally block assembles windows in ascending order and skips missing ones.
            // Whatever loaded is returned even after cancellation or an error.
            for (int i = 0; i < data_completed; i++)
            {
                if (klinesWorks[i] is not null)
                    klines.AddRange(klinesWorks[i]);
            }
        }

        return new KlineData { Klines = klines, IntervalType = intervalType };
    }

    /// <summary>
    /// Pages through the products endpoint using its cursor, with a 120-second limit across all
    /// pages. Futures are restricted to perpetual contracts. Returns an empty list when there is no
    /// REST service, and null when the load fails.
    /// </summary>
    public async Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
            return new List<Symbol>();

        try
        {
            using var resultCancellationTokenSource = cancellationTokenSource is null
                ? new()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            resultCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            string marketType = SymbolType switch
            {
                SymbolType.Spot => "SPOT",
                SymbolType.Future => "FUTURE",
                _ => throw new InvalidOperationException($"Unsupported symbol type: {SymbolType}")
            };

            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "product_type", marketType }
            };

            if (SymbolType == SymbolType.Future)
            {
                query.Add("contract_expiry_type", "PERPETUAL");
            }

            var products = new List<CoinbaseSymbol>();

            while (true)
            {
                var response = await RestService.SendPublicAsync<CoinbaseSymbols>(
                    "/api/v3/brokerage/market/products",
                    HttpMethod.Get,
                    resultCancellationTokenSource.Token,
                    query).ConfigureAwait(false);

                if (response?.Symbols is not null && response.Symbols.Length > 0)
                {
                    products.AddRange(response.Symbols);

                    if (response.Pagination?.HasNext == true)
                    {
                        var nextCursor = response.Pagination.NextCursor;
                        // A blank cursor, or one equal to the cursor just sent, would page
                        // forever. It throws instead, and the outer catch turns that into a null
                        // result.
                        if (string.IsNullOrWhiteSpace(nextCursor) ||
                            query.TryGetValue("cursor", out var currentCursor) &&
                            nextCursor.Equals(currentCursor))
                        {
                            throw new InvalidOperationException("Coinbase returned invalid products pagination cursor");
                        }

                        query["cursor"] = nextCursor;
                        continue;
                    }
                }

                // Reached on a page with no symbols or with no next page. Products the mapper
                // cannot convert are skipped, and each kept symbol is initialized with this
                // provider.
                var result = new List<Symbol>();
                foreach (var sym in products)
                {
                    var symbol = CoinbaseSymbolMapper.ToSymbol(sym, Exchange.Type, SymbolType);
                    if (symbol is null)
                        continue;

                    result.Add(symbol);
                    symbol.Initialize(this);
                }

                return result;
            }
        }
        catch (DefaultRestException restException)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: restException);
            restException.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: e);
        }

        return null;
    }

    public OrderBook CreateOrderBook(Symbol symbol)
    {
        return new CoinbaseOrderBook(symbol);
    }

    // Local Helpers

    private void ProcessSocketMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs,
        Symbol[]? fixedTargets = null)
    {
        // Only combined sockets have a state, registered by their handler. Locking on the state
        // serializes message handling with the Reset calls from OnClose and OnReconnecting; other
        // sockets lock on themselves. The envelope is parsed first for its channel and sequence,
        // and TryAcceptMessage can drop the message.
        CoinbaseOrderBookStream? orderBookMessageState;
        _orderBookMessageStates.TryGetValue(socket, out orderBookMessageState);

        lock (orderBookMessageState ?? (object)socket)
        {
            try
            {
                var message = JsonSerializer.Generic.Utf8.Deserialize<CoinbaseSocketMessage>(data);
                if (message is null || string.IsNullOrEmpty(message.Channel))
                    return;

                if (orderBookMessageState is not null &&
                    !orderBookMessageState.TryAcceptMessage(message.Sequence))
                {
                    return;
                }

                // Level-2 data is handled only when the socket has an order-book state, so
                // watchlist sockets ignore it.
                if (string.Equals(message.Channel, "l2_data", StringComparison.OrdinalIgnoreCase) &&
                    orderBookMessageState is not null)
                {
                    ProcessOrderBookSnapshot(orderBookMessageState, data, receivedAtMs);
                }
                else if (string.Equals(message.Channel, CoinbaseConsts.TradesChannel, StringComparison.OrdinalIgnoreCase))
                {
                    ProcessTradeMessage(data, fixedTargets);
                }
                else if (string.Equals(message.Channel, CoinbaseConsts.TickersChannel, StringComparison.OrdinalIgnoreCase))
                {
                    ProcessTickerMessage(data, fixedTargets);
                }
            }
            catch (Exception e)
            {
                orderBookMessageState?.Invalidate();
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage,
                    Encoding.UTF8.GetString(data), e);
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, so an invalidated
                // stream gets a chance to request a snapshot.
                orderBookMessageState?.RequestSnapshotIfNeeded();
            }
        }
    }

    /// <summary>
    /// The stream's callbacks invalidate the symbol's CoinbaseOrderBook and fire a snapshot request
    /// without awaiting it. A close or reconnect resets the stream under the same lock used for
    /// message handling.
    /// </summary>
    private CoinbaseOrderBookStream CreateOrderBookStream(
        ExchangeWebSocket socket,
        Symbol symbol)
    {
        var stream = new CoinbaseOrderBookStream(
            symbol,
            () => ((CoinbaseOrderBook)symbol.OrderBook).Invalidate(),
            () => _ = RequestOrderBookSnapshot(symbol));

        socket.OnClose += () =>
        {
            lock (stream)
            {
                stream.Reset();
            }
        };
        socket.OnReconnecting += () =>
        {
            lock (stream)
            {
                stream.Reset();
            }

            return Task.CompletedTask;
        };

        return stream;
    }

    private CoinbaseSocketRequest CreateSocketRequest(
        string type,
        string[] args,
        string channel)
    {
        return new CoinbaseSocketRequest(type, args, channel);
    }

    /// <summary>
    /// Reuses the symbol's socket or creates and registers a new one. Only flag types the socket is
    /// not yet subscribed to are requested. A new socket connects with those requests, and an
    /// existing one subscribes to them. Returns true whenever the provider is connected, even if
    /// nothing was requested.
    /// </summary>
    private Task<bool> SubscribeGenericStreamAsync(
        Symbol symbol,
        SubscriptionParams subscriptionParams,
        ExchangeWebSocket.OnMessageReceivedEventHandler onMessageReceive)
    {
        if (Status is not ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, subscriptionParams.Type, Type, SymbolType);
            return Task.FromResult(false);
        }

        bool newStream = false;
        CombinedWebSocketWrapper? socket;
        var requests = new List<ISocketRequest>();
        using (_sync.EnterScope())
        {
            var symbolHash = symbol.GetHashCode();
            socket = _orderBookStreams.Find(item => item.OwnerHash == symbolHash);

            if (socket is null)
            {
                socket = new CombinedWebSocketWrapper(symbolHash);
                socket.StatusChanged += HandleSocketStatusChanged;
                newStream = true;
                _orderBookStreams.Add(socket);
            }

            // Combined flags are split into single subscription types, each sent on its own
            // channel.
            foreach (var type in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
            {
                if (socket.IsSubscribed(type))
                    continue;

                requests.Add(new CoinbaseSocketRequest(
                    "subscribe",
                    [symbol.Name],
                    CoinbaseConsts.GetSubscriptionChannel(type)));
            }

            if (newStream)
            {
                socket.Connect(
                    SocketURL,
                    requests,
                    Proxy,
                    onMessageReceive);
            }
            else
            {
                socket.Subscribe(requests);
            }
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Unsubscribes each flag type the stream accepts. Once the stream has no subscriptions left,
    /// it is detached from status events, closed, disposed and removed. Returns false only when the
    /// symbol has no stream.
    /// </summary>
    private bool UnsubscribeGenericStreamAsync(
        Symbol symbol,
        SubscriptionParams subscriptionParams)
    {
        using (_sync.EnterScope())
        {
            var symbolHash = symbol.GetHashCode();
            var stream = _orderBookStreams.Find(item => item.OwnerHash == symbolHash);
            if (stream is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, symbol,
                    subscriptionParams.Type);
                return false;
            }

            foreach (var type in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
            {
                if (!stream.IsUnsubscribed(type))
                    continue;

                stream.Unsubscribe(new CoinbaseSocketRequest(
                    "unsubscribe",
                    [symbol.Name],
                    CoinbaseConsts.GetSubscriptionChannel(type)));

                if (!stream.HasSubscription)
                {
                    stream.StatusChanged -= HandleSocketStatusChanged;
                    stream.Disconnect();
                    stream.Dispose();
                    _orderBookStreams.Remove(stream);
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Re-raises a combined socket's status change with the socket as sender.
    /// </summary>
    private void HandleSocketStatusChanged(object? socket, ConnectionStatus status)
    {
        OnSocketStatusChanged?.Invoke(socket, status);
    }

    private CoinbaseRestService CreateRestService()
    {
        try
        {
            var handler = HttpUtility.Create(_testHandler, Proxy);
            // The third argument is true whenever a proxy or test handler is in use.
            return new CoinbaseRestService(handler, DefaultBaseRESTUrl, Proxy is not null || _testHandler is not null);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// A still-running loop is stopped first, so only one loop runs. The loop only refreshes server
    /// time every 20 seconds, keeping TimeSyncer samples current, and exits when its token is
    /// cancelled during the delay.
    /// </summary>
    private async Task StartOrderInBookSnapshotRequester()
    {
        if (_orderBookSnapshotRequestTask is not null && !_orderBookSnapshotRequestTask.IsCompleted)
        {
            await StopOrderInBookSnapshotRequester().ConfigureAwait(false);
        }

        _orderBookSnapshotCts = new CancellationTokenSource();
        var token = _orderBookSnapshotCts.Token;

        _orderBookSnapshotRequestTask = Task.Run(
            async () => await RequestSnapshotCycle().ConfigureAwait(false), CancellationToken.None);
        return;

        async Task RequestSnapshotCycle()
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                _ = await RequestCoinbaseServerTime().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Cancels and drops the token source. It then waits at most one second for the loop to finish
    /// before forgetting the task.
    /// </summary>
    private async Task StopOrderInBookSnapshotRequester()
    {
        if (_orderBookSnapshotCts is { IsCancellationRequested: false })
        {
            _orderBookSnapshotCts?.Cancel();
            _orderBookSnapshotCts?.Dispose();
            _orderBookSnapshotCts = null;
        }

        if (_orderBookSnapshotRequestTask is null)
            return;

        await Task.WhenAny(_orderBookSnapshotRequestTask, Task.Delay(1000)).ConfigureAwait(false);
        _orderBookSnapshotRequestTask = null;
    }

    /// <summary>
    /// Only combined streams are unhooked from status events before being closed and disposed.
    /// </summary>
    private async Task DisconnectStreamAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        if (unsubscribeStatusChanged)
        {
            webSocket.StatusChanged -= HandleSocketStatusChanged;
        }

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    /// <summary>
    /// Returns null on failure or cancellation so callers retry, and an empty array when the range
    /// has no candles. Zero bounds are left out of the query. Candles are reversed relative to the
    /// response order.
    /// </summary>
    private async Task<Kline[]?> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken)
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        var type = CoinbaseEnumConverters.ConvertToKlineIntervalType(intervalType);

        Dictionary<string, object> query = new(3, StringComparer.Ordinal)
        {
            { "limit", KlinesCountLimit(intervalType) },
            { "granularity", type }
        };

        //  Coinbase candle endpoint expects Unix timestamps in seconds.
        if (start != 0)
            query.Add("start", start / 1000);

        if (end != 0)
            query.Add("end", end / 1000);

        var cancellation = cancellationToken ?? CancellationToken.None;
        using var timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        try
        {
            using var resultCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeoutCancellationTokenSource.Token);

            CoinbaseKlines? response = await RestService.SendPublicAsync<CoinbaseKlines>(
                string.Format(CultureInfoUtility.DefaultCultureInfo, KlinesPath, symbol.Name),
                HttpMethod.Get,
                resultCancellationTokenSource.Token,
                query).ConfigureAwait(false);

            IsBanned = false;

            if (response?.Klines is null)
            {
                return null;
            }

            if (response.Klines.Length == 0)
            {
                return [];
            }

            int resultLength = response.Klines.Length;

            var result = new Kline[resultLength];

            for (int i = 0; i < resultLength; i++)
            {
                // Reading from the end puts the candles in reverse of the order received.
                result[i] = CoinbaseKlineMapper.ToKline(response.Klines[resultLength - 1 - i], intervalType);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (DefaultRestException restException)
        {
            restException.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType, "MarketData", exception: e);
        }

        return null;
    }

    /// <summary>
    /// Estimates the clock offset as server time minus the local midpoint of the request. Example:
    /// sent at 1,000, round trip 200, server time 1,350 gives 1,350 - (1,000 + 100) = 250. A
    /// negative round trip returns the time without a sample, and trips over 500 ms are not
    /// sampled.
    /// </summary>
    private async Task<long?> RequestCoinbaseServerTime()
    {
        if (RestService?.IsDisposed ?? true)
            return null;

        using var timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            var localRequestBeganAt = TradingCore.GetFastUnixTimeMs();
            var response = await RestService.SendPublicAsync<CoinbaseServerTime>(
                "/api/v3/brokerage/time",
                HttpMethod.Get,
                timeoutCancellationTokenSource.Token).ConfigureAwait(false);

            if (response is null)
                return null;

            long rtt = TradingCore.GetFastUnixTimeMs() - localRequestBeganAt;
            if (rtt < 0)
                return response.Time;

            var estimatedOffsetMs = response.Time - (localRequestBeganAt + rtt / 2);

            if (rtt <= 500)
                TimeSyncer.AddSample(rtt, estimatedOffsetMs);

            return response.Time;
        }
        catch (DefaultRestException restException)
        {
            restException.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Exchange.Type, SymbolType, "Market", exception: e);
        }

        return null;
    }
}

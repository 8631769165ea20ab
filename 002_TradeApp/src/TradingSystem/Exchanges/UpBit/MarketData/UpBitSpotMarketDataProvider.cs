/*
 * Connects to a spot exchange's public REST and WebSocket endpoints and turns their data into
 * symbol updates for the trading core. ConnectAsync builds a REST service, loads symbols if
 * needed, checks server time, starts a 20-second loop that refreshes server time and the KRW
 * conversion rate, and subscribes pre-trading symbols to listing sockets. Three wrapper
 * collections share one lock: per-symbol combined sockets (one per subscription type), watchlist
 * ticker sockets and listing trade sockets, each batch socket holding up to 64 symbols. Incoming
 * socket messages are parsed and pushed into Symbol objects, and REST calls serve klines, ticks,
 * order-book snapshots and symbol lists. DisconnectAsync stops the loop, shuts down every socket
 * and then disposes the REST service.
 */
using System.Buffers;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using CommunityToolkit.HighPerformance;
using EnumsNET;
using SpanJson;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.UpBit;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.UpBit.MarketData;

/// <summary>
/// Market-data provider for spot symbols; disposing it only disconnects, so the same instance can
/// be connected again later.
/// </summary>
internal sealed class UpBitSpotMarketDataProvider(
    MarketDataProviderType type,
    IExchange exchange,
    HttpMessageHandler? handler = null) : IMarketDataProvider, IAsyncDisposable
{
    private static readonly string WebSocketUrl = UpBitConsts.SocketPublicUrl;

    /// <summary>
    /// A list of web sockets for watchlist updates
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper>    _watchlistWrappers    = [];
    /// <summary>
    /// Guards all three wrapper collections, including the combined-socket dictionary whose key
    /// pairs a symbol hash with one single subscription flag, so each flag of a symbol gets its own
    /// socket.
    /// </summary>
    private readonly Lock                               _wrapperLock          = new();

    /// <summary>
    /// Web sockets dictionary with pairs symbol hash and subscription type
    /// </summary>
    private readonly Dictionary<(int SymbolHash, SubscriptionType Type), CombinedWebSocketWrapper> _combinedWebSocketWrappers = [];

    /// <summary>
    /// A list of web sockets for new listing update
    /// </summary>
    private readonly List<ListingWebSocketWrapper> _listingWrappers = [];

    private readonly HttpMessageHandler?    _handler                      = handler;
    private          UpBitRestService?      _restService;
    /// <summary>
    /// Backing field of Status; change it only through the Status setter so OnStatusChanged is
    /// raised.
    /// </summary>
    private          ConnectionStatus       _statusChanged                = ConnectionStatus.Disconnected;
    private          CancellationTokenSource? _exchangeLoopCancellationToken;
    private          Task?                  _exchangeLoopTask;
    /// <summary>
    /// Set once symbols have been loaded from the exchange, so a reconnect does not download the
    /// symbol list again.
    /// </summary>
    private          bool                   _exchangeDataLoaded;
    public event EventHandler? OnConnect;
    public event EventHandler? OnDisconnect;

    public event EventHandler<ConnectionStatus>? OnStatusChanged;
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    public ServerTimeSyncer TimeSyncer { get; } = new ServerTimeSyncer();

    public IExchange Exchange { get; private set; } = exchange;

    /// <summary>
    /// A proxy is used only when the exchange's proxy type is All; any other proxy type means
    /// direct connections for both REST and sockets.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType != ProxyType.All ? null : Exchange.Proxy;

    public ExchangeCredential? Credential { get; set; } = null;
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;
    public bool KlinesHasCloseState => false;

    public bool CacheSavingEnabled => false;

    public bool HasCombinedDepth => false;

    public string DefaultAsset => "KRW";

    public ConnectionStatus Status
    {
        get => _statusChanged;
        private set
        {
            if (value == _statusChanged)
                return;
            _statusChanged = value;
            // Raised only when the status really changes, so setting the same value twice fires no
            // event.
            OnStatusChanged?.Invoke(this, _statusChanged);
        }
    }

    /// <summary>
    /// Collapses the detailed connection status into three groups: idle and disposed states read as
    /// disconnected, transitional states read as in progress.
    /// </summary>
    public ExchangeStatus ShortStatus => Status switch
    {
        ConnectionStatus.None         => ExchangeStatus.Disconnected,
        ConnectionStatus.Disconnected => ExchangeStatus.Disconnected,
        ConnectionStatus.Disposed     => ExchangeStatus.Disconnected,
        ConnectionStatus.Connected    => ExchangeStatus.Connected,
        ConnectionStatus.Connecting   => ExchangeStatus.InProgress,
        ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
        ConnectionStatus.Reconnecting  => ExchangeStatus.InProgress,
        _ => throw new InvalidOperationException($"Unsupported connection status: {Status}")
    };

    public MarketDataProviderType Type { get; } = type;
    /// <summary>
    /// Cap on symbols per watchlist or listing socket; batches are cut at this size and reused
    /// sockets must stay at or under it.
    /// </summary>
    public int                    MaxSymbolSubscribedCount => 64;

    /// <summary>
    /// Checked before snapshot and kline requests; every successful REST response for klines, ticks
    /// or the order book sets it back to false.
    /// </summary>
    public bool IsBanned { get; set; }
    
    private static SymbolType SymbolType => SymbolType.Spot;

    /// <summary>
    /// Routes to the exchange's provider for the given symbol type, which may be a different
    /// instance from this one.
    /// </summary>
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    public int StartDayTimeframe(Symbol symbol)
    {
        return 0;
    }

    public int KlinesCountLimit(KlineIntervalType interval)
    {
        // Every interval uses the same 200-kline page size; RequestKlines uses it both to size the
        // time chunks and as the REST "count" parameter.
        return 200;
    }

    public long StartWeekTimeframe(Symbol symbol)
    {
        // Returns 345,600, four days expressed in seconds.
        return 0 + 4 * 86400; //0 = Thursday
    }

    /// <summary>
    /// Asynchronously connect to exchange
    /// </summary>
    /// <param name="cancellationTokenSource">Task cancellation source</param>
    /// <returns>Connect result. True - if connected, false - if connection failed.</returns>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = default)
    {
        // A call while already Connecting is not rejected and falls through to a full connect;
        // Connected and Disabled return false at once.
        switch (Status)
        {
            // stop if connected
            case ConnectionStatus.Connected:
            case ConnectionStatus.Disabled:
                return false;
            case ConnectionStatus.Connecting:
                break;
        }

        Status = ConnectionStatus.Connecting;
    
        try
        {
            // A fresh REST service is built on every connect so a changed proxy or handler takes
            // effect; the old one is disposed first.
            _restService?.Dispose();
            _restService = CreateRestService();

            // Symbols are fetched from the exchange only when they did not come from the gRPC
            // source and were not fetched on an earlier connect.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && _exchangeDataLoaded == false)
            {
                if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false))
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }
                    
                _exchangeDataLoaded = true;
            }

            // A failed server-time request counts as a failed connect; the same call also seeds
            // the time syncer and the KRW conversion rate.
            if ((await GetServerTimeAsync().ConfigureAwait(false)) is null)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }
                
            // Status must be Connected before the loop and subscriptions start, because
            // SubscribeListing and the socket subscriptions refuse to run otherwise.
            Status = ConnectionStatus.Connected;
            
            await InitializeExchangeLoopAsync().ConfigureAwait(false);
            
            OnConnect?.Invoke(this, EventArgs.Empty);
            // Pre-trading symbols are watched on the trade channel so the first trade can switch
            // them to Trading.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading));
            // Success means the symbols manager is already connected, or else a second symbol load
            // without cancellation succeeds.
            return TradingCore.SymbolsManager.State == ConnectionStatus.Connected ||
                   await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, null).ConfigureAwait(false);
        }
        catch (DefaultRestException ex)
        {
            // Exchange REST errors are handed to the exception's own processing rather than logged
            // here; both catch paths end Disconnected.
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
    /// Asynchronously disconnect from exchange
    /// </summary>
    /// <returns>Disconnect result. True - if disconnected, false - if disconnection failed.</returns>
    public async Task<bool> DisconnectAsync()
    {
        // Disconnecting twice returns false on the second call; any other status, including
        // Connecting, goes through the full teardown.
        if (Status == ConnectionStatus.Disconnected)
            return false;

        Status = ConnectionStatus.Disconnecting;

        try
        {
            // The timer loop is stopped first so no server-time request runs while the REST
            // service is disposed below.
            await ShutdownExchangeLoopAsync().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // After the sockets are shut down the collections are emptied, so a later connect
            // starts with no stale wrappers.
            lock (_wrapperLock)
            {
                _combinedWebSocketWrappers.Clear();
                _watchlistWrappers.Clear();
                _listingWrappers.Clear();
            }

            _restService?.Dispose();
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, [SymbolType, Type], ex);
            // On failure the status stays Disconnecting and OnDisconnect is not raised.
            return false;
        }

        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public async Task<bool> UnsubscribeAllAsync()
    {
        List<BaseWebSocketWrapper> combinedWrappers;
        List<BaseWebSocketWrapper> watchlistWrappers;
        List<BaseWebSocketWrapper> listingWrappers;

        // Copies are taken under the lock so the awaited shutdowns below run without holding it.
        lock (_wrapperLock)
        {
            combinedWrappers  = new List<BaseWebSocketWrapper>(_combinedWebSocketWrappers.Values);
            watchlistWrappers = new List<BaseWebSocketWrapper>(_watchlistWrappers);
            listingWrappers   = new List<BaseWebSocketWrapper>(_listingWrappers);
        }

        // Only combined wrappers have the status handler attached in this class, so only they
        // detach it; all sockets are shut down in parallel.
        await Task.WhenAll(combinedWrappers.Select(WebSocketShutdownIfNotDisposed)
                .Concat(watchlistWrappers.Select(WebSocketShutdownIfNotDisposedWithoutUnsubscribe))
                .Concat(listingWrappers.Select(ListingWebSocketShutdownIfNotDisposed))
                .ToList())
            .ConfigureAwait(false);

        return false;
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal is the same as DisconnectAsync, so a provider that is already Disconnected does
        // nothing here.
        await DisconnectAsync().ConfigureAwait(false);
    }

    #region DB

    /// <summary>
    /// Neither DB hook stores or reads anything for this provider, matching CacheSavingEnabled
    /// being false.
    /// </summary>
    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
        // No saving to DB for this exchange
    }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
        // No loading from DB for this exchange
    }

    #endregion

    #region WebSockets

    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // A snapshot is wanted only when the order book flag is requested and no existing combined
        // socket of this symbol already carries it.
        var requestSnapshot = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);

        if (requestSnapshot)
        {
            lock (_wrapperLock)
            {
                foreach (var wrapper in _combinedWebSocketWrappers.Values)
                {
                    // Wrappers are matched by owner hash, so two Symbol objects with equal hash
                    // codes share the same sockets.
                    if (wrapper.OwnerHash == symbol.GetHashCode() && wrapper.Contains(SubscriptionType.OrderBook))
                    {
                        requestSnapshot = false;
                        break;
                    }
                }
            }
        }

        // Sockets are opened before the snapshot is requested, so socket updates can be queued
        // while the REST snapshot is loading.
        var result = await WebSocketSubscriptionAsync(symbol, subscriptionParams).ConfigureAwait(false);

        // A snapshot is also fetched whenever the order book is not processing yet, even if no
        // order book flag was requested in this call.
        if (requestSnapshot || !symbol.OrderBook.IsProcessing)
        {
            await RequestOrderBookSnapshot(symbol).ConfigureAwait(false);
            symbol.OrderBook.StartProcess();
        }

        return result;
    }

    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // Runs synchronously before the order book is stopped, so the order book socket may
        // already be removed from the dictionary below.
        var stopResult = WebSocketUnsubscriptionAsync(symbol, subscriptionParams);

        lock (_wrapperLock)
        {
            // A one-slot array lets the shared StopOrderbook helper receive either the remaining
            // order book socket or null.
            CombinedWebSocketWrapper?[] combinedSocket = [default];
            if (_combinedWebSocketWrappers.TryGetValue((symbol.GetHashCode(), SubscriptionType.OrderBook), out var socket))
                combinedSocket[0] = socket;

            BaseRootMarketDataProvider.StopOrderbook(combinedSocket, symbol, subscriptionParams.Type);
        }

        return Task.FromResult(stopResult);
    }

    private Task<bool> WebSocketSubscriptionAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // Subscriptions while not Connected are logged and rejected with false; no socket is
        // created.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [subscriptionParams.Type, Type, SymbolType]);
            return Task.FromResult(false);
        }

        lock (_wrapperLock)
        {
            // Each flag in the requested set is handled on its own, e.g. Tickers|Trades yields two
            // sockets keyed (hash, Tickers) and (hash, Trades).
            var symbolHash = symbol.GetHashCode();
            foreach (var currentType in subscriptionParams.Type.GetFlags())
            {
                if (_combinedWebSocketWrappers.TryGetValue((symbolHash, currentType),
                        out var existingWrapper))
                {
                    // An existing socket for this symbol and type is reused; IsSubscribed is
                    // called on it and no second socket opens.
                    existingWrapper.IsSubscribed(currentType);
                    continue;
                }

                // Each new socket gets periodic ping arguments so the connection is kept alive
                // between data messages.
                var combinedWebSocketWrapper = new CombinedWebSocketWrapper(symbolHash, periodicSubscription: UpBitConsts.GetPeriodicPingArgs());
                combinedWebSocketWrapper.IsSubscribed(currentType);
                combinedWebSocketWrapper.StatusChanged += OnWebsocketStatusChanged;
                _combinedWebSocketWrappers.Add((symbolHash, currentType), combinedWebSocketWrapper);

                ExchangeWebSocket.OnMessageReceivedEventHandler? onSpecificMessageReceived = null;

                // Types other than the three handled here get no message handler, so their socket
                // is opened but its messages are not parsed.
                switch (currentType)
                {
                    case SubscriptionType.Tickers:
                        onSpecificMessageReceived = OnTickerMessageReceived;
                        break;
                    case SubscriptionType.Trades:
                        onSpecificMessageReceived = OnTradeMessageReceived;
                        break;
                    case SubscriptionType.OrderBook:
                        onSpecificMessageReceived = OnOrderbookMessageReceived;
                        break;
                    default:
                        break;
                }

                // The subscription request names just this one symbol for this one type.
                combinedWebSocketWrapper.Connect(WebSocketUrl,
                    [UpBitMarketDataProviderHelper.GetSubscriptionRequest(currentType, [symbol.Name])],
                    Proxy, onSpecificMessageReceived);
            }
        }

        return Task.FromResult(true);
    }

    private bool WebSocketUnsubscriptionAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        lock (_wrapperLock)
        {
            var symbolHash = symbol.GetHashCode();
            foreach (var currentType in subscriptionParams.Type.GetFlags())
            {
                if (!_combinedWebSocketWrappers.TryGetValue((symbolHash, currentType),
                        out var existingWrapper))
                {
                    // Already unsubscribed
                    continue;
                }

                // The socket is torn down only when IsUnsubscribed returns true; otherwise the
                // wrapper is left open and stays in the dictionary.
                if (!existingWrapper.IsUnsubscribed(currentType))
                    continue;

                // The handler is detached before disposal so a final status change from this
                // socket is not forwarded.
                existingWrapper.StatusChanged -= OnWebsocketStatusChanged;
                existingWrapper.Disconnect();
                existingWrapper.Dispose();
                _combinedWebSocketWrappers.Remove((symbolHash, currentType));
            }
        }

        return true;
    }

    /// <summary>
    /// Forwards status changes of combined sockets to subscribers, keeping the socket itself as
    /// sender.
    /// </summary>
    private void OnWebsocketStatusChanged(object? sender, ConnectionStatus e)
    {
        OnSocketStatusChanged?.Invoke(sender, e);
    }

    #endregion

    #region OrderBook and DomDepthInfo

    public async Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        // While banned no REST call is made and the snapshot is reported as not loaded.
        if (IsBanned)
            return false;

        // A null result covers a disposed REST service, REST errors and other failures alike.
        var orderBook = await RequestOrderBookAsync(symbol).ConfigureAwait(false);

        if (orderBook is not null)
        {
            var update = UpBitOrderBookMapper.ToOrderBookUpdate(orderBook, symbol);
            // Marking the update as a snapshot lets the order book replace its state instead of
            // applying a diff.
            update.IsSnapshot = true;
            symbol.OnForceOrderBookUpdate(update);
            symbol.OrderBook.StartProcess();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resubscribing the order book is not supported here; both overloads report false.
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
    /// No DOM depth settings exist for this provider, so these queries return null.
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

    #endregion

    #region Symbols

    /// <summary>
    /// Each symbol gets the exchange-specific order book type.
    /// </summary>
    public OrderBook CreateOrderBook(Symbol symbol) => new UpBitSpotOrderBook(symbol);

    /// <summary>
    /// Get information for all symbols
    /// </summary>
    /// <returns>A collection of SymbolInfo objects</returns>
    public async Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // A missing or disposed REST service yields an empty list, while a failed request yields
        // null, so callers can tell the two apart.
        if (_restService?.IsDisposed != false)
        {
            return [];
        }

        try
        {
            // The caller's token is linked when given; either way the whole request is capped at
            // 120 seconds.
            using var linkedTokenSource = cancellationTokenSource is null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(120));
            //Source: https://global-docs.upbit.com/reference/trading-pair
            var responseSymbols = await _restService.SendPublicAsync<UpBitSymbol[]>("/v1/market/all",
                         HttpMethod.Get, linkedTokenSource.Token)
                         .ConfigureAwait(false);

            // A null body is passed on as null rather than an empty list.
            if (responseSymbols is null)
                return null;

            var symbols = new List<Symbol>();
            foreach (var symbol in responseSymbols)
            {
                // Entries the mapper cannot convert are skipped; every mapped symbol is bound to
                // this provider before being returned.
                var mappedSymbol = symbol.ToSymbol(Exchange);
                if (mappedSymbol is not null)
                {
                    symbols.Add(mappedSymbol);
                    mappedSymbol.Initialize(this);
                }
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
            //DefaultRestException should process required exceptions
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], ex);
        }

        return null;
    }

    #endregion

    #region Klines

    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return this[type].KlineIntervalEquals(klineInterval, timeFrame);
    }

    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        // Besides exact matches, a two-hour timeframe is treated as equal to one-hour klines.
        return timeFrame == KlineIntervalType.TwoHours && klineInterval == KlineIntervalType.OneHour ||
               klineInterval == timeFrame;
    }

    /// <summary>
    /// Request klines of the symbol for the given period
    /// </summary>
    /// <returns>Kline data of the period</returns>
    public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        // While banned an empty result without interval type is returned at once.
        if (IsBanned)
            return new KlineData();

        // Without a caller token the request cannot be cancelled; a token already cancelled throws
        // before any work starts.
        var token = cancellationToken ?? CancellationToken.None;
        token.ThrowIfCancellationRequested();

        // One chunk covers 200 klines: the interval's numeric value times 200, times 1000 to match
        // the millisecond start and end. For a value of 60 a chunk is 12,000,000 ms.
        var intervalMS = (long)intervalType * KlinesCountLimit(intervalType) * 1000;
        // Rounded up so the last partial chunk is kept, e.g. start 0, end 30,000,000 and chunk
        // 12,000,000 gives 2.5, so count 3.
        var count      = (int)Math.Ceiling((decimal)(end - start) / intervalMS);

        // When end is not after start, count is zero or less and an empty result with the interval
        // type is returned.
        if (count <= 0)
            return new KlineData { IntervalType = intervalType };

        // One completion per chunk; continuations run asynchronously so finishing a chunk on a
        // worker thread does not run the consumer inline.
        var completions = new TaskCompletionSource<Kline[]?>[count];
        for (int i = 0; i < count; i++)
            completions[i] = new TaskCompletionSource<Kline[]?>(
                TaskCreationOptions.RunContinuationsAsynchronously);

        var allKlines = new List<Kline>(count);
        int maxRetries = 10;
        // Results are stored by chunk index, so chunks land in time order no matter when they
        // finish.
        var results = new Kline[count][];

        for (int i = 0; i < count; i++)
        {
            int idx = i;
            long periodIntervalStart = start + intervalMS * idx;
            long periodIntervalEnd = Math.Min(end, periodIntervalStart + intervalMS);
            // All chunks are requested in parallel; chunk i covers start + i*chunk up to the
            // smaller of end and that plus one chunk, so the example above gives [0,12M],
            // [12M,24M], [24M,30M].
            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await RequestKlines(symbol, intervalType, periodIntervalStart, periodIntervalEnd, token)
                        .ConfigureAwait(false);
                    completions[idx].TrySetResult(result);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation not caused by the caller's token, such as the 15-second
                    // request timeout, becomes a null result so the chunk is retried.
                    if (!token.IsCancellationRequested)
                        completions[idx].TrySetResult(null);
                    else
                        completions[idx].TrySetCanceled(token);
                }
                catch
                {
                    // Any other failure also becomes null, so the consumer never sees an exception
                    // from a chunk task.
                    completions[idx].TrySetResult(null);
                }
            });
        }

        try
        {
            // Consume from newest (index count-1) to oldest (index 0).
            for (int i = count - 1; i >= 0; i--)
            {
                // Chunks are awaited from newest to oldest, so the callback receives the most
                // recent klines first.
                token.ThrowIfCancellationRequested();
                var klines = await completions[i].Task.ConfigureAwait(false);
                if (klines is null)
                {
                    // A failed chunk is retried up to 10 times with growing delays of 100, 200 …
                    // 1000 ms (5.5 s total), stopping early once banned.
                    int retry = 0;
                    while (retry < maxRetries && !IsBanned)
                    {
                        retry++;
                        token.ThrowIfCancellationRequested();
                        // The delay observes the token, so cancelling during a retry ends
                        // consumption through the OperationCanceledException catch below.
                        await Task.Delay(100 * retry, token).ConfigureAwait(false);
                        long periodIntervalStart = start + intervalMS * i;
                        long periodIntervalEnd = Math.Min(end, periodIntervalStart + intervalMS);
                        klines = await RequestKlines(symbol, intervalType, periodIntervalStart, periodIntervalEnd, token)
                            .ConfigureAwait(false);
                        if (klines is not null)
                            break;
                    }
                }
                // A chunk still null after retries is left out, so the result can have a gap
                // instead of failing the whole request.
                if (klines is not null)
                {
                    results[i] = klines;
                    asyncUpdateKlines?.Invoke(klines, false);
                }
                // null results are silently skipped (let partial history through)
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, ex);
        }
        finally
        {
            // Runs even after cancellation or errors, joining whatever chunks were loaded in
            // oldest-to-newest order.
            for (int i = 0; i < count; i++)
            {
                if (results[i] is not null)
                    allKlines.AddRange(results[i]);
            }
        }

        return new KlineData { Klines = allKlines, IntervalType = intervalType };
    }

    private async Task<Kline[]?> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken)
    {
        // A missing or disposed REST service gives null, which the caller treats as a failed
        // chunk.
        if (_restService?.IsDisposed != false)
            return null;

        try
        {
            // Second-based intervals share one endpoint, day, week and month have their own, and
            // all others fill a minute count into the minutes URI.
            var uri = intervalType switch
            {
                KlineIntervalType.OneSecond or
                KlineIntervalType.FiveSeconds or
                KlineIntervalType.FifteenSeconds or
                KlineIntervalType.ThirtySeconds => "/v1/candles/seconds",
                KlineIntervalType.OneDay        => "/v1/candles/days",
                KlineIntervalType.OneWeek       => "/v1/candles/weeks",
                KlineIntervalType.OneMonth      => "/v1/candles/months",
                _ => string.Format(CultureInfoUtility.DefaultCultureInfo, UpBitConsts.KlinesMinutesURI,
                    UpBitEnumConverters.ConvertToMinuteKlines(intervalType))
            };

            // The request asks for 200 klines ending at the chunk's end time, sent as an ISO-8601
            // UTC string with second precision.
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"market", symbol.Name},
                {"to", DateTimeOffset.FromUnixTimeMilliseconds(end).UtcDateTime
                    .ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture)},
                {"count", KlinesCountLimit(intervalType)}
            };

            var token = cancellationToken ?? CancellationToken.None;

            // Each request has its own 15-second timeout linked with the caller's token; either
            // one cancels the call.
            using var timeoutTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutTokenSource.Token);
            var response = await _restService.SendPublicAsync<UpBitKlineSpot[]>(uri,
                HttpMethod.Get, linkedTokenSource.Token, parameters).ConfigureAwait(false);

            // A successful response lifts any earlier ban flag.
            IsBanned = false;

            // An empty array is returned instead of null, so an empty chunk counts as loaded and
            // is not retried.
            if (response.Length == 0)
                return [];

            // Response is ordered from newest to oldest
            var klines = new Kline[response.Length];
            var last = response.Length - 1;
            for (var i = 0; i < response.Length; i++)
            {
                // The newest-first response is reversed into oldest-first order, converting prices
                // with the symbol's conversion rate.
                klines[i] = UpBitTradeMapper.ToKline(response[last - i], symbol.ConversionRate);
            }

            return klines;
        }
        catch (OperationCanceledException)
        {
            // Timeouts and caller cancellation both return null; the caller decides whether to
            // retry by checking its own token.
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

    #endregion

    #region Ticks

    /// <summary>
    /// Get the latest ticks of the symbol
    /// </summary>
    /// <returns>A collection of Tick objects</returns>
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        // A missing or disposed REST service gives an empty array, the same result as a failed
        // request.
        if (_restService?.IsDisposed != false)
            return [];

        try
        {
            // Requests the latest 500 trades for the symbol.
            var parameters = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
            {
                {"market", symbol.Name},
                {"count", 500}
            };

            var token = cancellationToken ?? CancellationToken.None;

            using var timeoutTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutTokenSource.Token);
            var response = await _restService.SendPublicAsync<UpBitSpotTrade[]>("/v1/trades/ticks",
                HttpMethod.Get, linkedTokenSource.Token, parameters).ConfigureAwait(false);

            // Every successful response lifts the ban flag.
            IsBanned = false;

            var ticks = new Tick[response.Length];
            for (var i = 0; i < response.Length; i++)
            {
                ticks[i] = response[i].ToTick(symbol);
            }

            return ticks;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, [Type, "MarketData", symbol.Type], ex);
        }

        return [];
    }

    #endregion

    public void RemoveSymbols(List<Symbol> removeList)
    {
        // Symbols are matched by ServerHashCode, not by object identity, so copies of a stored
        // symbol also remove it.
        var symbols = Storage.GetSymbols(false);
        for (var i = 0; i < symbols.Length; i++)
        {
            var sym = symbols[i];
            if (removeList.Exists(x => x.ServerHashCode.Equals(sym.ServerHashCode)))
            {
                Storage.Remove(sym);
            }
        }
    }

    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        // Matching symbols are counted first so the array below has exactly the right size; with
        // no match nothing is added.
        var total = 0;

        for (var i = 0; i < addList.Count; i++)
        {
            if (addList[i].Type == symbolType)
                total++;
        }

        if (total == 0)
            return;

        var symbols = new Symbol[total];

        var l = 0;
        for (var i = 0; i < addList.Count; i++)
        {
            var sym = addList[i];
            if (sym.Type != symbolType)
                continue;

            // New Symbol objects are built and filled by Map rather than storing the given ones,
            // and each is bound to this provider.
            var symbol = new Symbol(sym.Name, Exchange.Type, sym.Type);
            sym.Map(symbol);
            symbol.Initialize(this);
            symbols[l++] = symbol;
        }

        Storage.AddRange(symbols, symbolType, insertMode);

        // Sizes are updated for every mode except AddSingle; the cast requires the storage to be
        // the exchange-specific storage type and throws otherwise.
        if (insertMode != SymbolsStorageInsertMode.AddSingle)
            ((UpBitSymbolStorage)Storage).UpdateSymbolsSizes(symbols);
    }

    #region Watchlist

    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // Watchlist subscriptions while not Connected are only logged.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Tickers, Type, SymbolType]);
            return;
        }

        // The batching method runs without being awaited, so this returns before the sockets are
        // opened and its 500 ms pauses do not block the caller.
        WebSocketSubscriptionForChangesAsync(symbols);
    }

    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true,
        bool includeMarkPrice = false)
    {
        // Each symbol is released from the first wrapper that contains it; if IsUnsubscribed
        // returns false the wrapper is left alone.
        lock (_wrapperLock)
        {
            // Only the keys of this map are used below: the set of wrappers that lost at least one
            // symbol.
            Dictionary<WatchlistWebSocketWrapper, List<string>> wrapperSymbolMatch = new(_watchlistWrappers.Count);

            foreach (var symbol in symbols)
            {
                var symbolHashCode = symbol.GetHashCode();
                foreach (var wrapper in _watchlistWrappers)
                {
                    if (!wrapper.Contains(symbolHashCode)) continue;

                    if (!wrapper.IsUnsubscribed(symbolHashCode))
                        break;

                    if (!wrapperSymbolMatch.TryGetValue(wrapper, out var symbolList))
                    {
                        symbolList = new List<string>(
                            MaxSymbolSubscribedCount);
                        wrapperSymbolMatch.Add(wrapper, symbolList);
                    }

                    symbolList.Add(symbol.Name);
                    break;
                }
            }

            // A touched wrapper is always closed and removed; its remaining symbols are then
            // subscribed again from scratch, which may pack them into other sockets.
            foreach (var kvp in wrapperSymbolMatch)
            {
                var wrapper = kvp.Key;
                // The remaining hashes are read before disposal; the symbol lookup is deferred and
                // only runs when ToArray is called below.
                var symbolHashCodeInWrapper = wrapper.GetSubscriptionSymbolHash();
                var subscribedSymbols = symbolHashCodeInWrapper
                    .Select(x => Exchange.SymbolStorage[x])
                    .Where(x => x != null);

                //resubscribe(actualize) only if there are some symbols left in the wrapper
                wrapper.Disconnect();
                wrapper.Dispose();
                _watchlistWrappers.Remove(wrapper);
                // Hashes no longer found in symbol storage are dropped from the new subscription.
                if (symbolHashCodeInWrapper.Count > 0)
                    SubscribeWatchlist(subscribedSymbols.ToArray()!);
            }
        }
    }

    private async Task WebSocketSubscriptionForChangesAsync(IEnumerable<Symbol> symbols)
    {
        // Holds one pending batch of at most 64 symbols, cleared each time a socket is opened for
        // it.
        var socketsSubscriptionsArgs = new List<WatchlistSocketSubscriptionArgs>(
            MaxSymbolSubscribedCount);

        foreach (var symbol in symbols)
        {
            var symbolHash = symbol.GetHashCode();
            WatchlistWebSocketWrapper? wrapper;

            lock (_wrapperLock)
            {
                // The lock is taken per symbol because this method awaits between batches and must
                // not hold it across an await.
                wrapper = _watchlistWrappers.Find(x => x.Contains(symbolHash));
            }

            // already subscribed
            if (wrapper?.IsSubscribed(symbolHash) == true)
                continue;

            var webSocketSubscriptionArgs = new WatchlistSocketSubscriptionArgs(symbolHash, symbol.Name);
            socketsSubscriptionsArgs.Add(webSocketSubscriptionArgs);

            // A new socket is opened only once 64 symbols are collected; smaller remainders are
            // handled after the loop.
            if (socketsSubscriptionsArgs.Count != MaxSymbolSubscribedCount)
                continue;

            var requests =
                new List<ISocketRequest>
                {
                    UpBitMarketDataProviderHelper.GetSubscriptionRequest(SubscriptionType.Tickers,
                        socketsSubscriptionsArgs.Select(x => (string)x.Args))
                };

            // Full batches always get a new socket rather than filling an existing one.
            wrapper = new WatchlistWebSocketWrapper(periodicSubscription: UpBitConsts.GetPeriodicPingArgs());

            lock (_wrapperLock)
            {
                _watchlistWrappers.Add(wrapper);
            }

            // The socket records the symbol hashes of its batch, so later Contains and unsubscribe
            // calls can find it.
            wrapper.Connect(WebSocketUrl, requests,
                socketsSubscriptionsArgs.Select(x => x.SymbolHash), Proxy, OnTickerMessageReceived);
            socketsSubscriptionsArgs.Clear();

            // A 500 ms pause between full batches spaces out socket openings, e.g. 150 symbols
            // open two full sockets with one pause before the remaining 22 are placed.
            await Task.Delay(500).ConfigureAwait(false);
        }

        // The remainder goes to the first connected wrapper whose count plus the remainder stays
        // within 64, or to a new socket when none fits.
        lock (_wrapperLock)
        {
            if (socketsSubscriptionsArgs.Count > 0)
            {
                var requests =
                    new List<ISocketRequest>
                    {
                        UpBitMarketDataProviderHelper.GetSubscriptionRequest(SubscriptionType.Tickers,
                            socketsSubscriptionsArgs.Select(x => (string)x.Args))
                    };

                var wrapper = _watchlistWrappers.Find(x => x.WebSocket?.Status == ConnectionStatus.Connected &&
                                                           x.SubscriptionsCount + socketsSubscriptionsArgs.Count <=
                                                           MaxSymbolSubscribedCount);

                if (wrapper is null)
                {
                    wrapper = new WatchlistWebSocketWrapper(periodicSubscription: UpBitConsts.GetPeriodicPingArgs());
                    _watchlistWrappers.Add(wrapper);
                    wrapper.Connect(WebSocketUrl, requests,
                        socketsSubscriptionsArgs.Select(x => x.SymbolHash), Proxy, OnTickerMessageReceived);
                }
                else
                {
                    // Each hash is registered on the reused wrapper before the added subscription
                    // request is sent through it.
                    foreach (var arg in socketsSubscriptionsArgs)
                        wrapper.IsSubscribed(arg.SymbolHash);
                    wrapper.Subscribe(requests);
                }
            }
        }
    }

    #endregion Watchlist

    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Trades, Type, SymbolType]);
            return;
        }

        // Listing works like the watchlist but on the trade channel and synchronously, all under
        // one lock with no pauses between batches.
        var socketsSubscriptionsArgs = new List<WatchlistSocketSubscriptionArgs>(
            MaxSymbolSubscribedCount);

        lock (_wrapperLock)
        {
            foreach (var symbol in symbols)
            {
                var symbolHash = symbol.GetHashCode();
                // A symbol already in a listing socket is skipped if IsSubscribed returns true for
                // it.
                var wrapper = _listingWrappers.Find(x => x.Contains(symbolHash));

                // already subscribed
                if (wrapper?.IsSubscribed(symbolHash) == true)
                    continue;

                var webSocketSubscriptionArgs = new WatchlistSocketSubscriptionArgs(symbolHash, symbol.Name);
                socketsSubscriptionsArgs.Add(webSocketSubscriptionArgs);

                if (socketsSubscriptionsArgs.Count == MaxSymbolSubscribedCount)
                {
                    var requests =
                        new List<ISocketRequest>
                        {
                            UpBitMarketDataProviderHelper.GetSubscriptionRequest(SubscriptionType.Trades,
                                socketsSubscriptionsArgs.Select(x => (string)x.Args))
                        };

                    wrapper = new ListingWebSocketWrapper(periodicSubscription: UpBitConsts.GetPeriodicPingArgs());
                    _listingWrappers.Add(wrapper);
                    // The handler lambda drops the socket and receive time and passes only the
                    // payload to HandleListing.
                    wrapper.Connect(WebSocketUrl, requests,
                        socketsSubscriptionsArgs.Select(x => x.SymbolHash), Proxy, (_, data, _) => HandleListing(data));
                    socketsSubscriptionsArgs.Clear();
                }
            }

            // Remaining symbols join a connected listing socket that has room for all of them,
            // otherwise a new socket is opened.
            if (socketsSubscriptionsArgs.Count > 0)
            {
                var requests =
                    new List<ISocketRequest>
                    {
                        UpBitMarketDataProviderHelper.GetSubscriptionRequest(SubscriptionType.Trades,
                            socketsSubscriptionsArgs.Select(x => (string)x.Args))
                    };

                var wrapper = _listingWrappers.Find(x => x.WebSocket?.Status == ConnectionStatus.Connected &&
                                                         x.SubscriptionsCount + socketsSubscriptionsArgs.Count <=
                                                         MaxSymbolSubscribedCount);

                if (wrapper is null)
                {
                    wrapper = new ListingWebSocketWrapper(periodicSubscription: UpBitConsts.GetPeriodicPingArgs());
                    _listingWrappers.Add(wrapper);
                    wrapper.Connect(WebSocketUrl, requests,
                        socketsSubscriptionsArgs.Select(x => x.SymbolHash), Proxy, (_, data, _) => HandleListing(data));
                }
                else
                {
                    foreach (var arg in socketsSubscriptionsArgs)
                        wrapper.IsSubscribed(arg.SymbolHash);
                    wrapper.Subscribe(requests);
                }
            }
        }
    }

    public void UnsubscribeListing(Symbol symbol)
    {
        lock (_wrapperLock)
        {
            // Only the first listing wrapper containing the symbol is touched, and only if
            // IsUnsubscribed returns true.
            Dictionary<ListingWebSocketWrapper, List<string>> wrapperSymbolMatch = new(_listingWrappers.Count);
            var symbolHashCode = symbol.GetHashCode();
            foreach (var wrapper in _listingWrappers)
            {
                if (!wrapper.Contains(symbolHashCode)) continue;

                if (!wrapper.IsUnsubscribed(symbolHashCode))
                    break;

                if (!wrapperSymbolMatch.TryGetValue(wrapper, out var symbolList))
                {
                    symbolList = new List<string>(
                        MaxSymbolSubscribedCount);
                    wrapperSymbolMatch.Add(wrapper, symbolList);
                }

                symbolList.Add(symbol.Name);
                break;
            }

            // The touched wrapper is closed and its remaining symbols, if any, are subscribed
            // again through SubscribeListing.
            foreach (var kvp in wrapperSymbolMatch)
            {
                var wrapper = kvp.Key;
                var symbolHashCodeInWrapper = wrapper.GetSubscriptionSymbolHash();
                var subscribedSymbols = symbolHashCodeInWrapper
                    .Select(x => Exchange.SymbolStorage[x])
                    .Where(x => x != null);

                //resubscribe(actualize) only if there are some symbols left in the wrapper
                wrapper.Disconnect();
                wrapper.Dispose();
                _listingWrappers.Remove(wrapper);
                if (symbolHashCodeInWrapper.Count > 0)
                    SubscribeListing(subscribedSymbols.ToList()!);
            }
        }
    }

    private UpBitRestService CreateRestService()
    {
        // The HTTP client is built from the custom handler and proxy; the flag passed tells the
        // service whether either of them is in use.
        return new UpBitRestService(HttpUtility.Create(_handler, Proxy, null), UpBitConsts.DefaultBaseRESTUrl,
            Proxy != null || _handler != null);
    }

    /// <summary>
    /// Request order book snapshot of the symbol
    /// </summary>
    /// <returns>OrderBook Response for given symbol</returns>
    private async Task<UpBitSpotOrderBookResponse?> RequestOrderBookAsync(Symbol symbol)
    {
        if (_restService?.IsDisposed != false)
        {
            return null;
        }

        try
        {
            // Asks for up to 1000 levels for one market; only the fixed 15-second timeout can
            // cancel this request.
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                {"markets", symbol.Name},
                {"count", 1000}
            };
            using var timeoutTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var responses = await _restService.SendPublicAsync<UpBitSpotOrderBookResponse[]>("/v1/orderbook",
                HttpMethod.Get, timeoutTokenSource.Token, parameters).ConfigureAwait(false);

            IsBanned = false;

            // The endpoint returns an array; the first entry is the book for the requested market,
            // or null when the array is empty.
            return responses?.FirstOrDefault();
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOrderBookFailed, [Type, SymbolType, "MarketData"],
                ex);
        }

        return null;
    }

    private async Task<long?> GetServerTimeAsync()
    {
        // A missing or disposed REST service gives null, which ConnectAsync treats as a failed
        // connect.
        if (_restService?.IsDisposed != false)
            return null;

        try
        {
            using var timeoutTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The local time is taken just before sending so the round trip covers the whole
            // request.
            var requestStart = TradingCore.GetFastUnixTimeMs();

            var response = await _restService.SendPublicAsync<HttpResponseMessage>("/v1/ticker",
                HttpMethod.Get, timeoutTokenSource.Token, UpBitConsts.ServerTimeQuery).ConfigureAwait(false);

            // The server time comes from the HTTP Date header; without it the call fails.
            if (!response.Headers.Date.HasValue)
                return null;

            using var content = response.Content;
            // The same ticker response is also parsed to refresh the KRW conversion rate.
            var tickers = JsonSerializer.Generic.Utf8.Deserialize<UpBitSpotTicker[]>(
                await content.ReadAsByteArrayAsync(timeoutTokenSource.Token).ConfigureAwait(false));

            var lastPrice = tickers?.FirstOrDefault()?.LastPrice;
            // The rate is the inverse of the last price, e.g. a last price of 1,350 gives 1/1350,
            // later rounded to 0.00074074.
            if (lastPrice.HasValue)
                UpdateConversionRate(decimal.One / lastPrice.Value);

            var requestEnd = TradingCore.GetFastUnixTimeMs();
            // The Date header has whole-second precision, so each offset sample can be off by up
            // to about a second.
            var serverTime = new DateTimeOffset(response.Headers.Date.Value.UtcDateTime).ToUnixTimeMilliseconds();
            var roundTrip = requestEnd - requestStart;

            // A negative round trip means the local clock went backwards; the server time is
            // returned but no sample is recorded.
            if (roundTrip < 0)
                return serverTime;

            // The offset compares server time with the midpoint of the request: start 1000, end
            // 1200 and server 1150 give round trip 200, midpoint 1100, offset 50.
            var offset = serverTime - (requestStart + roundTrip / 2);
            // Only round trips up to 500 ms feed the syncer, so slow responses do not skew the
            // offset.
            if (roundTrip <= 500)
                TimeSyncer.AddSample(roundTrip, offset);

            return serverTime;
        }
        catch (DefaultRestException ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType, "MarketData"], ex);
            ex.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Exchange.Type, SymbolType.Future, "Market"], ex);
        }

        return null;
    }

    private void UpdateConversionRate(decimal rate)
    {
        var symbols = Exchange.SymbolStorage.GetSymbols(SymbolType.Spot, false);
        // Rounded to 8 decimal places with midpoint values rounded away from zero.
        rate = decimal.Round(rate, 8, MidpointRounding.AwayFromZero);

        foreach (var symbol in symbols)
        {
            // Only spot symbols quoted in KRW get the rate; all others keep their current value.
            if (string.Equals(symbol.QuoteAsset, "KRW", StringComparison.Ordinal))
                symbol.ConversionRate = rate;
        }
    }

    #region Handle Order Messages

    private void HandleListing(ReadOnlySpan<byte> data)
    {
        try
        {
            // Keep-alive ping replies are ignored before any parsing.
            if (data.SequenceEqual(UpBitConsts.PingResponse))
                return;


            // Only the first trade of the message is used, since one trade is enough to show the
            // symbol is trading.
            var response = (JsonSerializer.Generic.Utf8.Deserialize<UpBitSpotTradeMessage[]>(ref data))?.FirstOrDefault();

            if (response is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.CannotDeserializeIncomingPacket,
                    ["UpBitSpotTradeMessage", Encoding.UTF8.GetString(data)]);
                return;
            }

            // Trades for symbols not in storage are ignored.
            var symbol = Exchange.SymbolStorage[response.Symbol, SymbolType];

            if (symbol is not null)
            {
                // The symbol stops being watched before its status changes, so no further trades
                // trigger this path again.
                UnsubscribeListing(symbol);

                // A copy with status Trading is written back in Modify mode rather than changing
                // the stored symbol in place.
                var updatedSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(updatedSymbol);
                updatedSymbol.Status = TradeStatus.Trading;

                // Storage is updated with the copy so listeners of the storage see the new status.
                Storage.AddRange(new[] { updatedSymbol }, SymbolType, SymbolsStorageInsertMode.Modify);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
        }
    }

    private void OnTradeMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> incomeData,
        long receivedAtMs)
    {
        try
        {
            // Ping replies share the socket with data and are skipped here.
            if (incomeData.SequenceEqual(UpBitConsts.PingResponse))
                return;

            // One message can hold several trades; each is turned into a tick for its own symbol.
            var trades = JsonSerializer.Generic.Utf8.Deserialize<UpBitSpotTradeMessage[]>(ref incomeData);
            if (trades is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.CannotDeserializeIncomingPacket,
                    ["UpBitSpotTradeMessage", Encoding.UTF8.GetString(incomeData)]);
                return;
            }

            foreach (var trade in trades)
            {
                // A trade for a symbol not in storage is logged with the trade itself.
                var symbol = Exchange.SymbolStorage[trade.Symbol, SymbolType];
                if (symbol is null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, [Exchange.Type, trade]);
                    return;
                }

                // Ticks are pushed in message order to the symbol.
                var tick = UpBitTradeMapper.ToTick(trade, symbol);
                symbol.OnTickUpdate(tick);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(incomeData), ex);
        }
    }

    private void OnTickerMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> incomeData,
        long receivedAtMs)
    {
        try
        {
            // Ping replies are skipped before deserializing.
            if (incomeData.SequenceEqual(UpBitConsts.PingResponse))
                return;

            var tickers = (JsonSerializer.Generic.Utf8.Deserialize<UpBitSpotTickerMessage[]>(ref incomeData));
            if (tickers is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.CannotDeserializeIncomingPacket,
                    ["UpBitSpotTickerMessage", Encoding.UTF8.GetString(incomeData)]);
                return;
            }

            foreach (var ticker in tickers)
            {
                // A ticker for an unknown symbol ends handling of this message.
                var symbol = Exchange.SymbolStorage[ticker.Symbol, SymbolType];
                if (symbol is null)
                    return;

                // The mapper can return no ticker; only real values reach the symbol.
                var tick = UpBitTradeMapper.ToTicker(ticker, Exchange, SymbolType);
                if (tick != null)
                    symbol.OnTickersUpdate(tick.Value);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(incomeData), ex);
        }
    }

    private void OnOrderbookMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> incomeData,
        long receivedAtMs)
    {
        try
        {
            if (incomeData.SequenceEqual(UpBitConsts.PingResponse))
                return;

            // Only the first order book entry of the message is applied.
            var orderbook = (JsonSerializer.Generic.Utf8.Deserialize<UpBitSpotOrderbookMessage[]>(ref incomeData))
                ?.FirstOrDefault();

            if (orderbook is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.CannotDeserializeIncomingPacket,
                    ["UpBitSpotOrderBookMessage", Encoding.UTF8.GetString(incomeData)]);
                return;
            }

            var symbol = Exchange.SymbolStorage[orderbook.Symbol, SymbolType];
            if (symbol is null)
                return;

            // The mapper can return null, in which case the message is dropped.
            var update = UpBitOrderBookMapper.ToOrderBookUpdate(orderbook, symbol);

            if (update is null)
                return;

            // The order book update is applied before any latency measurement, so the ping setting
            // does not delay data.
            symbol.OnOrderBookUpdate(update);

            // Latency is measured only when the DOM ping display is enabled in the configuration.
            if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
            {
                // Local receive time is shifted by the synced offset to server time, e.g. received
                // 10,000, offset 50, timestamp 9,980 gives a ping of 70 ms.
                var ping = receivedAtMs + TimeSyncer.OffsetMs - orderbook.Timestamp;
                // Zero or negative values, caused by offset error, are not recorded.
                if (ping <= 0) return;

                TradeApp.Core.Utils.PingHandler.AddMarketSample(symbol, ping);

                // Samples are recorded during warm-up too, but the UI is only updated after it.
                if (symbol.IsPingWarmedUp)
                {
                    // Once warmed up, the UI gets a new ping at most every 300 ms per symbol.
                    if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                    {
                        TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                        symbol.LastPingUIUpdate = receivedAtMs;
                    }
                }
                else if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                {
                    // The first message only starts the 5-second warm-up timer; warm-up ends on
                    // the first message at least 5 s later.
                    if (symbol.LastPingUIUpdate == 0)
                    {
                        symbol.LastPingUIUpdate = receivedAtMs;
                        return;
                    }
                    symbol.IsPingWarmedUp = true;
                }
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(incomeData), ex);
        }
    }

    #endregion

    #region Exchange Loop

    private async Task InitializeExchangeLoopAsync()
    {
        // A running loop is stopped before a new one starts, so reconnecting never leaves two
        // timers running.
        if (_exchangeLoopTask is not null && !_exchangeLoopTask.IsCompleted)
            await ShutdownExchangeLoopAsync().ConfigureAwait(false);

        // The token is captured in a local so the loop keeps using its own token even after the
        // field is replaced or set to null.
        _exchangeLoopCancellationToken = new CancellationTokenSource();
        var cancellationToken = _exchangeLoopCancellationToken.Token;
        _exchangeLoopTask = Task.Run(async () =>
        {
            // Waits 20 seconds before each refresh, so the first refresh after connect comes 20 s
            // later; failures are ignored and the loop goes on.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation during the wait ends the loop without another server-time
                    // request.
                    break;
                }

                //update Server Time
                _ = await GetServerTimeAsync()
                    .ConfigureAwait(false);
            }
        });
    }

    private async Task ShutdownExchangeLoopAsync()
    {
        // The source is cancelled and disposed only once; the field is cleared so a second
        // shutdown skips this step.
        if (_exchangeLoopCancellationToken is not null && !_exchangeLoopCancellationToken.IsCancellationRequested)
        {
            // The loop is cancelled before its task is awaited so the pending 20-second delay ends
            // right away.
            await _exchangeLoopCancellationToken.CancelAsync().ConfigureAwait(false);
            _exchangeLoopCancellationToken.Dispose();
            _exchangeLoopCancellationToken = null;
        }

        if (_exchangeLoopTask is not null)
        {
            // Waits at most one second for the loop to finish; the task reference is dropped
            // either way.
            await Task.WhenAny(_exchangeLoopTask, Task.Delay(1000)).ConfigureAwait(false);
            _exchangeLoopTask = null;
        }
    }

    #endregion

    /// <summary>
    /// Combined sockets detach the status handler; watchlist and listing sockets never attach it,
    /// so their shutdowns skip that step.
    /// </summary>
    private Task WebSocketShutdownIfNotDisposed(BaseWebSocketWrapper webSocket) =>
        WebSocketShutdown(webSocket, unsubscribeStatusChanged: true);

    private Task WebSocketShutdownIfNotDisposedWithoutUnsubscribe(BaseWebSocketWrapper webSocket) =>
        WebSocketShutdown(webSocket, unsubscribeStatusChanged: false);

    private Task ListingWebSocketShutdownIfNotDisposed(BaseWebSocketWrapper webSocket) =>
        WebSocketShutdown(webSocket, unsubscribeStatusChanged: false);

    /// <summary>
    /// The handler is removed before disconnecting so the shutdown's own status changes are not
    /// forwarded to subscribers.
    /// </summary>
    private async Task WebSocketShutdown(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        if (unsubscribeStatusChanged)
            webSocket.StatusChanged -= OnWebsocketStatusChanged;
        // The socket is disconnected before disposal and awaited, so UnsubscribeAllAsync finishes
        // only after every socket has closed.
        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }
}

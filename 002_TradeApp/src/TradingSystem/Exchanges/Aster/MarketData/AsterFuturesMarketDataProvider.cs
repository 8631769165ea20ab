/*
 * Supplies futures market data for one exchange through REST requests and websocket streams.
 * ConnectAsync must run first: it replaces the REST service, proves the link by fetching server
 * time, loads symbols once, marks the provider Connected and then starts a loop that re-syncs
 * server time every 20 seconds. The subscribe methods log and return when Status is not Connected.
 * Websockets fall into three lists (watchlist tickers and funding, per-symbol combined streams,
 * and trade streams that watch pre-trading symbols), and all three are guarded by one lock. The
 * time syncer's offset is shared by several methods: it shifts funding times onto the local clock
 * and is used to measure order book latency.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using EnumsNET;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Enums;
using Braroro.Utils;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.TradingSystem.Exchanges.Aster.MarketData;

/// <summary>
/// Aster Futures market data provider implementing IMarketDataProvider interface.
/// </summary>
internal sealed class AsterFuturesMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
    #region Fields

    /// <summary>
    /// Watchlist sockets. Each one carries ticker and, optionally, funding streams for a batch of
    /// keys, and is opened once a batch reaches MaxSymbolSubscribedCount keys. Entries are symbol
    /// hash codes and the keys made by GetFundingHashCode.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _allMarketWebsockets = [];
    /// <summary>
    /// Holds one combined socket per symbol, found by OwnerHash, which is the symbol's GetHashCode
    /// value. Several stream types for that symbol share the socket.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _combinedWebsockets = [];
    /// <summary>
    /// Holds one listing socket per pre-trading symbol. SubscribeListing creates a new wrapper for
    /// each symbol not yet tracked, and UnsubscribeListing disposes it once the symbol starts
    /// trading.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> _onListingWebsockets = [];
    /// <summary>
    /// Guards all three socket lists. UnsubscribeAllAsync only copies the lists while holding it
    /// and awaits the disconnects after releasing it, so the lock is never held across an await.
    /// </summary>
    private readonly Lock _wsLock = new();
    /// <summary>
    /// Optional handler passed to HttpUtility.Create when the REST service is built. If it is
    /// present, the service is also constructed with its third argument set to true.
    /// </summary>
    private readonly HttpMessageHandler? _httpMessageHandler;
    /// <summary>
    /// Batch size for watchlist sockets and the limit handed to each listing socket. With funding
    /// streams on, each symbol uses two keys, so a batch holds 50 symbols instead of 100.
    /// </summary>
    private readonly int _maxSymbolSubscribedCount = 100;

    /// <summary>
    /// Replaced on every ConnectAsync. Each REST method first checks that it is non-null and not
    /// disposed, and returns an empty result otherwise.
    /// </summary>
    private AsterBaseRestService? _restSvc;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    /// <summary>
    /// Cancels the 20-second server-time loop. It is set to null once
    /// StopBackgroundStatusChecksAsync has cancelled and disposed it.
    /// </summary>
    private CancellationTokenSource _statusCheckCancellationSource;
    private Task _statusCheckTask;
    /// <summary>
    /// Set after the first successful symbol download, so later reconnects skip that request unless
    /// symbols came from gRPC anyway.
    /// </summary>
    private bool _requestSymbolsFromMemory;
    private EventHandler? _connect;
    private EventHandler? _disconnect;
    private EventHandler<ConnectionStatus>? _statusChanged;
    private EventHandler<ConnectionStatus>? _socketStatusChanged;

    /// <summary>
    /// Collects round-trip and offset samples from GetServerTimeAsync. Its OffsetMs is treated as
    /// server time minus local time by the funding and latency code.
    /// </summary>
    private readonly ServerTimeSyncer _timeSyncer = new();
    private ExchangeCredential _credential;
    #endregion

    #region Events

    public event EventHandler? OnConnect
    {
        add => _connect += value;
        remove => _connect -= value;
    }

    public event EventHandler? OnDisconnect
    {
        add => _disconnect += value;
        remove => _disconnect -= value;
    }

    public event EventHandler<ConnectionStatus>? OnStatusChanged
    {
        add => _statusChanged += value;
        remove => _statusChanged -= value;
    }

    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged
    {
        add => _socketStatusChanged += value;
        remove => _socketStatusChanged -= value;
    }

    public ServerTimeSyncer TimeSyncer => _timeSyncer;

    #endregion

    #region System Fields

    /// <summary>
    /// Returns null unless the exchange routes all traffic through its proxy. The null value then
    /// reaches HttpUtility.Create and every websocket Connect call.
    /// </summary>
    public ExchangeProxy Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;

    public ExchangeCredential Credential
    {
        get => _credential;
        set => _credential = value;
    }

    #endregion

    #region Properties

    public IExchange Exchange { get; private set; }

    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

    public MarketDataProviderType Type { get; }

    /// <summary>
    /// The setter raises OnStatusChanged only when the value actually changes, so repeated
    /// assignments of the same status stay silent.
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
            _statusChanged?.Invoke(this, _status);
        }
    }

    /// <summary>
    /// Collapses the detailed connection status into three states: None, Disconnected and Disposed
    /// count as disconnected, and every transitional state counts as in progress.
    /// </summary>
    public ExchangeStatus ShortStatus
    {
        get
        {
            switch (Status)
            {
                case ConnectionStatus.None:
                case ConnectionStatus.Disconnected:
                case ConnectionStatus.Disposed:
                    return ExchangeStatus.Disconnected;
                case ConnectionStatus.Connected:
                    return ExchangeStatus.Connected;
                case ConnectionStatus.Connecting:
                case ConnectionStatus.Disconnecting:
                case ConnectionStatus.Reconnecting:
                    return ExchangeStatus.InProgress;
                default:
                    throw new InvalidOperationException($"Unsupported connection status: {ShortStatus}");
            }
        }
    }

    public int MaxSymbolSubscribedCount => _maxSymbolSubscribedCount;
    public bool IsBanned { get; set; }
    public bool KlinesHasCloseState => true;
    public bool CacheSavingEnabled => true;
    public bool HasCombinedDepth => false;
    public string DefaultAsset => "USDT";

    private static SymbolType SymbolType => SymbolType.Future;

    /// <summary>
    /// Hands off to the exchange's provider for the requested symbol type. The three-argument
    /// KlineIntervalEquals overload relies on this.
    /// </summary>
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    #endregion

    #region Constructors

    /// <summary>
    /// The credential starts as null because only public endpoints are called here. The handler,
    /// which may be null, is kept for CreateService.
    /// </summary>
    public AsterFuturesMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null)
    {
        Type = type;
        Exchange = exchange;
        Credential = null;
        _httpMessageHandler = handler;
    }

    #endregion

    #region Methods

    public int StartDayTimeframe(Symbol symbol)
    {
        return 0;
    }

    public long StartWeekTimeframe(Symbol symbol)
    {
        return 345600L;
    }

    /// <summary>
    /// RequestKlines uses this 1000-candle limit as the chunk size when it splits a time range into
    /// parallel requests.
    /// </summary>
    public int KlinesCountLimit(KlineIntervalType interval)
    {
        return 1000;
    }

    /// <summary>
    /// Each symbol gets an order book of the exchange-specific type. RequestOrderBookSnapshot and
    /// the combined-stream handlers later fill it.
    /// </summary>
    public OrderBook CreateOrderBook(Symbol symbol)
    {
        return new AsterOrderBook(symbol);
    }

    /// <summary>
    /// Makes two passes over the list. The first counts futures entries so the array is sized
    /// exactly, and the second builds them. If no entry is a future, storage is left untouched.
    /// </summary>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        int count = 0;
        for (int i = 0; i < addList.Count; i++)
        {
            if (addList[i].Type == SymbolType)
            {
                count++;
            }
        }

        if (count == 0)
        {
            return;
        }

        var symbols = new Symbol[count];
        var index = 0;
        for (var i = 0; i < addList.Count; i++)
        {
            var symbolSchema = addList[i];
            if (symbolSchema.Type != SymbolType)
            {
                continue;
            }

            // A fresh Symbol is built and filled through Map rather than storing the incoming
            // instance. Initialize then binds it to this provider before it goes into storage.
            var symbol = new Symbol(symbolSchema.Name, Exchange.Type, symbolSchema.Type);
            symbolSchema.Map(symbol);
            symbol.Initialize(this);

            symbols[index++] = symbol;
        }

        Storage.AddRange(symbols, SymbolType, insertMode);
    }

    /// <summary>
    /// Returns false without doing anything when the provider is already Connected or Disabled.
    /// Every failure path resets Status to Disconnected and returns false.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource cancellationTokenSource = null)
    {
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
        {
            return false;
        }

        Status = ConnectionStatus.Connecting;
        try
        {
            // The previous REST service is disposed before a new one is created, so a reconnect
            // never leaves two services alive.
            _restSvc?.Dispose();
            _restSvc = CreateService();
            // A null server time means the REST link failed or the service is unusable, and this
            // is the connection's only liveness test.
            if (!(await GetServerTimeAsync().ConfigureAwait(false)).HasValue)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // Symbols are downloaded only when gRPC did not provide them and no earlier connect
            // has already downloaded them. A failed download aborts the connect.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_requestSymbolsFromMemory)
            {
                if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false))
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }

                _requestSymbolsFromMemory = true;
            }

            Status = ConnectionStatus.Connected;
            // The time-sync loop starts before OnConnect fires, so subscribers see a provider that
            // is already syncing.
            await RunBackgroundStatusChecksAsync().ConfigureAwait(false);
            _connect?.Invoke(this, EventArgs.Empty);

            // Status must already be Connected here, because SubscribeListing refuses to run
            // otherwise. Every stored pre-trading future gets a trade stream that signals when it
            // opens.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));

            // Returns true straight away if the symbols manager is connected. Otherwise it
            // requests symbols again and returns the result of that request.
            return TradingCore.SymbolsManager.State == ConnectionStatus.Connected ||
                   await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.MarketDataProviderConnectionError, [Type, SymbolType], exception);
            Status = ConnectionStatus.Disconnected;
        }

        return false;
    }

    /// <summary>
    /// Returns false when already Disconnected. If any step throws, the error is logged and false
    /// is returned with Status left at Disconnecting, and OnDisconnect is not raised.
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
            // The time loop is stopped first so it cannot call the REST service while that service
            // is being disposed below.
            await StopBackgroundStatusChecksAsync().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // Clear subscription tracking (websockets already disconnected by UnsubscribeAllAsync)
            lock (_wsLock)
            {
                _combinedWebsockets.Clear();
                _allMarketWebsockets.Clear();
                _onListingWebsockets.Clear();
            }

            _restSvc?.Dispose();
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, [SymbolType, Type], exception);
            return false;
        }

        Status = ConnectionStatus.Disconnected;
        _disconnect?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Disposal is simply a full disconnect: the sockets, the time loop and the REST service are
    /// all released through DisconnectAsync.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an empty list when there is no usable REST service or when the request fails.
    /// Exchange errors are processed and logged, and any other error is only logged.
    /// </summary>
    public async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource cancellationTokenSource = null)
    {
        try
        {
            if (_restSvc is not { IsDisposed: false })
            {
                return [];
            }

            // The caller's token, if there is one, is linked so that either the caller or the
            // 120-second timeout below can cancel the request.
            using var linkedTokenSource = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            // Set timeout for symbol info requests
            linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            var symbols = AsterSymbolMapper.ToSymbols(await _restSvc.SendPublicAsync<AsterFuturesExchangeInfo>("/fapi/v3/exchangeInfo", HttpMethod.Get, linkedTokenSource.Token).ConfigureAwait(false), Exchange);
            // Each mapped symbol is bound to this provider so that its later requests and
            // subscriptions come back here.
            symbols.ForEach(ApplySymModifications);
            return symbols;

            void ApplySymModifications(Symbol symbol)
            {
                symbol.Initialize(this);
            }
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType);
            LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType.Future, "MarketData"], exception);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType.Future, "MarketData"], exception);
        }

        return [];
    }

    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return this[type].KlineIntervalEquals(klineInterval, timeFrame);
    }

    /// <summary>
    /// Intervals match only when they are identical; this exchange has no equivalent intervals
    /// under different values.
    /// </summary>
    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return klineInterval == timeFrame;
    }

    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
    }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
    }

    /// <summary>
    /// Splits [start, end] into chunks of KlinesCountLimit candles and fetches them all in
    /// parallel. It then collects them newest chunk first, retrying any that failed. On
    /// cancellation or an invalid symbol status it returns an empty result; other errors are logged
    /// and whatever was collected is returned.
    /// </summary>
    public async Task<KlineData> RequestKlines(
        Symbol symbol,
        KlineIntervalType intervalType,
        long start,
        long end,
        CancellationToken? cancellationToken,
        Action<Kline[], bool> asyncUpdateKlines)
    {
        // The interval value is treated as seconds (see intervalMs below), so intervals shorter
        // than 60 get an empty result with only IntervalType set.
        if ((int)intervalType < 60)
        {
            return new KlineData() { IntervalType = intervalType };
        }

        if (IsBanned || symbol.Status != TradeStatus.Trading)
        {
            return new KlineData() {IntervalType = intervalType};
        }

        var rcvToken = cancellationToken ?? CancellationToken.None;
        rcvToken.ThrowIfCancellationRequested();

        // Example: an interval value of 60 gives intervalMs = 60,000 and chunkMs = 60,000,000. A
        // range of 150,000,000 ms gives 2.5, which rounds up to 3 chunks.
        var intervalMs = (int)intervalType * 1000L;
        var chunkMs = intervalMs * KlinesCountLimit(intervalType);
        var chunkCount = (int)Math.Ceiling((decimal)(end - start) / chunkMs);

        // If end is not after start, the chunk count is zero or negative, and no request is made.
        if (chunkCount <= 0)
        {
            return new KlineData(){IntervalType = intervalType};
        }

        // One completion source per chunk lets the collection loop await the chunks in any order.
        // RunContinuationsAsynchronously keeps that loop from resuming inline on a worker thread.
        var chunkSources = new TaskCompletionSource<AsterKlineData>[chunkCount];
        for (var i = 0; i < chunkCount; i++)
        {
            chunkSources[i] = new TaskCompletionSource<AsterKlineData>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        var klineInfo = new AsterKlineData();
        const int maxRetryCount = 10;

        for (var i = 0; i < chunkCount; i++)
        {
            var index = i;
            var chunkStart = start + chunkMs * index;
            // The last chunk is clipped to end. The limit counts the interval boundaries in the
            // chunk with both ends included, and RequestKlinesChunkAsync raises it to at least 1.
            var chunkEnd = Math.Min(end, chunkStart + chunkMs);
            var limit = (int)((chunkEnd - chunkStart) / intervalMs) + 1;
            // Fire-and-forget worker. It completes its source with data on success and with null
            // on failure or on a timeout the caller did not ask for. It is marked cancelled only
            // when the caller's token fired, which makes the await below throw.
            _ = Task.Run(async () =>
            {
                try
                {
                    var data = await RequestKlinesChunkAsync(symbol, intervalType, chunkStart, chunkEnd, limit, rcvToken).ConfigureAwait(false);
                    chunkSources[index].TrySetResult(data);
                }
                catch (OperationCanceledException)
                {
                    if (!rcvToken.IsCancellationRequested)
                    {
                        chunkSources[index].TrySetResult(null);
                    }
                    else
                    {
                        chunkSources[index].TrySetCanceled(rcvToken);
                    }
                }
                catch
                {
                    chunkSources[index].TrySetResult(null);
                }
            });
        }

        try
        {
            // The loop walks backwards, so asyncUpdateKlines and the merged result receive the
            // newest chunk first.
            for (var i = chunkCount - 1; i >= 0; i--)
            {
                rcvToken.ThrowIfCancellationRequested();

                var klines = (await chunkSources[i].Task.ConfigureAwait(false))?.KlineData;
                // Retries a null chunk up to 10 times, one after another, unless the provider
                // becomes banned. The waits are 100, 200, … 1000 ms, or 5.5 seconds in total
                // before the last try.
                for (var r = 0; klines == null && r < maxRetryCount && !IsBanned; r++)
                {
                    rcvToken.ThrowIfCancellationRequested();

                    await Task.Delay(100 * (r + 1), rcvToken).ConfigureAwait(false);

                    var chunkStart = start + chunkMs * i;
                    var chunkEnd = Math.Min(end, chunkStart + chunkMs);
                    var limit = (int)((chunkEnd - chunkStart) / intervalMs) + 1;
                    var info = await RequestKlinesChunkAsync(symbol, intervalType, chunkStart, chunkEnd, limit, rcvToken).ConfigureAwait(false);
                    klines = info?.KlineData;
                }

                // A chunk that is still null after the retries is skipped, which leaves a gap in
                // the result rather than failing the whole request.
                if (klines != null)
                {
                    // Each chunk is mapped on its own and handed to the callback straight away
                    // with false, so the caller can draw partial history before the full result is
                    // ready.
                    if (asyncUpdateKlines != null)
                    {
                        var inf = new AsterKlineData();
                        inf.KlineData.AddRange(klines);
                        var klns = AsterKlineMapper.ToKlines(inf);
                        klns.IntervalType = intervalType;
                        asyncUpdateKlines(klns.Klines.ToArray(), false);
                    }

                    klineInfo.KlineData.AddRange(klines);
                }
            }
        }
        catch (InvalidSymbolStatusException)
        {
            return new KlineData() { IntervalType = intervalType };
        }
        catch (OperationCanceledException)
        {
            return new KlineData() { IntervalType = intervalType };
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, exception);
        }

        // Reached after success or after a logged error, so the result can hold only the chunks
        // collected before the failure.
        var resultInfo = AsterKlineMapper.ToKlines(klineInfo);
        resultInfo.IntervalType = intervalType;
        return resultInfo;
    }

    /// <summary>
    /// Uses a 15-second timeout linked with the caller's token. Success clears IsBanned. An
    /// exchange error returns an empty object without logging, and any other error is logged before
    /// the empty object is returned.
    /// </summary>
    public async Task<AsterFuturesOpenInterestData> RequestOpenInterestAsync(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (_restSvc is not { IsDisposed: false })
        {
            return new AsterFuturesOpenInterestData();
        }

        try
        {
            var parameters = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
            {
                {"symbol", symbol.Name },
            };
            var token = cancellationToken ?? CancellationToken.None;

            using var limitTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, limitTokenSource.Token);

            var data = await _restSvc.SendPublicAsync<AsterFuturesOpenInterestData>("/fapi/v1/openInterest", HttpMethod.Get, tokenSource.Token, parameters).ConfigureAwait(false);
            IsBanned = false;
            return data;
        }
        catch (DefaultRestException)
        {
            return new AsterFuturesOpenInterestData();
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, [Type, "MarketData", symbol.Type], exception);
        }

        return new AsterFuturesOpenInterestData();
    }

    /// <summary>
    /// Makes no request while banned. A successful 1000-level snapshot is pushed as a forced
    /// update, then the order book is told to start processing.
    /// </summary>
    public async Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        if (IsBanned)
        {
            return false;
        }

        var orderBook = await GetRestOrderBookInformation(symbol).ConfigureAwait(false);
        if (orderBook != null)
        {
            var orderBookUpdate = AsterOrderBookMapper.ToOrderBookUpdate(orderBook, symbol);
            symbol.OnForceOrderBookUpdate(orderBookUpdate);
            symbol.OrderBook.StartProcess();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Fetches up to 1000 recent aggregated trades and maps each one to a tick for the symbol.
    /// Returns an empty array when there is no service or on any failure; success clears IsBanned.
    /// </summary>
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (_restSvc is not { IsDisposed: false })
        {
            return [];
        }

        try
        {
            var parameters = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
            {
                {"symbol", symbol.Name },
                {"limit", 1000 },
            };
            var token = cancellationToken ?? CancellationToken.None;

            using var limitTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, limitTokenSource.Token);

            var trades = await _restSvc.SendPublicAsync<AsterTrade[]>("/fapi/v3/aggTrades", HttpMethod.Get, tokenSource.Token, parameters).ConfigureAwait(false);
            IsBanned = false;
            var ticks = new Tick[trades.Length];
            for (var i = 0; i < trades.Length; i++)
            {
                ticks[i] = AsterTradeMapper.ToTick(trades[i], symbol);
            }

            return ticks;
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, [Type, "MarketData", symbol.Type], exception);
        }

        return [];
    }

    /// <summary>
    /// Opens a raw trade stream for each pre-trading symbol so that ProcessListingMessage can see
    /// its first trade. Symbols are keyed by hash code, the same key UnsubscribeListing looks up.
    /// </summary>
    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Trades, Type, SymbolType.Future], null);
            return;
        }

        var subscriptionStreamName = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Trades));

        lock (_wsLock)
        {
            foreach (var symbol in symbols)
            {
                var hash = symbol.GetHashCode();
                var url = AsterMarketDataProviderHelper.FormatRawEndPointUrl(AsterConsts.DefaultFuturesSocketUrl, symbol.Name.ToLower(CultureInfo.InvariantCulture), subscriptionStreamName);

                var ws = _onListingWebsockets.Find(x => x.Contains(hash));
                // A new socket is opened unless one already contains this hash and IsSubscribed
                // returns true for it. Each new socket carries exactly one symbol's subscription.
                if (ws is not {} || !ws.IsSubscribed(hash))
                {
                    var args = new WatchlistSocketSubscriptionArgs(hash, symbol.Name.ToLower(CultureInfo.InvariantCulture) + subscriptionStreamName);
                    var request = CreateSocketRequest("SUBSCRIBE", [args.Args]);
                    
                    ws = new ListingWebSocketWrapper();
                    _onListingWebsockets.Add(ws);
                    ws.Connect(
                        url,
                        [request],
                        [hash],
                        Proxy,
                        OnListingMessage,
                        _maxSymbolSubscribedCount);
                }
            }
        }
    }

    /// <summary>
    /// Works out before subscribing whether this call adds the first order book stream to the
    /// symbol's combined socket. After subscribing, it starts order book processing when the stream
    /// is new or the book is idle.
    /// </summary>
    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var isNewOrderBook = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);
        if (isNewOrderBook)
        {
            lock (_wsLock)
            {
                foreach (var ws in _combinedWebsockets)
                {
                    if (ws.OwnerHash == symbol.GetHashCode() && ws.Contains(SubscriptionType.OrderBook))
                    {
                        isNewOrderBook = false;
                        break;
                    }
                }
            }
        }

        // The handler captures the symbol, so every message on this combined socket is applied to
        // that symbol without a storage lookup.
        var result = await SubscribeToCombinedUpdateCoreAsync(
            symbol,
            subscriptionParams,
            (socket, data, receivedAtMs) => OnCombinedMessage(data, symbol, receivedAtMs)).ConfigureAwait(false);

        if (isNewOrderBook || !symbol.OrderBook.IsProcessing)
        {
            symbol.OrderBook.StartProcess();
        }

        return result;
    }

    /// <summary>
    /// Groups symbols onto shared sockets. A symbol already on some socket gets only its missing
    /// channels added there. New symbols are batched, and a full batch of MaxSymbolSubscribedCount
    /// keys opens its own socket with one SUBSCRIBE request. The leftover batch goes to a connected
    /// socket with room, or to a new socket.
    /// </summary>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Tickers, Type, SymbolType.Future], null);
            return;
        }

        // Passing only includeMarkPrice also subscribes the funding stream, because mark price
        // arrives inside funding messages (see OnFundingRateChanged).
        var isFutures = includeFundingRate || includeMarkPrice;
        var hashCodes = new List<int>(isFutures ? 2 * MaxSymbolSubscribedCount : MaxSymbolSubscribedCount);
        var channels = new List<string>(isFutures ? 2 * MaxSymbolSubscribedCount : MaxSymbolSubscribedCount);

        var rootUrl = AsterMarketDataProviderHelper.FormatSubscriptionEndPointUrl(AsterConsts.DefaultFuturesSocketUrl);
        var tickerChannel = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Tickers));
        var fundingRateChannel = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.FundingRate));
        
        lock (_wsLock)
        {
            foreach (var symbol in symbols)
            {
                var symbolHashCode = symbol.GetHashCode();
                // Combining the symbol hash with the FundingRate flag gives the funding stream its
                // own key, separate from the ticker key on the same socket.
                var fundingHashCode = GetFundingHashCode(symbol, SubscriptionType.FundingRate);

                var ws = _allMarketWebsockets.Find(x => x.Contains(symbolHashCode) || (isFutures && x.Contains(fundingHashCode)));
                if (ws != null)
                {
                    var channelsList = new List<string>(2);
                    if (!ws.IsSubscribed(symbolHashCode))
                    {
                        channelsList.Add(symbol.Name.ToLower(CultureInfo.InvariantCulture) + tickerChannel);
                    }

                    if (isFutures && !ws.IsSubscribed(fundingHashCode))
                    {
                        channelsList.Add(symbol.Name.ToLower(CultureInfo.InvariantCulture) + fundingRateChannel);
                    }

                    if (channelsList.Count > 0)
                    {
                        ws.Subscribe(CreateSocketRequest("SUBSCRIBE", [.. channelsList]));
                    }

                    continue;
                }

                hashCodes.Add(symbolHashCode);
                channels.Add(symbol.Name.ToLower(CultureInfo.InvariantCulture) + tickerChannel);
                if (isFutures)
                {
                    hashCodes.Add(fundingHashCode);
                    channels.Add(symbol.Name.ToLower(CultureInfo.InvariantCulture) + fundingRateChannel);
                }

                // Example with funding on: each symbol adds two keys, so the 50th new symbol
                // brings the count to 100, and those 50 symbols go onto their own socket.
                if (hashCodes.Count >= MaxSymbolSubscribedCount)
                {
                    var request = CreateSocketRequest("SUBSCRIBE", [.. channels]);
                    ws = new WatchlistWebSocketWrapper();
                    _allMarketWebsockets.Add(ws);
                    ws.Connect(
                        rootUrl,
                        [request],
                        hashCodes,
                        Proxy,
                        OnWatchlistMessage);

                    hashCodes.Clear();
                    channels.Clear();
                }
            }

            if (hashCodes.Count <= 0)
            {
                return;
            }

            var lastRequest = CreateSocketRequest("SUBSCRIBE", [.. channels]);
            // An existing socket is reused only if it is connected and adding the leftover keys
            // keeps it within MaxSymbolSubscribedCount.
            var subscribedWs = _allMarketWebsockets.Find(x => x.WebSocket is { Status: ConnectionStatus.Connected } &&
                                                              x.SubscriptionsCount + hashCodes.Count <= MaxSymbolSubscribedCount);
            if (subscribedWs == null)
            {
                subscribedWs = new WatchlistWebSocketWrapper();
                _allMarketWebsockets.Add(subscribedWs);
                subscribedWs.Connect(
                    rootUrl,
                    [lastRequest],
                    hashCodes,
                    Proxy,
                    OnWatchlistMessage);
            }
            else
            {
                foreach (var hashCode in hashCodes)
                {
                    subscribedWs.IsSubscribed(hashCode);
                }

                subscribedWs.Subscribe(lastRequest);
            }
        }
    }

    /// <summary>
    /// Takes copies of all three lists under the lock, then disconnects and disposes every socket
    /// in parallel without holding it. The status handler is detached only from combined sockets.
    /// The lists are not cleared here, since DisconnectAsync does that.
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        List<BaseWebSocketWrapper> disconnects;
        List<BaseWebSocketWrapper> clears;
        List<BaseWebSocketWrapper> listings;

        lock (_wsLock)
        {
            disconnects = new List<BaseWebSocketWrapper>(_combinedWebsockets);
            clears = new List<BaseWebSocketWrapper>(_allMarketWebsockets);
            listings = new List<BaseWebSocketWrapper>(_onListingWebsockets);
        }

        var tasks = disconnects.Select(v => StopOrderBookWebsocketIfAllUnsubscribedAsync(v, true))
            .Concat(clears.Select(v => StopOrderBookWebsocketIfAllUnsubscribedAsync(v, false)))
            .Concat(listings.Select(v => StopOrderBookWebsocketIfAllUnsubscribedAsync(v, false)))
            .ToList();

        await Task.WhenAll(tasks).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The core removes the streams and may close
    /// the socket, and then StopOrderbook is called under the same lock with the remaining combined
    /// sockets.
    /// </summary>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var result = UnsubscribeFromCombinedUpdateCore(symbol, subscriptionParams);
        lock (_wsLock)
        {
            BaseRootMarketDataProvider.StopOrderbook(_combinedWebsockets, symbol, subscriptionParams.Type);
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Runs once the symbol has started trading or no longer needs watching. Because each listing
    /// socket serves one symbol, the socket is unsubscribed, disconnected, removed and disposed
    /// together.
    /// </summary>
    public void UnsubscribeListing(Symbol symbol)
    {
        lock (_wsLock)
        {
            var channel = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Trades));
            var hash = symbol.GetHashCode();
            
            var ws = _onListingWebsockets.Find(item => item.Contains(hash));
            // Nothing is sent unless a socket holds this hash and IsUnsubscribed returns true for
            // it.
            if (ws is not {} || !ws.IsUnsubscribed(hash))
            {
                return;
            }

            var request = CreateSocketRequest("UNSUBSCRIBE", [symbol.Name.ToLower(CultureInfo.InvariantCulture) + channel]);
            ws.Unsubscribe(request);
            ws.Disconnect();
            _onListingWebsockets.Remove(ws);
            ws.Dispose();
        }
    }

    /// <summary>
    /// Collects the channels to drop for each socket so that every socket gets a single UNSUBSCRIBE
    /// request. A socket whose subscription count reaches zero is disconnected, removed and
    /// disposed.
    /// </summary>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        lock (_wsLock)
        {
            var tickChannel = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Tickers));
            var fundingChannel = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.FundingRate));
            var isFutures = includeFundingRate || includeMarkPrice;
            
            var wsMap = new Dictionary<WatchlistWebSocketWrapper, List<string>>(_allMarketWebsockets.Count);

            foreach (var symbol in symbols)
            {
                var hash = symbol.GetHashCode();
                var fundingHash = GetFundingHashCode(symbol, SubscriptionType.FundingRate);

                foreach (var ws in _allMarketWebsockets)
                {
                    // A channel is queued only when the socket holds the key and IsUnsubscribed
                    // returns true for it. Funding keys are checked only when either flag asks for
                    // funding.
                    var needTick = ws.Contains(hash) && ws.IsUnsubscribed(hash);
                    var needFunding = isFutures && ws.Contains(fundingHash) && ws.IsUnsubscribed(fundingHash);

                    if (!needTick && !needFunding)
                    {
                        continue;
                    }

                    if (!wsMap.TryGetValue(ws, out var list))
                    {
                        list = new List<string>(MaxSymbolSubscribedCount);
                        wsMap.Add(ws, list);
                    }

                    if (needTick)
                    {
                        list.Add(symbol.Name.ToLower(CultureInfo.InvariantCulture) + tickChannel);
                    }

                    if (needFunding)
                    {
                        list.Add(symbol.Name.ToLower(CultureInfo.InvariantCulture) + fundingChannel);
                    }
                }
            }

            // The dictionary is filled before this loop removes any socket from
            // _allMarketWebsockets, so the list is never changed while it is being iterated.
            foreach (var (socket, channels) in wsMap)
            {
                var request = CreateSocketRequest("UNSUBSCRIBE", [.. channels]);
                socket.Unsubscribe(request);

                if (socket.SubscriptionsCount == 0)
                {
                    socket.Disconnect();
                    _allMarketWebsockets.Remove(socket);
                    socket.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Removes stored symbols whose ServerHashCode matches any entry in removeList. Matching uses
    /// ServerHashCode, not object identity, and the cost grows with stored symbols times removed
    /// symbols.
    /// </summary>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        var symbols = Storage.GetSymbols(false);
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
    /// Returns server time in Unix milliseconds, or null when there is no service or the request
    /// fails. Each call can also add a clock-offset sample, taken against the midpoint of the
    /// request.
    /// </summary>
    public async Task<long?> GetServerTimeAsync()
    {
        try
        {
            if (_restSvc is not { IsDisposed: false })
            {
                return null;
            }

            using var limitTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var requestStartMs = TradingCore.GetFastUnixTimeMs();
            var info = await _restSvc.SendPublicAsync<AsterServerTime>("/fapi/v3/time", HttpMethod.Get, limitTokenSource.Token).ConfigureAwait(false);
            var endMs = TradingCore.GetFastUnixTimeMs();
            var serverTimeMs = new DateTimeOffset(info.ServerTime).ToUnixTimeMilliseconds();

            // Round-trip time of the request.
            var rttMs = endMs - requestStartMs;
            if (rttMs < 0)
            {
                return serverTimeMs;
            }

            // Calculate the raw offset relative to the midpoint of the request.
            var requestEndMs = requestStartMs + rttMs / 2;
            var rawOffsetMs = serverTimeMs - requestEndMs;

            // Add the sample only if the RTT is valid.
            if (rttMs <= 500)
            {
                _timeSyncer.AddSample(rttMs, rawOffsetMs);
            }

            return serverTimeMs;
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Exchange.Type, SymbolType, "Market"], exception);
        }

        return null;
    }

    public Task<bool> ResubscribeOrderBookAsync(SymbolType type)
    {
        return Task.FromResult(false);
    }

    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
    {
        return Task.FromResult(false);
    }

    public List<DomDepthInfo> GetDomDepthInfos(SymbolType type)
    {
        return null;
    }

    public List<string> GetDomDepthDescriptions(SymbolType type)
    {
        return null;
    }

    public DomDepthInfo GetDomDepthInfo(Symbol symbol)
    {
        return null;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Every 20 seconds, requests server time, which adds a fresh sync sample. The return value is
    /// ignored, and the loop ends when the delay is cancelled.
    /// </summary>
    private async Task CreateStatusTask(CancellationToken token)
    {
        while (token.IsCancellationRequested == false)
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
    }

    /// <summary>
    /// Builds the HTTP handler from the optional injected handler and the proxy. The service is
    /// told whether either one was supplied.
    /// </summary>
    private AsterApiRestService CreateService()
    {
        try
        {
            var handler = HttpUtility.Create(_httpMessageHandler, Proxy);
            return new AsterApiRestService(handler, SymbolType.Future, Proxy != null || _httpMessageHandler != null);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Each element of args becomes one stream name in the request. Each call draws a fresh random
    /// request id from a new Random.
    /// </summary>
    private AsterSocketRequest CreateSocketRequest(string method, params object[] args)
    {
        var random = new Random();
        return new AsterSocketRequest(method, args, random.Next());
    }

    private AsterSocketRequest GetFundingRates(string method)
    {
        // The stream name is passed exactly as it appears in the literal.
        return CreateSocketRequest(method, ["!markPrice@arr@1s"]);
    }

    /// <summary>
    /// NextFundingTime is in server time, and subtracting the offset moves it onto the local clock.
    /// For example, 10,000 with an offset of 50 becomes 9,950. Mark price is applied only when the
    /// message carries a positive value.
    /// </summary>
    private void OnFundingRateChanged(AsterFundingRateMessage fundingRate, Symbol symbol)
    {
        symbol.OnFundingInfoUpdate(fundingRate.FundingRate, fundingRate.NextFundingTime - _timeSyncer.OffsetMs);
        if (fundingRate.MarkPrice > 0)
        {
            symbol.OnMarkPriceUpdate(symbol.GetLongPrice(fundingRate.MarkPrice));
        }
    }

    /// <summary>
    /// Ignores a null array. With a symbol given, it applies only the entry whose name matches
    /// case-insensitively. Without one, it applies each entry whose symbol exists in futures
    /// storage.
    /// </summary>
    private void OnFundingRatesReceived(AsterFundingRateMessage[]? fundingRates, Symbol? symbol)
    {
        if (fundingRates == null)
        {
            return;
        }

        if (symbol != null)
        {
            var funding = fundingRates.FirstOrDefault(item => item.Symbol.Equals(symbol.Name, StringComparison.OrdinalIgnoreCase));
            if (funding != null)
            {
                OnFundingRateChanged(funding, symbol);
            }

            return;
        }

        foreach (var rate in fundingRates)
        {
            var symbolFunding = Storage[rate.Symbol, SymbolType.Future];
            if (symbolFunding != null)
            {
                OnFundingRateChanged(rate, symbolFunding);
            }
        }
    }

    private void OnListingMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        ProcessListingMessage(data);
    }

    private void ProcessListingMessage(ReadOnlySpan<byte> data)
    {
        // Subscription acknowledgements are recognised by their leading bytes and skipped before
        // any JSON parsing.
        if (data.Slice(0, AsterConsts.SubscriptionMessage.Length).SequenceEqual(AsterConsts.SubscriptionMessage))
        {
            return;
        }

        var trade = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<AsterTradeMessage>(ref data);
        if (trade != null)
        {
            // A trade on a watched pre-trading symbol means the market has opened. The listing
            // stream is dropped, and a copy with Trading status replaces the stored symbol through
            // Modify mode.
            var symbol = Storage[trade.Symbol, SymbolType.Future];
            if (symbol != null)
            {
                UnsubscribeListing(symbol);
                var newSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(newSymbol);
                newSymbol.Status = TradeStatus.Trading;
                Storage.AddRange([newSymbol], SymbolType.Future, SymbolsStorageInsertMode.Modify);
            }
        }
    }

    /// <summary>
    /// Routes each message by the end of its stream name to the order book, trade or ticker
    /// handler. Unknown or empty stream names are ignored, and any parse error is logged along with
    /// the raw message text.
    /// </summary>
    private void OnCombinedMessage(ReadOnlySpan<byte> data, Symbol symbol, long receivedAtMs)
    {
        try
        {
            var stream = AsterMarketDataProviderHelper.ExtractStreamValue(data);

            if (stream.Length == 0)
            {
                return;
            }

            if (stream.EndsWith(AsterConsts.OrderBookUrlBytes))
            {
                ProcessOrderBookMessage(data, symbol, receivedAtMs);
            }
            else if (stream.EndsWith(AsterConsts.TradeUrlBytes))
            {
                ProcessTradeMessage(data, symbol);
            }
            else if (stream.EndsWith(AsterConsts.TickerUrlBytes))
            {
                ProcessTickerMessage(data, Exchange, symbol);
            }
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), exception);
        }
    }

    private static void ProcessTradeMessage(ReadOnlySpan<byte> data, Symbol symbol)
    {
        var trade = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<AsterSocketAggregatedMessage<AsterTradeMessage>>(ref data).Data;
        // A message without a data payload yields no tick, and nothing is forwarded.
        var tick = trade == null ? (Tick?)null : AsterTradeMapper.ToTick(trade, symbol);
        if (tick.HasValue)
        {
            symbol.OnTickUpdate(tick.Value);
        }
    }

    private static void ProcessTickerMessage(ReadOnlySpan<byte> data, IExchange exchange, Symbol symbol)
    {
        var tickerMessage = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<AsterSocketAggregatedMessage<AsterTickerMessage>>(ref data).Data;
        // A null ticker from the mapper means nothing is forwarded to the symbol.
        var ticker = tickerMessage == null ? null : AsterTradeMapper.ToTicker(tickerMessage, exchange, SymbolType.Future);
        if (ticker.HasValue)
        {
            symbol.OnTickersUpdate(ticker.Value);
        }
    }

    /// <summary>
    /// Applies the depth update to the symbol. When the DOM ping display is on, it also measures
    /// latency: local receive time plus the offset approximates server time, and the event
    /// timestamp is subtracted from it.
    /// </summary>
    private void ProcessOrderBookMessage(ReadOnlySpan<byte> data, Symbol symbol, long receivedAtMs)
    {
        var orderBook = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<AsterSocketAggregatedMessage<AsterFuturesOrderBookMessage>>(ref data);
        var orderBookUpdate = orderBook?.Data is not { } ? null : AsterOrderBookMapper.ToOrderBookUpdate(orderBook.Data, symbol);
        if (orderBookUpdate != null)
        {
            symbol.OnOrderBookUpdate(orderBookUpdate);

            // Market data latency measurement
            if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
            {
                // Example: received at 1000 with an offset of 50 gives 1050. An event stamped 1020
                // then yields a ping of 30. Non-positive results are discarded.
                var localTimeMs = receivedAtMs + _timeSyncer.OffsetMs;
                var pingMs = localTimeMs - orderBook.Data.Timestamp;
                if (pingMs > 0)
                {
                    TradeApp.Core.Utils.PingHandler.AddMarketSample(symbol, pingMs);

                    if (symbol.IsPingWarmedUp)
                    {
                        // Regular mode: UI update no more than once every 300 ms
                        if (localTimeMs - symbol.LastPingUIUpdate >= 300)
                        {
                            TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                            symbol.LastPingUIUpdate = localTimeMs;
                        }
                    }
                    else
                    {
                         // Warm-up works in two steps. The first sample finds LastPingUIUpdate at
                         // 0 and records the current time; five seconds later the symbol is marked
                         // warmed up. Samples are still recorded during warm-up, but the UI is not
                         // updated.
                         if (localTimeMs - symbol.LastPingUIUpdate >= 5000)
                         {
                             if (symbol.LastPingUIUpdate == 0)
                             {
                                 symbol.LastPingUIUpdate = localTimeMs;
                             }
                             else
                             {
                                 symbol.IsPingWarmedUp = true;
                             }
                         }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Processes incoming WebSocket messages for watchlist streams and updates symbols accordingly.
    /// </summary>
    private void OnWatchlistMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        // Acknowledgements of SUBSCRIBE or UNSUBSCRIBE requests share this socket and carry no
        // market data.
        if (data.Slice(0, AsterConsts.SubscriptionMessage.Length).SequenceEqual(AsterConsts.SubscriptionMessage))
        {
            return;
        }

        var stream = AsterMarketDataProviderHelper.ExtractStreamValue(data);
        if (stream.Length == 0)
        {
            return;
        }

        // For tickers, the mapper resolves the target symbol from the exchange itself. Funding
        // messages below are looked up in futures storage instead.
        if (stream.EndsWith(AsterConsts.TickerUrlBytes))
        {
            var tickerMessage = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<AsterSocketAggregatedMessage<AsterTickerMessage>>(ref data);
            if (tickerMessage?.Data is not { } ||
                AsterTradeMapper.ToTicker(tickerMessage.Data, Exchange, SymbolType.Future) is not { } ticker)
            {
                return;
            }
                
            ticker.Symbol.OnTickersUpdate(ticker);
            return;
        }

        if (stream.EndsWith(AsterConsts.FundingRateUrlBytes))
        {
            var fundingRateMessage = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<AsterSocketAggregatedMessage<AsterFundingRateMessage>>(ref data);
            if (fundingRateMessage?.Data is not { } ||
                Exchange.SymbolStorage[fundingRateMessage.Data.Symbol, SymbolType.Future] is not { } symbol)
            {
                return;
            }

            OnFundingRateChanged(fundingRateMessage.Data, symbol);
        }
    }

    /// <summary>
    /// Fetches one chunk of klines. A start or end of zero leaves that bound out of the request. A
    /// 15-second timeout is linked with the caller's token, and a timeout or cancellation returns
    /// null so that the caller retries.
    /// </summary>
    private async Task<AsterKlineData> RequestKlinesChunkAsync(
        Symbol symbol,
        KlineIntervalType intervalType,
        long start,
        long end,
        int limit,
        CancellationToken? cancellationToken)
    {
        if (_restSvc is not { IsDisposed: false })
        {
            return null;
        }

        try
        {
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "interval", EnumExtension.GetEnumMemberValue(AsterEnumConverters.ConvertToKlineIntervalType(intervalType)) },
                { "limit", Math.Max(1, limit) },
            };

            if (start != 0)
            {
                parameters.Add("startTime", start);
            }

            if (end != 0)
            {
                parameters.Add("endTime", end);
            }

            var token = cancellationToken ?? CancellationToken.None;

            using var limitTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, limitTokenSource.Token);

            var data = await _restSvc.SendPublicAsync<AsterKlineData>("/fapi/v3/klines", HttpMethod.Get, tokenSource.Token, parameters).ConfigureAwait(false);
            IsBanned = false;
            return data;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (DefaultRestException exception)
        {
            // Exchange code -1122 is rethrown as InvalidSymbolStatusException, which RequestKlines
            // turns into an empty result. Any other exchange error is processed and returns null.
            if (exception.ApiException != null && exception.ApiException.Code == -1122)
            {
                throw new InvalidSymbolStatusException();
            }

            exception.ProcessException(Exchange.Type, SymbolType.Future);
            return null;
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, [intervalType, Type, SymbolType.Future, "MarketData"], exception);
        }

        return null;
    }

    /// <summary>
    /// Requests a 1000-level depth snapshot with a 15-second timeout. Returns null when there is no
    /// service or the request fails, and a success clears IsBanned.
    /// </summary>
    private async Task<AsterFuturesOrderBook> GetRestOrderBookInformation(Symbol symbol)
    {
        try
        {
            if (_restSvc is not { IsDisposed: false })
            {
                return null;
            }

            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "limit", 1000 },
            };

            using var limitTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var data = await _restSvc.SendPublicAsync<AsterFuturesOrderBook>("/fapi/v3/depth", HttpMethod.Get, limitTokenSource.Token, parameters).ConfigureAwait(false);
            IsBanned = false;
            return data;
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadOrderBookFailed, [Type, SymbolType.Future, "MarketData"], exception);
        }

        return null;
    }

    /// <summary>
    /// HashCode.Combine is seeded per process, so these keys are stable only within one run. They
    /// are used purely as in-memory subscription keys.
    /// </summary>
    private static int GetFundingHashCode(Symbol symbol, SubscriptionType subscriptionType) => HashCode.Combine(symbol.GetHashCode(), subscriptionType);

    /// <summary>
    /// Forwards status changes from the combined sockets to OnSocketStatusChanged subscribers, with
    /// the socket as sender.
    /// </summary>
    private void CombinedOrderBookWebSocketOnStatusChanged(object o, ConnectionStatus e)
    {
        _socketStatusChanged?.Invoke(o, e);
    }

    /// <summary>
    /// Pass true only for combined sockets, since they are the only ones that attach the status
    /// handler. The socket is disposed after its disconnect completes.
    /// </summary>
    private async Task StopOrderBookWebsocketIfAllUnsubscribedAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        if (unsubscribeStatusChanged)
        {
            webSocket.StatusChanged -= CombinedOrderBookWebSocketOnStatusChanged;
        }

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    /// <summary>
    /// Stops any loop that is still running before starting a new one, so at most one time-sync
    /// loop runs per connect.
    /// </summary>
    private async Task RunBackgroundStatusChecksAsync()
    {
        if ((_statusCheckTask != null) && (!_statusCheckTask.IsCompleted))
        {
            await StopBackgroundStatusChecksAsync().ConfigureAwait(false);
        }

        _statusCheckCancellationSource = new CancellationTokenSource();
        var token = _statusCheckCancellationSource.Token;
        _statusCheckTask = Task.Run(() => CreateStatusTask(token));
    }

    /// <summary>
    /// Cancels and disposes the token source, then waits at most one second for the loop to end.
    /// The task reference is cleared even if the loop is still running at that point.
    /// </summary>
    private async Task StopBackgroundStatusChecksAsync()
    {
        if (_statusCheckCancellationSource != null && !_statusCheckCancellationSource.IsCancellationRequested)
        {
            await _statusCheckCancellationSource.CancelAsync().ConfigureAwait(false);
            _statusCheckCancellationSource?.Dispose();
            _statusCheckCancellationSource = null;
        }

        if (_statusCheckTask != null)
        {
            await Task.WhenAny(_statusCheckTask, Task.Delay(1000)).ConfigureAwait(false);
            _statusCheckTask = null;
        }
    }

    /// <summary>
    /// Returns false when the provider is not connected. Otherwise it finds or creates the symbol's
    /// combined socket and builds one SUBSCRIBE request for each flag that is not yet subscribed. A
    /// new socket connects with those requests, and an existing socket sends them.
    /// </summary>
    private async Task<bool> SubscribeToCombinedUpdateCoreAsync(
        Symbol symbol,
        SubscriptionParams subscriptionParams,
        ExchangeWebSocket.OnMessageReceivedEventHandler action)
    {
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, [subscriptionParams.Type, Type, SymbolType.Future], null);
            return false;
        }

        var createdNew = false;
        var requestsToSend = new List<ISocketRequest>();

        lock (_wsLock)
        {
            var symbolHashCode = symbol.GetHashCode();
            var combinedWs = _combinedWebsockets.Find(x => x.OwnerHash == symbolHashCode);

            if (combinedWs == null)
            {
                combinedWs = new CombinedWebSocketWrapper(symbolHashCode);
                // The status handler is attached before Connect so that status changes during the
                // first connection attempt are forwarded too.
                combinedWs.StatusChanged += CombinedOrderBookWebSocketOnStatusChanged;
                createdNew = true;
                _combinedWebsockets.Add(combinedWs);
            }

            foreach (var type in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
            {
                if (combinedWs.IsSubscribed(type))
                {
                    continue;
                }

                var subscriptionStreamName = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(type));
                var singleParam = symbol.Name.ToLower(CultureInfo.InvariantCulture) + subscriptionStreamName;
                var request = CreateSocketRequest("SUBSCRIBE", [singleParam]);
                requestsToSend.Add(request);
            }

            if (createdNew)
            {
                var url = AsterMarketDataProviderHelper.FormatSubscriptionEndPointUrl(AsterConsts.DefaultFuturesSocketUrl);
                combinedWs.Connect(
                    url,
                    requestsToSend,
                    Proxy,
                    action);
            }
            else
            {
                combinedWs.Subscribe(requestsToSend);
            }
        }

        return true;
    }

    /// <summary>
    /// Holds the lock for the whole method through the disposed scope. Returns false, and logs,
    /// when the symbol has no combined socket. It unsubscribes each flag for which IsUnsubscribed
    /// returns true, then closes the socket once no subscription remains.
    /// </summary>
    private bool UnsubscribeFromCombinedUpdateCore(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var symbolHashCode = symbol.GetHashCode();
        using var wsLockScope = _wsLock.EnterScope();
        var ws = _combinedWebsockets.Find(x => x.OwnerHash == symbolHashCode);
        if (ws == null)
        {
            LogManager.Logging(AppNotification.SubscriptionNotExist, [symbol, subscriptionParams.Type], null);
            return false;
        }

        var types = EnumExtension.GetUniqueFlags(subscriptionParams.Type).ToList();
        foreach (var type in types)
        {
            if (!ws.IsUnsubscribed(type))
            {
                continue;
            }

            var subscriptionStreamName = AsterMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(type));
            var singleParam = symbol.Name.ToLower(CultureInfo.InvariantCulture) + subscriptionStreamName;
            var obRequest = CreateSocketRequest("UNSUBSCRIBE", [singleParam]);
            ws.Unsubscribe(obRequest);
        }

        // The status handler is detached before Disconnect, so tearing down an empty socket raises
        // no status change to subscribers.
        if (!ws.HasSubscription)
        {
            ws.StatusChanged -= CombinedOrderBookWebSocketOnStatusChanged;
            ws.Disconnect();
            ws.Dispose();
            _combinedWebsockets.Remove(ws);
        }

        return true;
    }
    
    #endregion
}

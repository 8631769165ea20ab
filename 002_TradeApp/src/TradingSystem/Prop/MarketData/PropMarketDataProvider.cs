/*
 * Adapts a Prop market-data server connection to the app's market-data provider interface. It
 * forwards order book and trade subscriptions and kline and cluster history requests to two
 * services that are attached after construction. The constructor checks the exchange type and
 * server kind, then listens to the shared connection state and turns its changes into the
 * provider's status, connect and disconnect events. Each service is attached at most once through
 * the internal Attach methods and read with Volatile.Read. Until a service is attached, or after
 * DisposeAsync clears it, requests that need it return false or empty results.
 */
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.History;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Prop.History;
using TradeApp.TradingSystem.Prop.Infrastructure;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Utils;

namespace TradeApp.TradingSystem.Prop.MarketData;

internal sealed class PropMarketDataProvider : IMarketDataRootProvider
{
    private readonly IPropBraroroServerConnectionState connectionState;
    private readonly List<SymbolType> supportedSymbolTypes = [];
    /// <summary>
    /// Set once by AttachSubscriptionService and cleared by DisposeAsync. Every read goes through
    /// Volatile.Read, so a caller sees either null or the attached service.
    /// </summary>
    private IPropMarketDataSubscriptionService? subscriptionService;
    private IPropHistoryDataService? historyDataService;
    /// <summary>
    /// Last status handled by HandleConnectionStatusChanged. It suppresses repeated notifications
    /// and shows whether a change is leaving the Connected state.
    /// </summary>
    private ConnectionStatus connectionStatus;
    /// <summary>
    /// 0 while live and 1 once DisposeAsync has run. Interlocked.Exchange makes the switch to 1
    /// happen only once.
    /// </summary>
    private int disposeState;
    private bool isUserEnabled = true;
    private bool isDisabledByBan;
    private bool isDisabledByRestrictedLocation;

    internal PropMarketDataProvider(IExchange exchange, IPropBraroroServerConnectionState connectionState)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        ArgumentNullException.ThrowIfNull(connectionState);

        if (exchange.Type != ExchangeType.Prop)
        {
            throw new ArgumentException("The Prop market-data provider requires a Prop exchange.", nameof(exchange));
        }

        if (connectionState.ServerKind != PropBraroroServerKind.MarketData)
        {
            throw new ArgumentException("The Prop market-data provider requires the market-data server state.", nameof(connectionState));
        }

        Exchange = exchange;
        this.connectionState = connectionState;
        // The cache is seeded before the handler is hooked up, so the first event fires only for a
        // real change from the status at construction.
        connectionStatus = connectionState.Status;
        this.connectionState.StatusChanged += HandleConnectionStatusChanged;
    }

    public event EventHandler OnConnect;
    public event EventHandler OnDisconnect;
    public event EventHandler<ConnectionStatus> OnStatusChanged;
    public event EventHandler<ConnectionStatus> OnSocketStatusChanged;
    public event EventHandler IsUserEnabledChanged;
    /// <summary>
    /// Proxy is always null here, so subscriptions to proxy changes are accepted and dropped.
    /// </summary>
    public event EventHandler OnProxyChanged
    {
        add
        {
        }

        remove
        {
        }
    }

    public ExchangeProxy? Proxy => null;
    public ExchangeCredential? Credential { get; set; }
    public long ServerTimeOffsetMs => 0;
    public ServerTimeSyncer TimeSyncer { get; } = new();
    public IExchange Exchange { get; }
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;
    public MarketDataProviderType Type => MarketDataProviderType.Prop;
    /// <summary>
    /// After disposal this reports Disposed whatever the server state is. Before that it reads the
    /// live shared state, not the cached connectionStatus.
    /// </summary>
    public ConnectionStatus Status => Volatile.Read(ref disposeState) == 1
        ? ConnectionStatus.Disposed
        : connectionState.Status;
    /// <summary>
    /// Example: Reconnecting maps to InProgress, while Disposed, Disconnected and any other value
    /// map to Disconnected.
    /// </summary>
    public ExchangeStatus ShortStatus => Status switch
    {
        ConnectionStatus.Connected => ExchangeStatus.Connected,
        ConnectionStatus.Connecting or ConnectionStatus.Reconnecting or ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
        _ => ExchangeStatus.Disconnected
    };
    public int MaxSymbolSubscribedCount => int.MaxValue;
    public int KlinesCountLimit(KlineIntervalType interval) => 500;
    public bool IsBanned
    {
        get => isDisabledByBan;
        set => isDisabledByBan = value;
    }
    public bool IsDisabledByRestrictedLocation
    {
        get => isDisabledByRestrictedLocation;
        set => isDisabledByRestrictedLocation = value;
    }
    /// <summary>
    /// IsBanned is not part of this check. Only the user switch and the restricted-location flag
    /// disable the provider.
    /// </summary>
    public bool IsEnabled => IsUserEnabled && !IsDisabledByRestrictedLocation;
    public bool IsUserEnabled
    {
        get => isUserEnabled;
        set
        {
            // Setting the same value raises no event.
            if (isUserEnabled == value)
            {
                return;
            }

            isUserEnabled = value;
            IsUserEnabledChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public bool KlinesHasCloseState => false;
    public bool CacheSavingEnabled => false;
    public string DefaultAsset => string.Empty;
    public bool HasCombinedDepth => false;
    public bool HasServerTypes => false;
    public int StartDayTimeframe(Symbol symbol) => 0;
    public long StartWeekTimeframe(Symbol symbol) => 0;
    public List<SymbolType> SupportedSymbolType => supportedSymbolTypes;
    /// <summary>
    /// Every symbol type resolves to this same provider.
    /// </summary>
    public IMarketDataProvider this[SymbolType type] => this;

    /// <summary>
    /// Does not start a connection. It returns true only when the shared server state is already
    /// Connected, and it throws if the token source is already cancelled.
    /// </summary>
    public Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        cancellationTokenSource?.Token.ThrowIfCancellationRequested();
        return Task.FromResult(Status == ConnectionStatus.Connected);
    }

    public Task<bool> DisconnectAsync()
    {
        return Task.FromResult(Status == ConnectionStatus.Disconnected);
    }

    public void SubscribeWatchlist(Symbol?[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
    }

    public void UnsubscribeWatchlist(Symbol?[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
    }

    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Only the OrderBook and Trades flags are forwarded, and any other flag is masked off.
        // Example: a request carrying only other flags masks to 0, so the method returns false
        // without touching the service.
        var subscriptionType = subscriptionParams.Type & (SubscriptionType.OrderBook | SubscriptionType.Trades);
        if (subscriptionType == 0)
        {
            return false;
        }

        var service = Volatile.Read(ref subscriptionService);
        if (service == null)
        {
            return false;
        }

        // Records whether this call started order book processing. A failed subscribe then undoes
        // only processing it started and leaves a book that was already running alone.
        var startedOrderBookSynchronization = false;
        if ((subscriptionType & SubscriptionType.OrderBook) != 0 && !symbol.OrderBook.IsProcessing)
        {
            symbol.OrderBook.StartProcess();
            startedOrderBookSynchronization = true;
        }

        try
        {
            var subscribed = await service.SubscribeAsync(symbol, subscriptionType).ConfigureAwait(false);
            if (!subscribed && startedOrderBookSynchronization)
            {
                // A false result rolls back the processing with StopProcess(true). The catch below
                // does the same for an exception and then rethrows it.
                symbol.OrderBook.StopProcess(true);
            }

            return subscribed;
        }
        catch
        {
            if (startedOrderBookSynchronization)
            {
                symbol.OrderBook.StopProcess(true);
            }

            throw;
        }
    }

    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var subscriptionType = subscriptionParams.Type & (SubscriptionType.OrderBook | SubscriptionType.Trades);
        if (subscriptionType == 0)
        {
            return Task.FromResult(false);
        }

        // Returns false when no subscription service is attached or after disposal. No order book
        // processing is stopped here.
        return Volatile.Read(ref subscriptionService)?.UnsubscribeAsync(symbol, subscriptionType) ?? Task.FromResult(false);
    }

    public void SubscribeListing(List<Symbol?> symbols)
    {
        throw new NotSupportedException("Prop listing subscriptions are not implemented.");
    }

    public void UnsubscribeListing(Symbol symbol)
    {
        throw new NotSupportedException("Prop listing subscriptions are not implemented.");
    }

    public Task<bool> UnsubscribeAllAsync()
    {
        return Volatile.Read(ref subscriptionService)?.UnsubscribeAllAsync() ?? Task.FromResult(false);
    }

    public Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        return Volatile.Read(ref subscriptionService)?.RequestOrderBookSnapshotAsync(symbol) ?? Task.FromResult(false);
    }

    public Task<bool> ResubscribeOrderBookAsync(SymbolType type)
    {
        return Task.FromResult(false);
    }

    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
    {
        return Task.FromResult(false);
    }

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
    /// Without an attached history service, the callback gets an empty batch with start-of-history
    /// false, and an empty KlineData with only the interval set is returned.
    /// </summary>
    public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var token = cancellationToken ?? CancellationToken.None;
        token.ThrowIfCancellationRequested();

        var klineData = new KlineData
        {
            IntervalType = intervalType
        };
        var service = Volatile.Read(ref historyDataService);
        if (service == null)
        {
            asyncUpdateKlines?.Invoke([], false);
            return klineData;
        }

        try
        {
            var result = await service.RequestBarsAsync(symbol, intervalType, start, end, token).ConfigureAwait(false);
            klineData.Klines.AddRange(result.Bars);
            // Start of history is reported only when the service says so and the batch is empty. A
            // last batch that still holds bars reports false, so the caller learns of the start on
            // the next, empty request.
            var isStartOfHistoryReached = result.IsStartOfHistoryReached && result.Bars.Length == 0;
            asyncUpdateKlines?.Invoke(result.Bars, isStartOfHistoryReached);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation the caller asked for is rethrown without logging. An
            // OperationCanceledException raised while the token is not cancelled falls through to
            // the logging branch.
            throw;
        }
        catch (Exception exception)
        {
            // Logs the interval, exchange, symbol type and title with the exception, then rethrows
            // so the caller still sees the failure.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, new object[] { intervalType, Exchange.Type, symbol.Type, symbol.Title }, exception);
            throw;
        }

        return klineData;
    }

    public async Task<IReadOnlyList<ClusterHistoryLevel>> RequestClusterHistoryAsync(Symbol symbol, KlineIntervalType intervalType, DateTime startInclusiveUtc, DateTime endExclusiveUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        cancellationToken.ThrowIfCancellationRequested();
        // This check runs before the service check, so a non-Prop symbol throws even when no
        // history service is attached.
        if (symbol.Exchange != ExchangeType.Prop)
        {
            throw new ArgumentException("Cluster history can only be requested for a Prop symbol.", nameof(symbol));
        }

        var service = Volatile.Read(ref historyDataService);
        if (service == null)
        {
            // Returns an empty list when no history service is attached or after disposal.
            return [];
        }

        var result = await service.RequestClustersAsync(symbol, intervalType, startInclusiveUtc, endExclusiveUtc, cancellationToken).ConfigureAwait(false);
        return result.Levels;
    }

    public Task<List<Symbol>?> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        cancellationTokenSource?.Token.ThrowIfCancellationRequested();
        // Returns an empty list whenever the token source is not cancelled, so this provider
        // supplies no symbol definitions.
        return Task.FromResult<List<Symbol>?>([]);
    }

    public Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        cancellationToken?.ThrowIfCancellationRequested();
        return Task.FromResult<Tick[]>([]);
    }

    public void SaveToDB(ExchangeDBContext context)
    {
    }

    public void LoadFromDB(ExchangeDBContext context)
    {
    }

    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return KlineIntervalEquals(klineInterval, timeFrame);
    }

    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        return klineInterval == timeFrame;
    }

    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
    }

    public void RemoveSymbols(List<Symbol> removeList)
    {
    }

    public OrderBook CreateOrderBook(Symbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Only Prop symbols get a PropOrderBook, and any other symbol throws.
        return symbol.Exchange == ExchangeType.Prop
            ? new PropOrderBook(symbol)
            : throw new ArgumentException("A Prop order book can only be created for a Prop symbol.", nameof(symbol));
    }

    public ValueTask DisposeAsync()
    {
        // Second and later calls return at once. The first call sets the flag before clearing the
        // services, so Status reports Disposed and the Attach methods refuse new services from
        // then on.
        if (Interlocked.Exchange(ref disposeState, 1) == 1)
        {
            return ValueTask.CompletedTask;
        }

        Interlocked.Exchange(ref subscriptionService, null);
        Interlocked.Exchange(ref historyDataService, null);
        // Unhooking stops further status events. HandleConnectionStatusChanged also checks the
        // flag, because an event may already be in flight.
        connectionState.StatusChanged -= HandleConnectionStatusChanged;
        return ValueTask.CompletedTask;
    }

    internal void AttachSubscriptionService(IPropMarketDataSubscriptionService subscriptionService)
    {
        ArgumentNullException.ThrowIfNull(subscriptionService);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposeState) == 1, this);
        // Comparing against null makes attachment one-shot, so a second attach throws even with
        // the same instance.
        if (Interlocked.CompareExchange(ref this.subscriptionService, subscriptionService, null) != null)
        {
            throw new InvalidOperationException("The Prop market-data subscription service is already attached.");
        }

        // DisposeAsync may run between the first flag check and the store, and its clearing may
        // land before the store. This second check removes the service again and throws. The
        // removal compares against this instance, so a different value is never overwritten.
        if (Volatile.Read(ref disposeState) == 1)
        {
            Interlocked.CompareExchange(ref this.subscriptionService, null, subscriptionService);
            throw new ObjectDisposedException(nameof(PropMarketDataProvider));
        }
    }

    internal void AttachHistoryDataService(IPropHistoryDataService historyDataService)
    {
        ArgumentNullException.ThrowIfNull(historyDataService);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposeState) == 1, this);
        // Comparing against null makes attachment one-shot, so a second attach throws even with
        // the same instance.
        if (Interlocked.CompareExchange(ref this.historyDataService, historyDataService, null) != null)
        {
            throw new InvalidOperationException("The Prop History Service is already attached.");
        }

        // Same re-check as for the subscription service. It undoes an attach that raced with
        // DisposeAsync, so a disposed provider never keeps a history service.
        if (Volatile.Read(ref disposeState) == 1)
        {
            Interlocked.CompareExchange(ref this.historyDataService, null, historyDataService);
            throw new ObjectDisposedException(nameof(PropMarketDataProvider));
        }
    }

    /// <summary>
    /// Raises OnStatusChanged and OnSocketStatusChanged for every real change, then OnConnect on
    /// entering Connected or OnDisconnect on leaving it. Example: Connected to Reconnecting raises
    /// both status events and then OnDisconnect, while Reconnecting to Disconnected raises only the
    /// two status events.
    /// </summary>
    private void HandleConnectionStatusChanged(object? sender, EventArgs args)
    {
        if (Volatile.Read(ref disposeState) == 1)
        {
            return;
        }

        var previousStatus = connectionStatus;
        var newStatus = connectionState.Status;
        if (previousStatus == newStatus)
        {
            return;
        }

        // The cache is updated before any event is raised, so handlers that read this provider see
        // the new state.
        connectionStatus = newStatus;
        OnStatusChanged?.Invoke(this, newStatus);
        OnSocketStatusChanged?.Invoke(this, newStatus);

        if (newStatus == ConnectionStatus.Connected)
        {
            OnConnect?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (previousStatus == ConnectionStatus.Connected)
        {
            OnDisconnect?.Invoke(this, EventArgs.Empty);
        }
    }
}

using System.Collections.Concurrent;
using System.Runtime.Serialization;
using System.Threading.Channels;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal partial class AsterFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable,
    IAuthorizable, IBusSender
{
    private readonly HttpMessageHandler? _handler;
    private readonly TimeSpan? _timeOffset = TimeSpan.FromSeconds(20);
    private readonly Lock operationLock = new();
    private readonly AsterAdlRiskPolling adlRiskPolling;
    private readonly SemaphoreSlim accountSnapshotSemaphore = new(1, 1);
    private readonly Lock positionsLock = new();
    private readonly Dictionary<string, AsterAdlRank> adlRanks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Symbol, SortedDictionary<decimal, AsterFuturesRiskTier>> riskTiersBySymbol = new();
    private IListenKey? listenKey = null;
    private ExchangeWebSocket? socket = null;
    private AsterBaseRestService? baseService;
    private bool isWatchingServerTimeToggle;
    private volatile bool isDisposed;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private bool isStatusWasConnectedOnceSinceLastInitialization;
    private CancellationTokenSource? reconnectionCancellationTokenSource;
    private volatile bool HandlingError;
    private volatile bool pauseWebSocketReconnect;
    private EventHandler<EventArgs>? __StatusChanged;
    private EventHandler<OrderIdInfo>? __OrderPlacingError;
    private EventHandler<OrderPlacedEventArgs>? __OrderPlaced;
    private EventHandler<OrderCancelledEventArgs>? __OrderCancelled;
    private EventHandler<OrderIdInfo>? __OrderCancellingError;
    private EventHandler<OrdersCancelledEventArgs>? __OrdersCancelled;
    
    private ConnectionIssueReason? _lastConnectionIssue;
    private SyncDateTime _syncDateTime;
    private bool _accountCanTrade = true;
    private bool _isRotten;
    private DateTime? _bannedUntil;
    private Dictionary<Symbol, TradeApp.Models.TradingSystem.Enums.LeverageSetupType> _waitedLeverages = [];
    private bool _isBanned;

    public AsterFuturesUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
    {
        Owner = owner;
        _handler = handler;
        adlRiskPolling = new AsterAdlRiskPolling(LoadAdlRankAsync, exception => Dev.Error(exception));
    }

    public event EventHandler<EventArgs>? OnStatusChanged
    {
        add => __StatusChanged += value;
        remove => __StatusChanged -= value;
    }

    public event EventHandler<OrderIdInfo>? OnOrderPlacedError
    {
        add => __OrderPlacingError += value;
        remove => __OrderPlacingError -= value;
    }

    public event EventHandler<OrderPlacedEventArgs>? OnOrderPlaced
    {
        add => __OrderPlaced += value;
        remove => __OrderPlaced -= value;
    }

    public event EventHandler<OrderCancelledEventArgs>? OnOrderCancelled
    {
        add => __OrderCancelled += value;
        remove => __OrderCancelled -= value;
    }

    public event EventHandler<OrderIdInfo>? OnOrderCancelledError
    {
        add => __OrderCancellingError += value;
        remove => __OrderCancellingError -= value;
    }

    public event EventHandler<OrdersCancelledEventArgs>? OnOrdersCancelled
    {
        add => __OrdersCancelled += value;
        remove => __OrdersCancelled -= value;
    }

    public SymbolType SymbolType => SymbolType.Future;

    /// <summary>
    /// Order matters here: the previous status is read before _status is overwritten, and the bus
    /// message goes out while Status still returns the old value.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _status;
        private set
        {
            if (value == _status) return;
            
            // The flag is only set when leaving Connected, so the first connect after
            // initialization takes the last branch below, not the reconnect branch.
            if (_status == ConnectionStatus.Connected) 
                isStatusWasConnectedOnceSinceLastInitialization = true;
            else if (isStatusWasConnectedOnceSinceLastInitialization)
            {
                // After a real connection has existed, dropping to Disconnected stops any pending
                // reconnection and wipes the futures account so stale balances are not shown.
                if (value == ConnectionStatus.Disconnected)
                {
                    lock (operationLock)
                    {
                        reconnectionCancellationTokenSource?.Cancel();
                    }
                    Owner.Account.ClearAccount(SymbolType);
                }
                
                // A reconnect after an earlier connection reloads balances and positions without
                // waiting. The task is discarded, so its failures show up only through its own
                // notifications and status changes.
                if (value == ConnectionStatus.Connected) 
                    _ = UpdateAssetsAsync();
            }
            else if (value == ConnectionStatus.Connected)
            {
                // First connection since initialization: any reconnection token is cancelled,
                // disposed and released so a later cycle starts with none.
                lock (operationLock)
                {
                    reconnectionCancellationTokenSource?.Cancel();
                    reconnectionCancellationTokenSource?.Dispose();
                    reconnectionCancellationTokenSource = null;
                }
            }
            
            ProgramCore.BusService.SendMessage(this,
                TradingCore.TradingSystem!,
                value,
                Core.Utils.GuidUtility.GenerateNotCryptoQualityGuid());
            _status = value;
            
            // ADL polling runs only while connected, not disposed, not rotten and not banned.
            // Every other change stops it, including moves between two non-connected states.
            if (_status == ConnectionStatus.Connected && !isDisposed && !(IsRotten || IsBanned))
            {
                adlRiskPolling.Start();
            }
            else
            {
                _ = adlRiskPolling.StopAsync();
            }

            // Subscribers are raised last, so they already see the new Status and polling state.
            __StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ConnectionIssueReason? LastConnectionIssue
    {
        get => _lastConnectionIssue;
        private set => _lastConnectionIssue = value;
    }

    public SyncDateTime SyncDateTime
    {
        get => _syncDateTime;
        private set => _syncDateTime = value;
    }

    /// <summary>
    /// Futures user-data stream host. The REST base address comes from GlobalSettings.Aster.BaseURL
    /// instead.
    /// </summary>
    public string BaseURL => "wss://fstream.asterdex.com";

    [IgnoreDataMember] public ExchangeType ExchangeType => Owner.Type;

    [IgnoreDataMember]
    public bool AccountCanTrade
    {
        get => _accountCanTrade;
        private set => _accountCanTrade = value;
    }

    [IgnoreDataMember]
    public bool IsRotten
    {
        get => _isRotten;
        // The early return keeps repeated socket Error reports from resending status messages.
        set
        {
            if (_isRotten == value)
            {
                return;
            }

            _isRotten = value;
            // A healthy socket clears the issue. Any earlier ban or balance reason is overwritten
            // here too.
            LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
            // When not rotten, status follows the socket. A null socket maps to Disconnected.
            Status = IsRotten ? ConnectionStatus.Reconnecting : socket?.Status ?? ConnectionStatus.Disconnected;
        }
    }
    
    [IgnoreDataMember]
    public bool IsActive => Status == ConnectionStatus.Connected;
    
    [IgnoreDataMember]
    public DateTime? BannedUntil
    {
        get => _bannedUntil;
        set => _bannedUntil = value;
    }

    internal bool IsBanned
    {
        get => _isBanned;
        // Change-guarded so the market data provider and IBannedStatusListener receivers get one
        // message per transition, not one per failed request.
        set
        {
            if (_isBanned == value) return;
            _isBanned = value;

            Exchange.MarketDataProvider[SymbolType].IsBanned = value;
            ProgramCore.BusService.SendMessage(this,
                typeof(IBannedStatusListener),
                new BannedStatusMessage(_isBanned));
            LastConnectionIssue = value ? ConnectionIssueReason.ConnectionBanned : null;
        }
    }

    protected Dictionary<Symbol, TradeApp.Models.TradingSystem.Enums.LeverageSetupType> WaitedLeverages
    {
        get => _waitedLeverages;
        set => _waitedLeverages = value;
    }

    protected IExchangeUserConnection Owner { get; init; }

    [IgnoreDataMember]
    private IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

    /// <summary>
    /// The REST service is created on first use, so this can run before InitializeSocketAsync.
    /// </summary>
    public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (baseService is null)
        {
            baseService = new AsterBaseRestService(_handler)
            {
                BaseURL = GlobalSettings.Aster.BaseURL
            };
        }

        // A fresh source that nobody cancels is used when none is given, so the call is then
        // cancellable only through the REST layer.
        cancellationTokenSource ??= new CancellationTokenSource();

        using (await Decelerator.YieldAsync("ASTER_BASE").ConfigureAwait(false))
        {
            try
            {
                var time = await baseService.GetServerTime(cancellationTokenSource.Token).ConfigureAwait(false);
                // Pairs local UTC with server time (epoch milliseconds) so their difference can be
                // checked later. Example: a server value of 1500 ms maps to epoch plus 1.5 s.
                SyncDateTime = new SyncDateTime(DateTime.UtcNow, DateTime.UnixEpoch.AddMilliseconds(time));
                return SyncDateTime;
            }
            catch (AsterRestApiBanException e)
            {
                Dev.Error(e);
                IsBanned = true;
                // One second is added to the ban end. Example: a ban end of 5000 ms after epoch
                // becomes 6000 ms. The same rule is repeated at every ban handler below.
                BannedUntil = DateTime.UnixEpoch.AddMilliseconds(e.BannedUntil + 1000);
                // Stops the socket from reconnecting while banned. InitializeSocket clears it
                // again.
                pauseWebSocketReconnect = true;
                return SyncDateTime;
            }
            catch (AsterRestApiException e)
            {
                Dev.Error(e);
                return SyncDateTime;
            }
            catch (Exception e)
            {
                Dev.Error(e);
                throw;
            }
        }
    }

    /// <summary>
    /// Returns null on any failure, including exceptions and empty keys, so callers only need one
    /// check.
    /// </summary>
    public async Task<string?> CreateListenKeyAsync()
    {
        if (baseService is null)
        {
            return null;
        }

        using (await Decelerator.YieldAsync("ASTER_BASE").ConfigureAwait(false))
        {
            try
            {
                var response = await baseService.CreateListenKeyAsync().ConfigureAwait(false);
                if (!response.HasError && !string.IsNullOrEmpty(response.Value))
                {
                    return response.Value;
                }
            }
            catch
            {
                return null;
            }

            return null;
        }
    }

    /// <summary>
    /// CanTrade is stored as a side effect of a successful account call. The result is true only
    /// when the mapped value is true and there is no error.
    /// </summary>
    public async Task<bool> AuthorizeAsync()
    {
        if (baseService is null) 
            return false;
        
        using (await Decelerator.YieldAsync("ASTER_BASE").ConfigureAwait(false))
        {
            var response = await baseService.GetAccountInfo().ConfigureAwait(false);
            var result = response.Map(value =>
            {
                AccountCanTrade = value.CanTrade;
                return true;
            });
            return result is { Value: true, HasError: false };
        }
    }
    
    /// <summary>
    /// The semaphore serialises full snapshots, so a reconnect refresh and the initialization loop
    /// never interleave balance and position commits.
    /// </summary>
    public async Task<bool> UpdateAssetsAsync()
    {
        if (baseService is null)
        {
            return false;
        }

        await accountSnapshotSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            var balanceResponse = await baseService.GetAccountBalance();
            // A null payload counts as a failure even when no error is flagged.
            if (balanceResponse is { HasError: true } || balanceResponse.Value is null)
            {
                if (balanceResponse.Exception is AsterRestApiBanException restApiBanException)
                {
                    // A ban leaves status and failure state untouched and only records the ban.
                    // Other failures mark the snapshot failed and switch to Reconnecting.
                    IsBanned = true;
                    pauseWebSocketReconnect = true;
                    BannedUntil = DateTime.UnixEpoch.AddMilliseconds(restApiBanException.BannedUntil + 1000);
                    return false;
                }

                Owner.Account.SetFailure(ConnectionFaultReason.AccountSnapshot);
                Status = ConnectionStatus.Reconnecting;
                LastConnectionIssue = ConnectionIssueReason.BalanceError;

                if (balanceResponse.Exception is AsterRestApiException exchangeException)
                {
                    ProgramCore.Notifications.Show(this, NotificationType.Error,
                        $@"Account information hasn't updated: {exchangeException.Message}");
                    Dev.Error($@"{exchangeException.ErrorCode} {exchangeException.Message}");
                    return false;
                }

                ProgramCore.Notifications.Show(this, NotificationType.Error,
                    $@"Account information hasn't updated: {balanceResponse.Message}");
                return false;
            }

            foreach (var item in balanceResponse.Value)
            {
                var updatedAsset = new AsterAsset2(item).ToAccountAsset2();
                if (updatedAsset == null) continue;

                // An empty whitelist makes every asset available. The main asset is always
                // available even when it is not whitelisted.
                updatedAsset.IsAvailable = !Owner.Settings.WhitelistedAssets.Any() ||
                                           Owner.Settings.WhitelistedAssets.Contains(updatedAsset.Asset) ||
                                           updatedAsset.Asset == GlobalSettings.MainAsset;
                Owner.Account.CommitAssetUpdate(updatedAsset, SymbolType);
            }

            // Positions are fetched only after balances are committed. If this second call fails,
            // the balances already committed stay in place.
            var accountResponse = await baseService.GetAccountInfo();
            if (accountResponse is { HasError: true } || accountResponse.Value == null)
            {
                if (accountResponse.Exception is AsterRestApiBanException restApiBanException)
                {
                    IsBanned = true;
                    pauseWebSocketReconnect = true;
                    BannedUntil = DateTime.UnixEpoch.AddMilliseconds(restApiBanException.BannedUntil + 1000);
                    return false;
                }

                Owner.Account.SetFailure(ConnectionFaultReason.AccountSnapshot);
                Status = ConnectionStatus.Reconnecting;
                LastConnectionIssue = ConnectionIssueReason.BalanceError;

                if (accountResponse.Exception is AsterRestApiException exchangeException)
                {
                    ProgramCore.Notifications.Show(this, NotificationType.Error,
                        $@"Account information hasn't updated: {exchangeException.Message}");
                    Dev.Error($@"{exchangeException.ErrorCode} {exchangeException.Message}");
                    return false;
                }

                ProgramCore.Notifications.Show(this, NotificationType.Error,
                    $@"Account information hasn't updated: {accountResponse.Message}");
                return false;
            }
            
            foreach (var accountPosition in accountResponse.Value.Positions)
            {
                var updatedPosition = new AsterPosition2(accountPosition).ToAccountPosition2();
                Owner.Account.CommitPositionUpdate(updatedPosition, SymbolType);
            }
            
            // ADL ranks are refreshed inside the semaphore, so a snapshot counts as complete only
            // once risk data has been requested.
            await adlRiskPolling.RefreshNowAsync().ConfigureAwait(false);

            return true;
        }
        finally
        {
            accountSnapshotSemaphore.Release();
        }
    }

    /// <summary>
    /// Each trade is sent as its own bus message. Errors are shown as notifications and never
    /// thrown.
    /// </summary>
    public async Task LoadTradesAsync(Symbol symbol)
    {
        if (baseService is null) return;

        using (await Decelerator.YieldAsync("ASTER_BASE").ConfigureAwait(false))
        {
            var response = await baseService.GetAllTrades(symbol.FullName).ConfigureAwait(false);

            if (response is { HasError: true } || response.Value is null)
            {
                if (response.Exception is AsterRestApiBanException restApiBanException)
                {
                    IsBanned = true;
                    pauseWebSocketReconnect = true;
                    BannedUntil = DateTime.UnixEpoch.AddMilliseconds(restApiBanException.BannedUntil + 1000);
                    return;
                }

                if (response.Exception is AsterRestApiException exchangeException)
                {
                    ProgramCore.Notifications.Show(this, NotificationType.Error,
                        $@"Trades information hasn't updated: {exchangeException.Message}");
                    Dev.Error($@"{exchangeException.ErrorCode} {exchangeException.Message}");
                    return;
                }

                ProgramCore.Notifications.Show(this, NotificationType.Error,
                    $@"Trades information hasn't updated: {response.Message}");
                return;
            }

            foreach (var item in response.Value)
            {
                ProgramCore.BusService.SendMessage(this, typeof(IExchangeTradesListener),
                    new EchangeTradeMessage(symbol, SymbolType, Aster.ConvertType(Owner.Type), item.ToTradesFromList()));
            }
        }
    }

    public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // The caller's source is cancelled and replaced only locally. The caller keeps its own,
        // now-cancelled reference.
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = new CancellationTokenSource();

        void InitializeSocket()
        {
            // Creating a new socket lifts any ban pause set earlier.
            pauseWebSocketReconnect = false;
            socket?.Dispose();
            socket = new ExchangeWebSocket(this, GlobalSettings.Aster.SocketExchangeEvents, _handler)
            {
                RotationInterval = GlobalSettings.Aster.DefaultSocketAutoRotationSeconds ??
                                   GlobalSettings.DefaultSocketAutoRotationSeconds,
                LostConnectionTimeout = GlobalSettings.Aster.DefaultSocketLostConnectionTimeout ??
                                        GlobalSettings.DefaultSocketLostConnectionTimeout,
                MaxReconnectionRetry = GlobalSettings.Aster.DefaultSocketMaxReconnectionRetry ??
                                       GlobalSettings.DefaultSocketMaxReconnectionRetry,
            };

            // Reconnection, resumption and explicit requests all go through the same authorization
            // check.
            socket.OnMessageReceived += Socket_OnMessageReceived;
            socket.OnReconnected += Socket_OnNeedAuthorization;
            socket.OnConnectionResumed += Socket_OnNeedAuthorization;
            socket.OnStatusChanged += Socket_OnStatusChanged;
            socket.OnNeedAuthorization += Socket_OnNeedAuthorization;
            if (baseService is null)
            {
                baseService = new AsterBaseRestService(_handler)
                {
                    BaseURL = GlobalSettings.Aster.BaseURL
                };
            }

            // Handlers are added to the REST service every time this runs, so repeated
            // initialization on the same instance subscribes them more than once.
            isWatchingServerTimeToggle = true;
            baseService.OnNeedTimeToggle += OnNeedTimeToggle;
            baseService.OnExceptionReceived += OnRestException;
        }

        InitializeSocket();
        // Blocks until server time is known. Cancellation is checked only between attempts.
        while (SyncDateTime == default)
        {
            await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false);
            cancellationTokenSource?.Token.ThrowIfCancellationRequested();
            if (SyncDateTime == default)
            {
                await Task.Delay(100).ConfigureAwait(false);
            }
        }

        return true;
    }

    /// <summary>
    /// StopLimit is the only order type refused here.
    /// </summary>
    public bool IsSupportOrder(Order order)
    {
        if (order.Type == OrderType.StopLimit) return false;
        return true;
    }

    public async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID,
        Guid chainID)
    {
    }


    /// <summary>
    /// Positions whose margin asset changed are recommitted even when the event does not list them,
    /// so values derived from margin are recalculated.
    /// </summary>
    private void ProcessBalanceAndPositionsEvent(BalanceAndPositionsEvent @event)
    {
        HashSet<string> updatedMarginAssets = [];
        foreach (var asterAsset in @event.Data.Balances)
        {
            var updatedAsset = asterAsset.ToAccountAsset2();
            if (updatedAsset == null) continue;

            updatedAsset.IsAvailable = !Owner.Settings.WhitelistedAssets.Any() ||
                                       Owner.Settings.WhitelistedAssets.Contains(updatedAsset.Asset) ||
                                       updatedAsset.Asset == GlobalSettings.MainAsset;

            Owner.Account.CommitAssetUpdate(updatedAsset, SymbolType);
            updatedMarginAssets.Add(updatedAsset.Asset);
        }

        foreach (var position in Owner.Account[SymbolType].Positions.Where(position =>
                     position.MarginAsset != null && updatedMarginAssets.Contains(position.MarginAsset.Asset)))
        {
            Owner.Account.CommitPositionUpdate(position, SymbolType);
        }

        foreach (var asterPosition in @event.Data.Positions)
        {
            var updatedPosition = asterPosition.ToAccountPosition2();
            Owner.Account.CommitPositionUpdate(updatedPosition, SymbolType);
        }

        // The ADL refresh is not awaited. The snapshot is applied without waiting for it.
        _ = adlRiskPolling.RefreshNowAsync();
        Owner.Account.ApplySnapshot(SymbolType);
    }

    /// <summary>
    /// Same steps as the balance and positions event, applied to margin-call data.
    /// </summary>
    private void ProcessMarginCallEvent(MarginCallEvent @event)
    {
        HashSet<string> updatedMarginAssets = [];
        foreach (var asterAsset in @event.Data.Balances)
        {
            var updatedAsset = asterAsset.ToAccountAsset2();
            if (updatedAsset == null) continue;

            updatedAsset.IsAvailable = !Owner.Settings.WhitelistedAssets.Any() ||
                                       Owner.Settings.WhitelistedAssets.Contains(updatedAsset.Asset) ||
                                       updatedAsset.Asset == GlobalSettings.MainAsset;

            Owner.Account.CommitAssetUpdate(updatedAsset, SymbolType);
            updatedMarginAssets.Add(updatedAsset.Asset);
        }

        foreach (var position in Owner.Account[SymbolType].Positions.Where(position =>
                     position.MarginAsset != null && updatedMarginAssets.Contains(position.MarginAsset.Asset)))
        {
            Owner.Account.CommitPositionUpdate(position, SymbolType);
        }

        foreach (var asterPosition in @event.Data.Positions)
        {
            var updatedPosition = asterPosition.ToAccountPosition2();
            Owner.Account.CommitPositionUpdate(updatedPosition, SymbolType);
        }

        _ = adlRiskPolling.RefreshNowAsync();
        Owner.Account.ApplySnapshot(SymbolType);
    }

    /// <summary>
    /// Canceled and Expired report a cancel and confirm it. The cancel message is marked successful
    /// only while no snapshot is available.
    /// </summary>
    private void ProcessOrderTradeUpdate(OrderTradeUpdateEvent @event)
    {
        switch (@event.Data.Order.ExecutionType)
        {
            case JsonString<AsterOrderExecutionType>
            {
                Value: AsterOrderExecutionType.Canceled or AsterOrderExecutionType.Expired
            } executionType:
            {
                ProgramCore.BusService.SendMessage(this, typeof(IOrderCancelledListener),
                    new OrderCancelledMessage(@event.Data.Order.From(),
                        new OrderIdInfo(SymbolType, Exchange[SymbolType].ExchangeType,
                            @event.Data.Order.OrderId.ToString()),
                        !Owner.Account.IsSnapshotAvailable,
                        Owner.Account.IsSnapshotAvailable
                            ? $"{@event.Data.Order.OriginalOrderType} {executionType.Value} received"
                            : "Snapshot unavailable"));
                ProgramCore.BusService.SendMessage(this, typeof(IOrderListener),
                    new OrderListenerMessage(
                        new OrderIdInfo(SymbolType, Exchange[SymbolType].ExchangeType,
                            @event.Data.Order.OrderId.ToString()), OrderListenerMessageType.CancelConfirmed));
                return;
            }
            case JsonString<AsterOrderExecutionType>
            {
                Value: AsterOrderExecutionType.Trade or AsterOrderExecutionType.PartialFill
            } executionType:
            {
                // Without a snapshot, fills are reported as SnapshotUnavailable and not confirmed.
                if (!Owner.Account.IsSnapshotAvailable)
                {
                    ProgramCore.BusService.SendMessage(this, typeof(IOrderListener),
                        new OrderListenerMessage(
                            new OrderIdInfo(SymbolType, Exchange[SymbolType].ExchangeType,
                                @event.Data.Order.OrderId.ToString()), OrderListenerMessageType.SnapshotUnavailable,
                            $"{@event.Data.Order.OriginalOrderType} {executionType.Value} received"));
                    return;
                }

                ProgramCore.BusService.SendMessage(this, typeof(IOrderListener),
                    new OrderListenerMessage(
                        new OrderIdInfo(SymbolType, Exchange[SymbolType].ExchangeType,
                            @event.Data.Order.OrderId.ToString()), OrderListenerMessageType.CancelConfirmed));
                break;
            }
            case JsonString<AsterOrderExecutionType>
            {
                Value: AsterOrderExecutionType.Rejected or AsterOrderExecutionType.Expired
            } executionType:
            {
                ProgramCore.BusService.SendMessage(this, typeof(IOrderListener),
                    new OrderListenerMessage(
                        new OrderIdInfo(SymbolType, Exchange[SymbolType].ExchangeType,
                            @event.Data.Order.OrderId.ToString()), OrderListenerMessageType.CancelConfirmed));
                break;
            }
        }
    }

    /// <summary>
    /// Symbols unknown to the exchange are skipped. A repeated FilterType in one symbol's list
    /// would make ToDictionary throw.
    /// </summary>
    private void LoadTradingRules(Dictionary<string, List<SymbolFilter>> filters)
    {
        foreach (var (symbolName, symbolFilters) in filters)
        {
            if (Exchange[SymbolType][symbolName] is not { } symbol) continue;
            
            Exchange.ExchangeDataProvider[SymbolType].ApplySymbolTradingRules(symbol,
                symbolFilters.ToDictionary(x => x.FilterType, x => x.ToTradingRule(null, null)));
        }
    }

    /// <summary>
    /// Null events are ignored. Unknown message types are only logged.
    /// </summary>
    private void ProcessEvent<TEvent>(TEvent? @event)
    {
        if (@event is null) return;

        switch (@event)
        {
            case RangeWebSocketMessage<BalanceAndPositionsEvent> balanceAndPositionsEvent:
                ProcessBalanceAndPositionsEvent(balanceAndPositionsEvent.Data);
                break;
            case RangeWebSocketMessage<MarginCallEvent> marginCallEvent:
                ProcessMarginCallEvent(marginCallEvent.Data);
                break;
            case RangeWebSocketMessage<OrderTradeUpdateEvent> orderTradeUpdateEvent:
                ProcessOrderTradeUpdate(orderTradeUpdateEvent.Data);
                break;
            default:
                Dev.Error($@"Unknown order received {this.GetType()}");
                break;
        }
    }

    private async Task RefreshSymbolRulesAsync()
    {
        if (baseService is null || isDisposed)
        {
            return;
        }

        using (await Decelerator.YieldAsync("ASTER_BASE").ConfigureAwait(false))
        {
            // Rules are reloaded every second while the connection is rotten or inactive, and the
            // ASTER_BASE slot is held for the whole loop. Any error ends it at once.
            while (true)
            {
                var (filters, error, message) = await baseService.GetSymbolTradingRules().ConfigureAwait(false);

                if (error is not null)
                {
                    Dev.Error($"Aster futures symbol rules refresh failed: {error} {message}");
                    return;
                }

                if (filters is not null)
                {
                    LoadTradingRules(filters);
                }
                else
                {
                    Dev.Error("Aster futures symbol rules refresh returned null source");
                }

                if (!isDisposed && (IsRotten || !IsActive))
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    continue;
                }

                break;
            }
        }
    }

    private async Task<AsterAdlRisk?> LoadAdlRankAsync(CancellationToken cancellationToken)
    {
        if (baseService is null || isDisposed)
        {
            return null;
        }

        using (await Decelerator.YieldAsync("ASTER_BASE").ConfigureAwait(false))
        {
            var (ranks, error, message) = await baseService.GetAdlRiskIndicators(null, cancellationToken).ConfigureAwait(false);

            // A cancelled poll returns null even when data arrived, so a stale reply never
            // replaces the ranks.
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            if (error is not null || ranks is null)
            {
                Dev.Error($"Aster futures ADL rank refresh failed: {error} {message}");
                return null;
            }

            // The map is cleared and rebuilt under the lock, so readers see either the old set or
            // the new one. Symbols missing from the reply disappear.
            lock (positionsLock)
            {
                adlRanks.Clear();

                foreach (var rank in ranks)
                {
                    if (string.IsNullOrWhiteSpace(rank.Symbol))
                    {
                        continue;
                    }

                    // Slashes are removed and keys compare case-insensitively, so "btc/usdt" and
                    // "BTCUSDT" share one entry. The last duplicate wins.
                    var normalizedKey = rank.Symbol.Replace("/", "", StringComparison.Ordinal);
                    adlRanks[normalizedKey] = rank;
                }
            }

            return new AsterAdlRisk(ranks, null);
        }
    }
    
    private async Task LoadLeverageBracketsAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
    {
        if (baseService is null || isDisposed)
        {
            return;
        }
        
        using (await Decelerator.YieldAsync("ASTER_BASE").ConfigureAwait(false))
        {
            var (riskTiers, error, message) = await baseService.GetLeverageBrackets(symbol.FullName).ConfigureAwait(false);

            if (error is not null || riskTiers is null || !riskTiers.TryGetValue(symbol.FullName, out var riskTierList))
            {
                Dev.Error($@"Aster futures leverage brackets refresh failed: {error} {message}");
                return;
            }
            
            lock (positionsLock)
            {
                // Tiers are keyed and sorted by initial leverage. Two tiers with the same initial
                // leverage would make ToDictionary throw.
                riskTiersBySymbol[symbol] = new SortedDictionary<decimal, AsterFuturesRiskTier>(
                    riskTierList.ToDictionary(x => x.InitialLeverage, x => x.BracketInfo));
            }
            
            // Cancellation is checked only after the tiers are stored, so a cancelled call can
            // still update them.
            cancellationTokenSource?.Token.ThrowIfCancellationRequested();
            
            // Portion is OK when any tier has a positive leverage. Example: tiers 0 and 20 sum to
            // 20, which is true.
            Owner.Leverage.PortionOkStatus[symbol] = riskTierList.Sum(x => x.InitialLeverage) > 0;
        }
    }
    
    private async Task CloseAllTradesAsync()
    {
        if (baseService is null || isDisposed)
        {
            return;
        }

        using (await Decelerator.YieldAsync("ASTER_BASE").ConfigureAwait(false))
        {
            var (trades, error, message) = await baseService.CloseAllUserTrades(new AsterGetUserTrades(Aster.LocalId)).ConfigureAwait(false);

            if (error is not null || trades is null || trades.Count == 0)
            {
                return;
            }
            
            var symbolName = string.Empty;
            foreach (var trade in trades)
            {
                // Keeps the last non-null symbol name for the log line. Trades for unknown symbols
                // are not forwarded.
                symbolName = trade.Symbol ?? symbolName;
                if (Exchange[SymbolType][trade.Symbol] is not { } symbol) continue;
                
                ProgramCore.BusService.SendMessage(this, typeof(IExchangeTradesListener),
                    new EchangeTradeMessage(symbol, SymbolType, Aster.ConvertType(Owner.Type), trade.ToTradesFromList()));
            }
            if (symbolName is null) return;
            Dev.Error($@"Aster futures closed all trades ({trades.Count}) for {symbolName}");
        }
    }
    
    #region WebSocket

    // ReSharper disable once AsyncVoidEventHandlerMethod
    private async void Socket_OnMessageReceived<TEvent>(object? sender, TEvent? @event)
    {
        if (isDisposed)
        {
            return;
        }

        try
        {
            // Events that arrive after the underlying connection has closed are dropped.
            if (!socket?.WebSocketConnection?.IsOpen ?? false)
            {
                return;
            }
            
            ProcessEvent(@event);
        }
        catch (Exception ex)
        {
            Dev.Error(ex);
            LastConnectionIssue = ConnectionIssueReason.SocketError;
        }
    }

    private async void Socket_OnStatusChanged(object? sender, RotatingWebSocketStatus status)
    {
        if (isDisposed)
        {
            return;
        }

        try
        {
            if (status == RotatingWebSocketStatus.Reconnecting)
            {
                Dev.Warning(@$"Aster {string.Join('/', ((ExchangeUserConnection)Owner).SubscribedSymbols.Select(x => $"{x.BaseAsset}{x.QuoteAsset}"))} futures socket status: {status}");
            }
            
            if (isDisposed)
            {
                return;
            }
            
            // Only the Error status marks the connection rotten. Any other status clears it and
            // lets Status follow the socket.
            IsRotten = status == RotatingWebSocketStatus.Error;
        }
        catch (Exception ex)
        {
            Dev.Error(ex);
            LastConnectionIssue = ConnectionIssueReason.SocketError;
        }
    }
    

    // ReSharper disable once AsyncVoidEventHandlerMethod
    private async void Socket_OnConnectionRestored()
    {
        if (isDisposed)
        {
            return;
        }

        // Waits up to five seconds for a snapshot. On timeout the account is marked failed and
        // status goes to Reconnecting.
        if (!await Owner.Account.WaitForSnapshotAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false))
        {
            Owner.Account.SetFailure(ConnectionFaultReason.MissingSnapshot);
            Status = ConnectionStatus.Reconnecting;
            LastConnectionIssue = ConnectionIssueReason.BalanceError;
            return;
        }
    }

    // ReSharper disable once AsyncVoidEventHandlerMethod
    private async void Socket_OnNeedAuthorization(object? sender, EventArgs eventArgs)
    {
        if (isDisposed)
        {
            return;
        }

        // Authorization is confirmed only while resuming, not during a full reconnect, and only
        // when a snapshot is active or shows up within one second.
        if (socket is { IsResuming: true, IsReconnecting: false })
        {
            var metric = Owner.Account[Owner.Type.ToSymbolType()];
            if (!metric.HaveActiveSnapshot)
            {
                if (await Owner.Account.WaitForSnapshotAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false))
                {
                    socket.ConfirmAuthorization();
                    return;
                }
            }
            else
            {
                socket.ConfirmAuthorization();
                return;
            }
        }

        // Every other path records a missing snapshot. A connected socket is then dropped with
        // reconnect paused.
        Owner.Account.SetFailure(ConnectionFaultReason.MissingSnapshot);
        if (socket?.Status == RotatingWebSocketStatus.Connected)
        {
            pauseWebSocketReconnect = true;
            await ((WebSocket)socket.WebSocketConnection!).CancelConnectionAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Does nothing once disposed or without a socket, so status is not set to Disconnected in
    /// those cases.
    /// </summary>
    private async Task AbortPendingReconnectAsync()
    {
        if (isDisposed || socket is null)
        {
            return;
        }

        await socket.DisconnectAsync().ConfigureAwait(false);
        LastConnectionIssue = ConnectionIssueReason.ConnectionLost;
        Status = ConnectionStatus.Disconnected;
    }
    
    // ReSharper disable once AsyncVoidEventHandlerMethod
    private async void OnNeedTimeToggle(int _)
    {
        if (isDisposed)
        {
            return;
        }

        await GetServerTimeAsync().ConfigureAwait(false);
    }
    
    // ReSharper disable once AsyncVoidEventHandlerMethod
    private async void OnRestException(Exception exception)
    {
        if (isDisposed)
        {
            return;
        }

        // Only bans are handled here. Other REST exceptions are handled at their call sites.
        if (exception is not AsterRestApiBanException restApiBanException)
        {
            return;
        }

        try
        {
            IsBanned = true;
            pauseWebSocketReconnect = true;
            BannedUntil = DateTime.UnixEpoch.AddMilliseconds(restApiBanException.BannedUntil + 1000);

            // Cancelling the live connection stops socket traffic for the ban. A socket disposed
            // in the meantime is ignored.
            if (socket?.WebSocketConnection is not null)
            {
                await ((WebSocket)socket.WebSocketConnection).CancelConnectionAsync().ConfigureAwait(false);
            }
        }
        catch (ObjectDisposedException)
        {
            return;
        }
    }
    #endregion
    
    #region Lifecycle

    #endregion
}

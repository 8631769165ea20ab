/*
 * Tracks the state of a user connection to the Aster futures exchange and publishes it to
 * subscribers. The Status setter does most of the work: it cancels or clears pending reconnection,
 * clears the futures account after a drop, refreshes assets after a reconnect, sends the new
 * status on the bus, starts or stops ADL risk polling, and raises OnStatusChanged. IsRotten and
 * IsBanned feed into this state. The public interface methods forward to other members of this
 * partial class, and order modification is done as cancel-then-place.
 */
using TradeApp.Models.Notification;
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
    /// <summary>
    /// Socket timeout used unless changed; twenty seconds.
    /// </summary>
    private readonly TimeSpan? _socketTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Guards reconnectionCancellationTokenSource, which the Status setter cancels, disposes or
    /// clears.
    /// </summary>
    private readonly Lock operationLock = new();
    private readonly AsterAdlRiskPolling adlRiskPolling;
    /// <summary>
    /// Initial and maximum count of one, so only one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim accountSnapshotSemaphore = new(1, 1);
    private readonly Lock positionsLock = new();
    /// <summary>
    /// ADL ranks keyed by a string compared case-insensitively, so keys differing only in letter
    /// case map to one entry.
    /// </summary>
    private readonly Dictionary<string, AsterAdlRank> adlRanks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-symbol tiers held in a SortedDictionary, so they are ordered by ascending decimal key.
    /// </summary>
    private readonly Dictionary<Symbol, SortedDictionary<decimal, AsterFuturesRiskTier>> riskTiersBySymbol = new();
    private IListenKey? listenKey = null;
    private ExchangeWebSocket? socket = null;
    private AsterBaseRestService? baseService;
    private bool isWatchingServerTimeToggle;
    private volatile bool isDisposed;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private bool isStatusWasConnectedOnceSinceLastInitialization;
    private CancellationTokenSource? reconnectionCancellationTokenSource;
    /// <summary>
    /// Volatile so a write from one thread is seen by reads on others without taking a lock.
    /// </summary>
    private volatile bool HandlingError;
    private volatile bool pauseWebSocketReconnect;
    /// <summary>
    /// Backing delegates for the explicit events below, so the class can invoke them directly.
    /// </summary>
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
        // The poller runs LoadAdlRankAsync, and any exception it reports is logged as an unhandled
        // exception instead of being rethrown.
        adlRiskPolling = new AsterAdlRiskPolling(LoadAdlRankAsync, exception => ProgramCore.LogManager.Logging(AppNotification.UnhandledException, exception));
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

    public ConnectionStatus Status
    {
        get => _status;
        private set
        {
            // Repeated assignments of the same value are ignored, so no bus message, polling
            // change or event is sent for them.
            if (value == _status) return;
            
            // The checks below compare against the old status. Leaving Connected sets the
            // once-connected flag. Example: Connected to Reconnecting only sets the flag, and a
            // later Reconnecting to Connected then refreshes assets.
            if (_status == ConnectionStatus.Connected) 
                isStatusWasConnectedOnceSinceLastInitialization = true;
            else if (isStatusWasConnectedOnceSinceLastInitialization)
            {
                // A drop to Disconnected after an earlier connection stops any pending
                // reconnection and clears the futures account.
                if (value == ConnectionStatus.Disconnected)
                {
                    lock (operationLock)
                    {
                        reconnectionCancellationTokenSource?.Cancel();
                    }
                    Owner.Account.ClearAccount(SymbolType);
                }
                
                if (value == ConnectionStatus.Connected) 
                    _ = UpdateAssetsAsync();
            }
            else if (value == ConnectionStatus.Connected)
            {
                // A first connection since initialization ends any reconnection attempt and
                // releases its token source.
                lock (operationLock)
                {
                    reconnectionCancellationTokenSource?.Cancel();
                    reconnectionCancellationTokenSource?.Dispose();
                    reconnectionCancellationTokenSource = null;
                }
            }
            
            // The message carries the new value and is sent before _status is updated.
            ProgramCore.BusService.SendMessage(this,
                TradingCore.TradingSystem!,
                value,
                Core.Utils.GuidUtility.GenerateNotCryptoQualityGuid());
            _status = value;
            
            // Polling runs only while connected, not disposed, not rotten and not banned. Any
            // other state stops it without awaiting.
            if (_status == ConnectionStatus.Connected && !isDisposed && !(IsRotten || IsBanned))
            {
                adlRiskPolling.Start();
            }
            else
            {
                _ = adlRiskPolling.StopAsync();
            }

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

    public string BaseURL => AsterConsts.DefaultFuturesSocketUrl;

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
        set
        {
            if (_isRotten == value)
            {
                return;
            }

            _isRotten = value;
            // Rotten means the connection was lost, so the issue is set to ConnectionLost.
            // Clearing rotten clears the issue.
            LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
            // While rotten the status is Reconnecting. Otherwise it follows the socket, and with
            // no socket it falls back to Disconnected.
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
        set
        {
            if (_isBanned == value) return;
            _isBanned = value;

            // The ban is passed on to the futures market data provider and announced to
            // IBannedStatusListener subscribers. Status is left unchanged.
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

    public Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null) => SyncServerTimeAsync(cancellationTokenSource);

    public Task<string?> CreateListenKeyAsync() => GetUserListenKey();

    public Task<bool> AuthorizeAsync() => VerifyListenKeyAsync(null!, null);
    
    public Task<bool> UpdateAssetsAsync() => UpdateAccount();

    public Task LoadTradesAsync(Symbol symbol) => LoadAndUpdateTrades(symbol);

    public Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null) => ConnectUserStreamAsync(cancellationTokenSource);

    public bool IsSupportOrder(Order order)
    {
        // StopLimit is the only order type rejected here.
        if (order.Type == OrderType.StopLimit) return false;
        return true;
    }

    public async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID,
        Guid chainID)
    {
        // Originals are cancelled before replacements are placed. If cancelling throws, placement
        // is not attempted.
        await CancelOrdersAsync(originalOrders, senderID).ConfigureAwait(false);
        await PlaceOrders(modifiedOrders, senderID).ConfigureAwait(false);
    }


    private async Task LoadAdlRankAsync(CancellationToken cancellationToken)
    {
        // LoadAdlRiskRankAsync takes a token source, so the poller's token is wrapped in a linked
        // source, which is disposed when the call ends.
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await LoadAdlRiskRankAsync(cancellationTokenSource).ConfigureAwait(false);
    }
    
    #region WebSocket


    #endregion
    
    #region Lifecycle

    #endregion
}

using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using MessagePack;
using ReactiveUI;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Exchanges.GateIo.MarketData;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoFuturesUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IBusSender
{
    // Owner
    private readonly IExchangeUserConnection _owner;

    // Configuration
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private static readonly Dictionary<string, object> DefaultParameters = new();
    private static readonly Dictionary<string, object> OpenOrdersParameters = new(StringComparer.Ordinal) { { "status", GateIoOrderStatus.open } };
    private readonly TimeSpan? _requestTimeout = TimeSpan.FromSeconds(20);
    private readonly HttpMessageHandler _handler;
    private readonly ConcurrentDictionary<string, List<Trade>> _recentTrades = new(StringComparer.Ordinal); // Trades that arrived before their order, by exchange order ID
    private readonly string[] _notFoundErrorLabels = ["USER_NOT_FOUND", "NOT_FOUND", "NO_CONTENT"];
    private readonly List<string> _privateChannels = new() { "futures.usertrades", "futures.orders", "futures.balances", "futures.autoorders", "futures.positions" };

    // State management
    private readonly Dictionary<ExchangeWebSocket, WebSocketState> _webSocketStates = new();
    private readonly Lock _webSocketsLock = new();
    private readonly Lock _webSocketStatesLock = new();
    private readonly Dictionary<Symbol, GateIoFuturesPosition> _positions = [];
    private readonly Lock _connectionCtsLock = new();

    // WebSocket
    private Dictionary<GateIoFuturesSettleAssetType, ExchangeWebSocket> _webSockets = [];
    private GateIoRestService _restService;

    // Connection management
    private bool _isStarted = false;
    private bool _isDisposed;
    private bool _isLoadingAccount;
    private bool _reloadRequested;
    private bool _accountCantTradeReported;
    private bool _wasConnected = false;
    private GateIoSignatureService _signatureService;
    private CancellationTokenSource _connectionCts;
    private volatile bool _isReconnecting = false;
    private volatile bool _isStopping = false;
    private bool _isAccountInitialized;
    private CancellationTokenSource _pingCts;
    private int _reconnectAttempts = 0;
    private int _subscriptionCount = 0;
    private PrivateSocketStatus _openOrderSubscriptionStatus = PrivateSocketStatus.Disconnected;

    // Position
    private Dictionary<Symbol, SortedDictionary<decimal, GateIoFuturesRiskTier>> _riskTiers = [];
    private HashSet<Symbol> _multiplierSymbols = [];
    private Dictionary<Symbol, GateIoFuturesFeeRate> _feeRates = [];

    // Event handler fields
    private EventHandler<OrderPlacedEventArgs> _onOrderPlaced;
    private EventHandler<EventArgs> _onStatusChanged;
    private EventHandler<OrderIdInfo> _onOrderPlacedError;
    private EventHandler<OrderCancelledEventArgs> _onOrderCancelled;
    private EventHandler<OrderIdInfo> _onOrderCancelledError;
    private EventHandler<OrdersCancelledEventArgs> _onOrdersCancelled;

    // Status properties
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private ConnectionIssueReason? _lastConnectionIssue;
    private SyncDateTime _syncDateTime;
    private bool _accountCanTrade = false;
    private bool _isRotten = false;
    private DateTime? _bannedUntil = null;
    private bool _isBanned = false;

    /// <summary>
    /// Initializes a new instance of the GateIoFuturesUserConnection class.
    /// </summary>
    /// <param name="owner">Owner connection providing API credentials.</param>
    /// <param name="handler">Optional HTTP handler for testing.</param>
    public GateIoFuturesUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
    {
        this._owner = owner;
        this._handler = handler;
    }

    /// <summary>
    /// Raised when order passes initial validation and appears on exchange.
    /// </summary>
    public event EventHandler<OrderPlacedEventArgs>? OnOrderPlaced
    {
        // The add and remove accessors use a lock-free compare-and-swap loop. If another thread
        // changes the delegate in between, the combine is retried against the newer value.
        add
        {
            var handler = _onOrderPlaced;
            EventHandler<OrderPlacedEventArgs> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<OrderPlacedEventArgs>)MulticastDelegate.Combine(handler2, value);
                handler = Interlocked.CompareExchange(ref _onOrderPlaced, handler3, handler2);
            } while (handler != handler2);
        }
        remove
        {
            var handler = _onOrderPlaced;
            EventHandler<OrderPlacedEventArgs> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<OrderPlacedEventArgs>)MulticastDelegate.Remove(handler2, value);
                handler = Interlocked.CompareExchange(ref _onOrderPlaced, handler3, handler2);
            } while (handler != handler2);
        }
    }

    /// <summary>
    /// Raised when connection status changes.
    /// </summary>
    public event EventHandler<EventArgs>? OnStatusChanged
    {
        add
        {
            var handler = _onStatusChanged;
            EventHandler<EventArgs> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<EventArgs>)MulticastDelegate.Combine(handler2, value);
                handler = Interlocked.CompareExchange(ref _onStatusChanged, handler3, handler2);
            } while (handler != handler2);
        }
        remove
        {
            var handler = _onStatusChanged;
            EventHandler<EventArgs> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<EventArgs>)MulticastDelegate.Remove(handler2, value);
                handler = Interlocked.CompareExchange(ref _onStatusChanged, handler3, handler2);
            } while (handler != handler2);
        }
    }

    /// <summary>
    /// Raised when order fails to place with exchange.
    /// </summary>
    public event EventHandler<OrderIdInfo>? OnOrderPlacedError
    {
        add
        {
            var handler = _onOrderPlacedError;
            EventHandler<OrderIdInfo> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<OrderIdInfo>)MulticastDelegate.Combine(handler2, value);
                handler = Interlocked.CompareExchange(ref _onOrderPlacedError, handler3, handler2);
            } while (handler != handler2);
        }
        remove
        {
            var handler = _onOrderPlacedError;
            EventHandler<OrderIdInfo> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<OrderIdInfo>)MulticastDelegate.Remove(handler2, value);
                handler = Interlocked.CompareExchange(ref _onOrderPlacedError, handler3, handler2);
            } while (handler != handler2);
        }
    }

    /// <summary>
    /// Raised when order is successfully cancelled.
    /// </summary>
    public event EventHandler<OrderCancelledEventArgs>? OnOrderCancelled
    {
        add
        {
            var handler = _onOrderCancelled;
            EventHandler<OrderCancelledEventArgs> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<OrderCancelledEventArgs>)MulticastDelegate.Combine(handler2, value);
                handler = Interlocked.CompareExchange(ref _onOrderCancelled, handler3, handler2);
            } while (handler != handler2);
        }
        remove
        {
            var handler = _onOrderCancelled;
            EventHandler<OrderCancelledEventArgs> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<OrderCancelledEventArgs>)MulticastDelegate.Remove(handler2, value);
                handler = Interlocked.CompareExchange(ref _onOrderCancelled, handler3, handler2);
            } while (handler != handler2);
        }
    }

    /// <summary>
    /// Raised when order cancellation fails.
    /// </summary>
    public event EventHandler<OrderIdInfo>? OnOrderCancelledError
    {
        add
        {
            var handler = _onOrderCancelledError;
            EventHandler<OrderIdInfo> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<OrderIdInfo>)MulticastDelegate.Combine(handler2, value);
                handler = Interlocked.CompareExchange(ref _onOrderCancelledError, handler3, handler2);
            } while (handler != handler2);
        }
        remove
        {
            var handler = _onOrderCancelledError;
            EventHandler<OrderIdInfo> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<OrderIdInfo>)MulticastDelegate.Remove(handler2, value);
                handler = Interlocked.CompareExchange(ref _onOrderCancelledError, handler3, handler2);
            } while (handler != handler2);
        }
    }

    /// <summary>
    /// Raised when multiple orders are cancelled in batch operation.
    /// </summary>
    public event EventHandler<OrdersCancelledEventArgs>? OnOrdersCancelled
    {
        add
        {
            var handler = _onOrdersCancelled;
            EventHandler<OrdersCancelledEventArgs> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<OrdersCancelledEventArgs>)MulticastDelegate.Combine(handler2, value);
                handler = Interlocked.CompareExchange(ref _onOrdersCancelled, handler3, handler2);
            } while (handler != handler2);
        }
        remove
        {
            var handler = _onOrdersCancelled;
            EventHandler<OrdersCancelledEventArgs> handler2;
            do
            {
                handler2 = handler;
                var handler3 = (EventHandler<OrdersCancelledEventArgs>)MulticastDelegate.Remove(handler2, value);
                handler = Interlocked.CompareExchange(ref _onOrdersCancelled, handler3, handler2);
            } while (handler != handler2);
        }
    }

    public SymbolType SymbolType => SymbolType.Future;

    /// <summary>
    /// Gets or sets the status of this connection with automatic event notifications.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _status;
        private set
        {
            if (value == _status) return;

            // Leaving Connected marks the connection as having been up once, so a later
            // Disconnected or Connected is handled as a reconnect rather than a first connect.
            if (_status == ConnectionStatus.Connected)
            {
                _wasConnected = true;
            }
            else if (_wasConnected)
            {
                // After an earlier connection, dropping to Disconnected cancels in-flight
                // connection work and clears this symbol type from the account, so stale balances
                // and orders are not shown.
                if (value == ConnectionStatus.Disconnected)
                {
                    lock (_connectionCtsLock)
                    {
                        _connectionCts?.Cancel();
                    }

                    Owner.Account.ClearAccount(SymbolType);
                    _isAccountInitialized = false;
                }

                if (value == ConnectionStatus.Connected)
                {
                    // A reconnect returns before the bus message, the field update and the event.
                    // _status therefore stays unchanged here and no status change is reported on
                    // this path; the reload reports Connected once the account is in again.
                    ResyncAfterReconnectAsync().ConfigureAwait(false);
                    return;
                }
            }
            else if (value == ConnectionStatus.Connected)
            {
                // On the first move to Connected, the connection token source is cancelled,
                // disposed and cleared.
                lock (_connectionCtsLock)
                {
                    _connectionCts?.Cancel();
                    _connectionCts?.Dispose();
                    _connectionCts = null;
                }
            }

            // The bus message goes out before _status changes, so bus listeners that read Status
            // still see the old value.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value,
                GuidUtility.GenerateNotCryptoQualityGuid());

            _status = value;
            // Raise event AFTER value is set
            _onStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Gets or sets the reason for the last connection issue.
    /// </summary>
    public ConnectionIssueReason? LastConnectionIssue
    {
        get => _lastConnectionIssue;
        private set
        {
            _lastConnectionIssue = value;
        }
    }

    /// <summary>
    /// Gets or sets the synchronized server time.
    /// </summary>
    public SyncDateTime SyncDateTime
    {
        get => _syncDateTime;
        private set
        {
            _syncDateTime = value;
        }
    }

    /// <summary>
    /// Gets the base REST API URL for Gate.io futures.
    /// </summary>
    public string BaseURL
    {
        get => GateIoMarketDataProviderHelper.GetRestUrl(Exchange.ServerType);
    }

    /// <summary>
    /// Gets the exchange type.
    /// </summary>
    [IgnoreDataMember]
    public ExchangeType ExchangeType => Owner.Type;

    /// <summary>
    /// Gets a value indicating whether the account is allowed to trade.
    /// When false, order placement and cancellation operations will be rejected.
    /// </summary>
    [IgnoreDataMember]
    public bool AccountCanTrade
    {
        get => _accountCanTrade;
        private set
        {
            _accountCanTrade = value;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether connection needs to be replaced due to errors.
    /// When true, TradingCore will automatically replace this connection with a new one.
    /// </summary>
    [IgnoreDataMember]
    public bool IsRotten { get => _isRotten;
        set
        {
            if (_isRotten == value) return;

            _isRotten = value;
            // Only the rotten state records an issue reason. Clearing the flag also clears any
            // reason recorded earlier.
            LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
            // When the flag is cleared, the status falls back to the first socket's status, or to
            // Disconnected if there are no sockets.
            Status = IsRotten
                ? ConnectionStatus.Reconnecting
                : _webSockets.Values.FirstOrDefault()?.Status ?? ConnectionStatus.Disconnected;
        }
    }

    /// <summary>
    /// Gets or sets the time until which connection is banned by exchange.
    /// </summary>
    [IgnoreDataMember]
    public DateTime? BannedUntil
    {
        get => _bannedUntil;
        set
        {
            _bannedUntil = value;
        }
    }

    internal bool IsBanned
    {
        get => _isBanned;
        set
        {
            if (_isBanned == value) return;

            _isBanned = value;
            // The ban flag is mirrored to the market data provider of the same symbol type, so
            // both sides stop in step.
            Exchange.MarketDataProvider[SymbolType].IsBanned = value;
            ProgramCore.BusService.SendMessage(this, typeof(IBannedStatusListener), new BannedStatusMessage(_isBanned));

            // Update LastConnectionIssue for UI status display
            LastConnectionIssue = value ? ConnectionIssueReason.ConnectionBanned : null;
        }
    }

    private IExchangeUserConnection Owner => _owner;

    private HttpMessageHandler HttpHandler => _handler;

    [IgnoreDataMember]
    private IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

    public bool IsSupportType(SymbolType type) => type == SymbolType;

    public Task LoadTradesAsync(Symbol symbol) => UpdateDailyTradesAsync(symbol);

    public Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID) => CancelOrderAsync(symbol, senderID);

    /// <summary>
    /// Sends ping request to exchange to measure connection latency.
    /// </summary>
    /// <param name="isLoggable">Whether to log the ping operation.</param>
    /// <returns>Round-trip time in milliseconds, or null if failed.</returns>
    public async Task<long?> PingAsync(bool isLoggable)
    {
        long? ping = await GetPingAsync().ConfigureAwait(false);

        return ping;
    }

    /// <summary>
    /// Initializes account and loads all futures trading data.
    /// </summary>
    /// <param name="cancellationTokenSource">Token to cancel operation.</param>
    /// <returns>True if initialization succeeded, false otherwise.</returns>
    public Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null) => RefreshAccount(cancellationTokenSource);

    /// <summary>
    /// Initializes WebSocket connections for real-time updates.
    /// </summary>
    /// <param name="cancellationTokenSource">Token to cancel operation.</param>
    /// <returns>True if initialization succeeded, false otherwise.</returns>
    public Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null) => ConnectUserStreamAsync(cancellationTokenSource);

    /// <summary>
    /// Establishes connection, initializes account, and sets up WebSocket streams.
    /// </summary>
    /// <param name="cancellationTokenSource">Token to cancel operation.</param>
    /// <returns>True if connection succeeded, false otherwise.</returns>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (Status == ConnectionStatus.Connected)
            return true;

        Status = ConnectionStatus.Connecting;

        // A fresh token source is created on every connect attempt, and status changes can cancel
        // it later.
        using (_connectionCtsLock.EnterScope())
        {
            _connectionCts = new CancellationTokenSource();
        }

        // If there is trading on the account, then we connect to the private WebSocket
        if (IsSupportOrder(null) == false)
        {
            Status = ConnectionStatus.Connected;

            return true;
        }

        var isSuccess = await TryConnectAsync(cancellationTokenSource);

        return isSuccess;
    }

    /// <summary>
    /// Closes the private sockets and cleans up their states. Called by DisconnectAsync.
    /// Safe to call multiple times.
    /// </summary>
    private async Task CloseStreamsAsync()
    {
        // Check whether any socket was started before closing them, because that decides below
        // whether the account is cleared.
        bool wasConnected = _webSockets.Values.Any(x => x.IsOpen);

        List<ExchangeWebSocket> sockets;
        using (_webSocketsLock.EnterScope())
        {
            sockets = _webSockets.Values.ToList();
            _webSockets.Clear();
        }

        foreach (var socket in sockets)
        {
            lock (_webSocketStatesLock)
            {
                // The state is dropped before the socket closes, so status events fired during the
                // close find no state to act on.
                if (_webSocketStates.Remove(socket, out var state))
                    state.Dispose();
            }

            socket.OnStatusChanged -= SetStates;
            socket.OnMessageReceived -= SocketMessageReceived;
            await socket.DisposeAsync();
        }

        // The open-order subscription is reset before the status change, so status listeners never
        // see Disconnected next to a live subscription.
        _openOrderSubscriptionStatus = PrivateSocketStatus.Disconnected;

        if (wasConnected)
        {
            Owner.Account.ClearAccount(SymbolType);
            _isAccountInitialized = false;
        }
    }

    /// <summary>
    /// Cancels the work tied to the current connection: the connect token and the leverage refresh.
    /// </summary>
    private void StopPendingWork()
    {
        using (_connectionCtsLock.EnterScope())
            _connectionCts?.Cancel();

        ResetLeverageState();
    }

    /// <summary>
    /// Runs once every connect step has succeeded: the account counts as initialized, and the
    /// connection becomes Connected as soon as the private channels are confirmed too.
    /// </summary>
    private void OnConnected()
    {
        _isAccountInitialized = true;
        UpdateAccountCanTradeAndConnectionStatus();
    }

    /// <summary>
    /// Called after each required account request has returned data: a reload asked for while the
    /// account was loading restarts the load from a cleared account.
    /// </summary>
    private void OnDataLoaded()
    {
        if (_reloadRequested)
            throw new RestartInitializeException();
    }

    /// <summary>
    /// Sends the account state to the trading system after positions, balances or orders were
    /// added.
    /// </summary>
    private void UpdateAccountState()
    {
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    /// <summary>
    /// Loads the fills of an open position's contract, so the position is shown with its trades.
    /// Returns false when the trades cannot be loaded.
    /// </summary>
    private async Task<bool> InitPositionAsync(Position position, CancellationTokenSource? cancellationTokenSource)
    {
        var trades = await LoadUserTradesAsync(position.Symbol, null, cancellationTokenSource).ConfigureAwait(false);
        if (trades is null)
            return false;

        Owner.Account.UpdateDailyTrades(position.Symbol, trades.Select(x => x.ToTrade(Exchange)).OfType<Trade>().ToList());
        return true;
    }

    /// <summary>
    /// A stop order is modified by cancelling it and placing the modified order anew, as trigger
    /// orders cannot be amended in place.
    /// </summary>
    private async Task ModifyNewStopOrderAsync(Order modifiedOrder, Order originalOrder, string senderID)
    {
        await CancelTriggerOrder(originalOrder, senderID).ConfigureAwait(false);
        await SendNewOrderAsync(modifiedOrder, senderID).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the stored subscriptions of the socket again. Returns false when the socket is not
    /// open.
    /// </summary>
    private Task<bool> ResendSubscriptionsAsync(ExchangeWebSocket socket, int attempt)
    {
        if (!socket.IsOpen)
            return Task.FromResult(false);

        socket.SendSubscriptionRequests();
        return Task.FromResult(true);
    }

    /// <summary>
    /// Reconnects the socket whose subscriptions were not confirmed; the confirmations are
    /// counted anew.
    /// </summary>
    private async Task RestartWebSocketAsync(WebSocketState socketState)
    {
        ExchangeWebSocket? socket;
        lock (_webSocketStatesLock)
            socket = _webSocketStates.FirstOrDefault(x => x.Value == socketState).Key;

        if (socket?.Url is null)
            return;

        socketState.ResetSocketState();
        await socket.ReconnectAsync(ConnectionIssueReason.ConnectionLost, socket.Url).ConfigureAwait(false);
    }

    /// <summary>
    /// The socket logs in and subscribes again by itself; the confirmations are counted anew and
    /// the confirmation timer is restarted.
    /// </summary>
    private void Websocket_Reconnected(ExchangeWebSocket socket)
    {
        if (_webSocketStates.TryGetValue(socket, out var state))
        {
            state.ResetSocketState();
            state.ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// A return to Connected after an earlier connection reloads the account, so fills and
    /// cancels missed while the sockets were down are picked up. While a load is running, the
    /// load is asked to start over instead of a second one being started. A reload that succeeds
    /// makes the connection Connected again, as its first connect does.
    /// </summary>
    private async Task<bool> ResyncAfterReconnectAsync()
    {
        if (_isLoadingAccount)
        {
            _reloadRequested = true;
            return true;
        }

        if (!await RefreshAccount(null).ConfigureAwait(false))
            return false;

        OnConnected();
        return true;
    }

    #region Trading

    /// <summary>
    /// Places a new order on the exchange.
    /// </summary>
    /// <param name="order">Order to place.</param>
    /// <param name="senderID">Sender identifier for tracking.</param>
    /// <exception cref="AppException">Thrown when account trading is disabled.</exception>
    public async Task PlaceNewOrderAsync(Order order, string senderID)
    {
        if (!AccountCanTrade)
            throw new AppException(AppNotification.UserConnectionByTypeAccountCantTrade, SymbolType, Owner.Type, Owner.Settings.Title);

        // The request goes out through the REST order endpoint, which reports the result through
        // OnOrderPlaced or OnOrderPlacedError.
        await SendNewOrderAsync(order, senderID).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks if the connection supports a specific order type.
    /// </summary>
    /// <param name="order">The order to check. Can be null (e.g., when checking connection capabilities before order creation).</param>
    /// <returns>True if the order type is supported, false otherwise.</returns>
    public bool IsSupportOrder(Order? order)
    {
        return true;
    }

    /// <summary>
    /// Cancels an existing order on the exchange.
    /// </summary>
    /// <param name="order">Order to cancel.</param>
    /// <param name="senderID">Sender identifier for tracking.</param>
    /// <exception cref="AppException">Thrown when account trading is disabled.</exception>
    public async Task CancelOrderAsync(Order order, string senderID)
    {
        if (!AccountCanTrade)
            throw new AppException(AppNotification.UserConnectionByTypeAccountCantTrade, SymbolType, Owner.Type, Owner.Settings.Title);

        // The cancel reports its result through OnOrderCancelled or OnOrderCancelledError.
        await SendCancelOrderAsync(order, senderID).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels multiple orders on the exchange.
    /// </summary>
    /// <param name="orders">Orders to cancel.</param>
    /// <param name="senderID">Sender identifier for tracking.</param>
    public Task CancelOrdersAsync(List<Order> orders, string senderID)
    {
        // Group by SettleAssetType for separate batch requests
        var ordersBySettle = new Dictionary<GateIoFuturesSettleAssetType, List<Order>>();

        foreach (var order in orders)
        {
            // Stop orders never join a batch. Each one goes through CancelTriggerOrder on its own,
            // whatever its settle asset.
            if (order.Type is OrderType.StopLimit or OrderType.StopMarket)
            {
                _ = CancelTriggerOrder(order, senderID);

                continue;
            }

            var internalSettle = GateIoEnumConverters.ConvertToSettleAssetType(order.Symbol.QuoteAsset);

            if (ordersBySettle.TryGetValue(internalSettle, out var ordersBySettleValue) == false)
            {
                ordersBySettleValue = new List<Order>(20);
                ordersBySettle.Add(internalSettle, ordersBySettleValue);
            }

            // A batch is flushed as soon as it holds twenty orders, so no single cancel request
            // carries more than twenty. Example: 45 orders in one settle asset go out as batches
            // of 20, 20 and 5.
            if (ordersBySettleValue.Count == 20)
            {
                _ = CancelOrdersAsync(ordersBySettleValue, internalSettle, senderID);
                // Swap in a fresh list rather than clearing the flushed one, because
                // the batch cancel still holds a reference to the list it was given.
                ordersBySettle[internalSettle] = new List<Order>(20);
            }

            ordersBySettle[internalSettle].Add(order);
        }

        // Execute batch cancellation for each SettleAssetType
        foreach (var settle in ordersBySettle.Keys)
        {
            // Any list left non-empty after the loop holds fewer than twenty orders. An empty
            // order list produces no request at all.
            if (ordersBySettle[settle].Count > 0)
            {
                _ = CancelOrdersAsync(ordersBySettle[settle], settle, senderID);
            }
        }

        return Task.CompletedTask;
    }
#endregion
}

using System.Diagnostics;
using System.IO;
using System.Text;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro.Trading;

/// <summary>
/// Propvataga user-connection runtime: TCP session orchestration, reconnect recovery, push routing,
/// trade/account actions, and lifecycle reset.
/// </summary>
internal sealed class PropBraroroUserConnectionByType : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    /// <summary>
    /// Serializes lifecycle mutations for session/status teardown boundaries.
    /// </summary>
    private readonly System.Threading.Lock _sync = new();
    /// <summary>
    /// Owns single-flight bounded reconnect scheduling for transient socket failures.
    /// </summary>
    private readonly PropBraroroReconnectScheduler _reconnectScheduler = new(PropBraroroConsts.ReconnectDelay);
    /// <summary>
    /// Correlates pending order transaction status responses by client transaction id.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Tasks.TaskCompletionSource<PropBraroroTransResult>> _pendingTransactions =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Stores the active Propvataga TCP stream subscription for this owner.
    /// </summary>
    private PropBraroroTcpChannel? _webSocket = null;
    private WebSocketState? _webSocketState = null;
    /// <summary>
    /// Returns whether this connection object has been disposed.
    /// </summary>
    private bool _disposed = false;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private bool _isRotten = false;
    private bool _lastConnectionStatusIsConnected = false;
    private CancellationTokenSource? _workerCts;
    private volatile bool _requestDataInProgress;
    private volatile bool _accountCantTradeFlag;
    private bool _accountCanTradeRestoreRequired = false;
    private PrivateSocketStatus _privateSocketStatus = PrivateSocketStatus.Disconnected;
    private TaskCompletionSource<bool>? _dataLoadedTcs;
    private TaskCompletionSource<bool>? _accountInitTcs;
    private Dictionary<int, List<Trade>> _pendingConfirmation = new();

    private ConnectionIssueReason? _lastConnectionIssue;
    private SyncDateTime _syncDateTime = default;
    private DateTime? _bannedUntil;

    /// <summary>
    /// Exposes the owning Propvataga user connection coordinator.
    /// </summary>
    private readonly IExchangeUserConnection _owner;

    /// <summary>
    /// Carries the test-injected HTTP handler used to disable local Propvataga I/O in unit tests.
    /// </summary>
    private readonly HttpMessageHandler? _handler;

    private readonly TimeSpan? _socketUserStreamResponseTimeout = PropBraroroConsts.TransLoginTimeout;

    /// <summary>
    /// Publishes placed-order success callbacks to transport consumers.
    /// </summary>
    public event EventHandler<OrderPlacedEventArgs>? OnOrderPlaced;

    /// <summary>
    /// Publishes aggregate connection status changes to local subscribers.
    /// </summary>
    public event EventHandler<EventArgs>? OnStatusChanged;

    /// <summary>
    /// Publishes single-order placement failure callbacks.
    /// </summary>
    public event EventHandler<OrderIdInfo>? OnOrderPlacedError;

    /// <summary>
    /// Publishes single-order cancellation success callbacks.
    /// </summary>
    public event EventHandler<OrderCancelledEventArgs>? OnOrderCancelled;

    /// <summary>
    /// Publishes single-order cancellation failure callbacks.
    /// </summary>
    public event EventHandler<OrderIdInfo>? OnOrderCancelledError;

    /// <summary>
    /// Publishes batch cancellation callbacks.
    /// </summary>
    public event EventHandler<OrdersCancelledEventArgs>? OnOrdersCancelled;

    public ConnectionStatus Status
    {
        get => _status;
        set {
            // Assigning the current value again does nothing, so no bus message and no event is
            // raised.
            if (value == _status) return;

            /* Catch reconnection attempts caused by short-time rapid disconnections. */
            if (_status == ConnectionStatus.Connected) {
                _lastConnectionStatusIsConnected = true;
            }
            else if (_lastConnectionStatusIsConnected) {
                // After a drop, reaching Disconnected cancels the background worker and wipes the
                // unified account. This stops stale orders and positions from surviving into the
                // next session.
                if (value == ConnectionStatus.Disconnected) {
                    lock (_sync) {
                        _workerCts?.Cancel();
                    }
                    Owner.Account.ClearAccount(SymbolType.Unified);
                    _accountCanTradeRestoreRequired = false;
                }

                // Reaching Connected after a drop is not published directly. The status only
                // becomes Connected once account reinitialization succeeds and assigns it again
                // with the latch cleared. While a reconnect owns _accountInitTcs, this path does
                // nothing.
                if (value == ConnectionStatus.Connected) {
                    /* Prevent connection start while a reconnect is already reinitializing the account. */
                    if (_accountInitTcs != null) return;
#pragma warning disable CS4014
                    ReinitializeAccountIfNecessaryDetachedAsync();
#pragma warning restore CS4014
                    return;
                }
            }
            else {
                // On a first connect with no earlier drop, any leftover reinitialization worker is
                // cancelled and discarded.
                if (value == ConnectionStatus.Connected) {
                    lock (_sync) {
                        _workerCts?.Cancel();
                        _workerCts?.Dispose();
                        _workerCts = null;
                    }
                }
            }

            // The bus message is sent before the field changes, so bus consumers that read Status
            // see the previous value.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value, GuidUtility.GenerateNotCryptoQualityGuid());
            _status = value;
            OnStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ConnectionIssueReason? LastConnectionIssue {
        get => _lastConnectionIssue;
        set { _lastConnectionIssue = value; }
    }

    public SyncDateTime SyncDateTime {
        get { return _syncDateTime; }
        private set { _syncDateTime = value; }
    }

    public string BaseURL { get { return string.Empty; } }

    public DateTime? BannedUntil {
        get { return _bannedUntil; }
        set { _bannedUntil = value; }
    }

    /// <summary>
    /// Represents the type of exchange.
    /// </summary>
    [System.Runtime.Serialization.IgnoreDataMember]
    public ExchangeType ExchangeType => Owner.Type;
    /// <summary>
    /// Represents the flag allowing account trading.
    /// </summary>
    [System.Runtime.Serialization.IgnoreDataMember]
    public bool AccountCanTrade { get; private set; }
    /// <summary>
    /// Indicates whether the connection is broken.
    /// </summary>
    [System.Runtime.Serialization.IgnoreDataMember]
    public bool IsRotten {
        get { return _isRotten; }
        set {
            if (_isRotten == value) return;
            _isRotten = value;
            // Setting the issue first means a status subscriber already sees the reason. When the
            // flag clears, the status follows the real socket state rather than assuming
            // Connected.
            LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
            Status = IsRotten
                ? ConnectionStatus.Reconnecting
                : (_privateSocketStatus == PrivateSocketStatus.Connected ? ConnectionStatus.Connected : ConnectionStatus.Disconnected);
        }
    }
    public SymbolType SymbolType => SymbolType.Unified;

    public IExchangeUserConnection Owner => _owner;

    /// <summary>
    /// Returns the owner-provided HTTP handler for tests, or null for real network calls.
    /// </summary>
    public HttpMessageHandler? Handler { get { return _handler; } }

    /// <summary>
    /// Represents the owner exchange.
    /// </summary>
    [System.Runtime.Serialization.IgnoreDataMember]
    public PropBraroroExchange Exchange => (PropBraroroExchange)TradingCore.ExchangeStorage[Owner.Type];

    public TimeSpan? SocketUserStreamResponseTimeout => _socketUserStreamResponseTimeout;

    /// <summary>
    /// Host of the first available transaction server.
    /// </summary>
    public string TransHost =>
        PropBraroroServerEndpointSelector.SelectFirst(Exchange.LoginResponse.TransServers)?.Host
        ?? throw new InvalidOperationException("No transaction server endpoint is available.");

    /// <summary>
    /// Port of the first available transaction server.
    /// </summary>
    public int TransPort =>
        (PropBraroroServerEndpointSelector.SelectFirst(Exchange.LoginResponse.TransServers)
         ?? throw new InvalidOperationException("No transaction server endpoint is available.")).Port;

    /// <summary>
    /// Builds the shared Propvataga user connection with optional injected handler for tests.
    /// </summary>
    /// <param name="owner">Stores the user connection coordinator.</param>
    /// <param name="handler">Uses the test HTTP handler to disable local network I/O.</param>
    public PropBraroroUserConnectionByType(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
    {
        _owner = owner;
        _handler = handler;
    }

    public async Task<long?> PingAsync(bool isLoggable)
    {
        DateTime ping = DateTime.UtcNow;

        SyncDateTime resultTime = await GetServerTimeAsync(null).ConfigureAwait(false);
        // An empty sync time means the server time was never set, and that is reported as no ping.
        if (resultTime.IsEmpty() == false) {
            return (long)(DateTime.UtcNow - ping).TotalMilliseconds;
        }
        else {
            return null;
        }
    }

    public Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        /* Propvataga has no dedicated REST time endpoint; use the local sync timestamp. */
        return Task.FromResult(SyncDateTime);
    }

    public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (!await RequestUserDataAsync(cancellationTokenSource).ConfigureAwait(false)) {
            return false;
        }

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        Owner.Account.RestoreAccountData(Owner, SymbolType.Unified);
        AccountCanTrade = true;
        // Clearing the latch is what lets the next Status = Connected pass through the setter
        // instead of triggering another reinitialization.
        _lastConnectionStatusIsConnected = false;
        // This arms MarkConnectedAfterAccountUsable. Without it, CheckConnectionStatus never
        // promotes the status to Connected.
        _accountCanTradeRestoreRequired = true;
        ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);
        return true;
    }

    public Task LoadTradesAsync(Symbol symbol)
    {
        /* Propvataga trades arrive on the private session; history is not a polling surface. */
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts the Propvataga TCP session before connection status is marked connected.
    /// </summary>
    public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // Any state other than Disconnected, including InProgress, is reported as success. This
        // stops a second concurrent call from opening a second channel.
        if (_privateSocketStatus != PrivateSocketStatus.Disconnected) return true;
        _privateSocketStatus = PrivateSocketStatus.InProgress;

        bool socketConnectionResult = await InternalWebsocketConnectionAsync(cancellationTokenSource).ConfigureAwait(false);
        if (!socketConnectionResult) {
            await InternalWebsocketDisconnectionAsync().ConfigureAwait(false);
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed,
                [SymbolType, Owner.Type, null], null);
            return false;
        }

        return socketConnectionResult;
    }

    /// <summary>
    /// Requests the full user data snapshot and waits until the server signals RequestDataFinish.
    /// </summary>
    /// <param name="cancellationTokenSource">Cancels the request and the wait for the snapshot end.</param>
    /// <returns>True when the snapshot was received completely.</returns>
    private async Task<bool> RequestUserDataAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // The flag routes trades into the confirmation buffer and lets position frames through.
        // The finally block clears it even when the wait is cancelled, so live trades are never
        // buffered forever.
        _requestDataInProgress = true;
        try {
            // The loop repeats the whole snapshot while _accountCantTradeFlag is set. Each pass
            // clears the account and creates a fresh completion source first, so a restart never
            // mixes data from two snapshots.
            do {
                _accountCantTradeFlag = false;
                Owner.Account.ClearAccount(SymbolType.Unified);
                _dataLoadedTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                try {
                    await SendRequestDataAsync(cancellationTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false);
                    // The task completes false when the channel is torn down, because
                    // InternalWebsocketDisconnectionAsync resolves it that way. That result
                    // becomes an InitializeException and the method returns false.
                    if (!await _dataLoadedTcs.Task.WaitAsync(cancellationTokenSource?.Token ?? CancellationToken.None).ConfigureAwait(false)) {
                        throw new InitializeException();
                    }
                }
                catch (RestartInitializeException) {
                }
            } while (_accountCantTradeFlag);
        }
        catch (InitializeException) {
            return false;
        }
        finally {
            _requestDataInProgress = false;
        }

        return true;
    }

    /// <summary>
    /// Connects private Propvataga TCP stream, sends login, and confirms LoginResult before transport is marked connected.
    /// </summary>
    /// <param name="cancellationTokenSource">Cancels connect, login, and confirmation wait.</param>
    /// <returns>True after LoginResult is confirmed.</returns>
    private async Task<bool> InternalWebsocketConnectionAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        try {
            CancellationToken ct = cancellationTokenSource?.Token ?? CancellationToken.None;

            /**
             * IMPORTANT: Order matters — set handlers BEFORE sending credentials,
             * otherwise a fast server may respond before the instance is ready to process messages.
             */
            _webSocket = new PropBraroroTcpChannel(TransHost, TransPort,
                16 * 1024 * 1024,
                100,
                Login,
                ResponseHandler);

            _webSocket.Disconnected += _webSocket_Disconnected;
            // The required channels are LoginResult and RequestDataFinish. CheckConnectionStatus
            // declares the transport ready only once both are confirmed.
            _webSocketState = new WebSocketState(new List<string> { "LoginResult", "RequestDataFinish" })
            {
                // The timer is created stopped and armed once the login is confirmed below.
                ConfirmationTimer = new Timer(OnSocketStateTimerElapsed, null, Timeout.Infinite, Timeout.Infinite)
            };

            /* Send credentials only after every handler above is wired to avoid losing an early response. */
            bool connected = await _webSocket.ConnectAsync(ct).ConfigureAwait(false);

            if (!connected) {
                return false;
            }

            // LoginResult is marked confirmed as soon as ConnectAsync returns true, so success
            // from ConnectAsync stands for a completed login here.
            _webSocketState.ConfirmedChannels.Add("LoginResult");
            _webSocketState.IsAuthenticated = true;
            // A snapshot that has not ended within 20 s resubscribes (CheckConnectionStatus disarms it).
            _webSocketState.ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);

            return true;
        }
        catch (System.Net.Sockets.SocketException sex) {
            /* Network-layer failure (DNS, connection refused, timeout...), surface the OS error code for support. */
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed,
                [SymbolType, Owner.Type,
                $"Socket error {sex.SocketErrorCode} on {TransHost}:{TransPort}: {sex.Message}"], sex);
            await InternalWebsocketDisconnectionAsync().ConfigureAwait(false);
            return false;
        }
        catch (Exception ex) {
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed,
                [SymbolType, Owner.Type,
                $"Unexpected error connecting to {TransHost}:{TransPort}"], ex);
            await InternalWebsocketDisconnectionAsync().ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Disconnects and disposes the private TCP channel (idempotent, safe during reconnect).
    /// </summary>
    private async Task InternalWebsocketDisconnectionAsync()
    {
        /* Unsubscribe so a deliberate disconnect does not raise a disconnected event and trigger reconnects. */
        if (_webSocket != null) {
            // The handler is removed before disconnecting, so a deliberate close does not schedule
            // a reconnect.
            _webSocket.Disconnected -= _webSocket_Disconnected;
            await _webSocket.DisconnectAsync().ConfigureAwait(false);
            await _webSocket.DisposeAsync().ConfigureAwait(false);
            _webSocket = null;
        }

        _webSocketState?.ResetSocketState();
        _webSocketState?.Dispose();
        _webSocketState = null;
        // Resolving false releases any RequestUserDataAsync waiting on this session, instead of
        // leaving it hanging until its token cancels.
        _dataLoadedTcs?.TrySetResult(false);
        // Pending transaction waiters are not completed here. They end through their own send
        // timeout.
        _pendingTransactions.Clear();
        // This is reset last, so InitializeSocketAsync can open a new channel only after cleanup
        // has finished.
        _privateSocketStatus = PrivateSocketStatus.Disconnected;
    }

    /// <summary>
    /// Builds the Propvataga login payload.
    /// </summary>
    /// <param name="cancellationToken">Reserved for asynchronous payload creation.</param>
    /// <returns>Login payload signed by the resolved server token.</returns>
    private Task<byte[]> Login(CancellationToken cancellationToken)
    {
        return Task.FromResult(PropBraroroServerLoginProtocol.WriteRequest(Exchange.LoginResponse.Token));
    }

    /// <summary>
    /// Forwards the Propvataga receive-pump Disconnected event into reconnect recovery.
    /// </summary>
    /// <param name="sender">Event source.</param>
    /// <param name="e">Event arguments.</param>
    private void _webSocket_Disconnected(object? sender, EventArgs e)
    {
        // Disconnect events that arrive after disposal are ignored, so no reconnect is scheduled
        // on a dead object.
        if (_disposed) return;

        LastConnectionIssue = ConnectionIssueReason.ConnectionLost;

        // Only an active or starting session moves to Reconnecting. A Disconnected or
        // Disconnecting status is kept, but a reconnect is still scheduled.
        if (Status == ConnectionStatus.Connected || Status == ConnectionStatus.Connecting) {
            Status = ConnectionStatus.Reconnecting;
        }

        _reconnectScheduler.Schedule(ReconnectAsync);
    }

    /// <summary>
    /// Routes a decoded Propvataga frame payload to the matching TCP command handler.
    /// </summary>
    /// <param name="message">Decoded frame payload (first byte is the command id).</param>
    /// <param name="cancellationToken">Cancelled when the connection is torn down mid-receive.</param>
    private Task ResponseHandler(byte[] message, CancellationToken cancellationToken)
    {
        HandleUserSocketMessage(message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the RequestData command that asks the server for the full user data snapshot.
    /// </summary>
    /// <param name="cancellationToken">Cancels the outbound operation.</param>
    private Task SendRequestDataAsync(CancellationToken cancellationToken)
    {
        byte[] request = new byte[] { 101 };
        return SendCommandAsync(request, cancellationToken);
    }

    /// <summary>
    /// Reconnects the private TCP session and waits for the account to be reinitialized.
    /// </summary>
    /// <param name="token">Cancels the reconnect attempt.</param>
    /// <returns>True when the connection is established again.</returns>
    private async Task<bool> ReconnectAsync(CancellationToken token)
    {
        // The old channel is always torn down first, so the connection attempt below starts from
        // the Disconnected state.
        await InternalWebsocketDisconnectionAsync().ConfigureAwait(false);
        if (_disposed || token.IsCancellationRequested) return false;

        _privateSocketStatus = PrivateSocketStatus.Disconnected;
        if (!await InternalWebsocketConnectionAsync(null).ConfigureAwait(false)) return false;
        if (_disposed || token.IsCancellationRequested) return false;

        // The completion source is created before the detached reinitialization starts. That
        // method captures it at entry, and the Status setter uses it to suppress a competing
        // reinitialization.
        _accountInitTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = ReinitializeAccountIfNecessaryDetachedAsync();

        using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The account must be rebuilt within TransReconnectAccountInitTimeout. A timeout or a
        // cancelled token counts as a failed reconnect and returns false.
        timeoutCts.CancelAfter(PropBraroroConsts.TransReconnectAccountInitTimeout);
        try {
            try {
                if (!await _accountInitTcs.Task.WaitAsync(timeoutCts.Token).ConfigureAwait(false)) return false;
            }
            catch (OperationCanceledException) {
                return false;
            }
        }
        finally {
            // The field is cleared on every exit path, so the Status setter stops treating a
            // reconnect as in progress.
            _accountInitTcs = null;
        }

        // Success also requires that the status actually reached Connected. Reinitialization
        // returning true alone is not enough.
        if (Status == ConnectionStatus.Connected) {
            LastConnectionIssue = null;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parses all Propvataga private-session TCP data messages and updates account/instrument state.
    /// </summary>
    /// <param name="message">Decoded frame payload; the first byte is the command id.</param>
    private void HandleUserSocketMessage(byte[] message)
    {
        // An empty frame has no command byte and is ignored.
        if (message.Length == 0) return;

        byte type = message[0];
        try {
            /* Propvataga TCP payloads are binary: one command byte followed by command-specific fields. */
            switch (type) {
            // Order matters here. The in-progress flag is cleared before the snapshot task
            // completes, so RequestUserDataAsync and later trades see live mode. The trade buffer
            // is emptied only after every position in the snapshot has consumed it. The last step
            // may promote the status to Connected.
            case 101: /* RequestDataFinish: end of the user data snapshot. */
                _requestDataInProgress = false;
                _dataLoadedTcs?.TrySetResult(true);
                _webSocketState?.ConfirmedChannels.Add("RequestDataFinish");
                _pendingConfirmation.Clear();
                CheckConnectionStatus();
                break;
            case 103: /* Transaction status result. */
                HandleTransactionResult(message);
                break;
            case 105:
                HandleBoard(message);
                break;
            case 106:
                SymbolHandler(message);
                break;
            case 107:
                HandleAccount(message);
                break;
            case 108:
                HandleOrder(message);
                break;
            case 109:
                OnTradeByUserSocket(message);
                break;
            case 110:
                HandleDeal(message);
                break;
            case 111:
                PositionHandler(message);
                break;
            case 112:
                AccountHandler(message); /* Propvataga aggregate account snapshot. */
                break;
            case 113: /* Server time. */
                HandleServerTime(message);
                break;
            case 102:
                break;
            default:
                // Unknown commands are logged with the payload decoded as UTF-8 text for
                // diagnostics.
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message));
                break;
            }
        }
        catch (Exception ex) {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message), ex);
        }
    }

    /// <summary>
    /// Parses a Propvataga transaction status (0x67) and completes the waiting transaction correlation.
    /// </summary>
    /// <param name="message">Raw frame payload starting at the command byte.</param>
    private void HandleTransactionResult(byte[] message)
    {
        using MemoryStream ms = new(message, writable: false);
        using BinaryReader br = new(ms, Encoding.UTF8, leaveOpen: false);
        br.ReadByte();
        string id = br.ReadString();
        string orderId = br.ReadString();
        bool isError = br.ReadBoolean();
        string text = br.ReadString();

        // A result with no matching pending id, for example one that arrives after the timeout, is
        // dropped.
        if (_pendingTransactions.TryGetValue(id, out System.Threading.Tasks.TaskCompletionSource<PropBraroroTransResult>? tcs)) {
            tcs.TrySetResult(new PropBraroroTransResult(id, orderId, isError, text));
        }
    }

    /// <summary>
    /// Parses a Propvataga order payload and appends the order to account storage.
    /// </summary>
    /// <param name="message">Raw frame payload starting at the command byte.</param>
    private void HandleOrder(byte[] message)
    {
        using MemoryStream ms = new(message, writable: false);
        using BinaryReader br = new(ms, Encoding.UTF8, leaveOpen: false);
        br.ReadByte();
        string? clientOrderId = br.ReadString();
        string orderId = br.ReadString();
        // Fields in this frame must be read in wire order, even the ones that are discarded, so
        // the reader stays aligned. The checked casts throw on values outside the int range, and
        // the outer handler logs that.
        _ = checked((int)PropSignedLeb128.Read(br));
        int symbolId = checked((int)PropSignedLeb128.Read(br));
        _ = checked((int)PropSignedLeb128.Read(br));
        PropBraroroOrderType propvatagaOrderType = (PropBraroroOrderType)br.ReadByte();
        DateTime tradeDate = new(br.ReadInt64());
        decimal price = br.ReadDecimal();
        decimal stopPrice = br.ReadDecimal();
        int quantity = checked((int)PropSignedLeb128.Read(br));
        int executedQuantity = checked((int)PropSignedLeb128.Read(br));
        PropBraroroOrderSide side = (PropBraroroOrderSide)br.ReadByte();
        PropBraroroOrderStatus status = (PropBraroroOrderStatus)br.ReadByte();
        // The symbol is looked up by its numeric id as an invariant-culture string key. An unknown
        // symbol is logged and the order is dropped.
        Symbol? orderSymbol = Exchange.SymbolStorage[symbolId.ToString(System.Globalization.CultureInfo.InvariantCulture), SymbolType.Unified];
        if (orderSymbol is null) {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [Exchange.Type, symbolId], null);
            return;
        }

        // When the server sends no client id, a new GUID is generated so the order still has a key
        // in order storage.
        string resolvedClientOrderId = string.IsNullOrEmpty(clientOrderId) ? GenerateClientOrderID() : clientOrderId;
        OrderType orderType = PropBraroroEnumConverter.ConvertOrderType(propvatagaOrderType);
        OrderStatus orderStatus = PropBraroroEnumConverter.ConvertOrderStatus(status);
        OrderSide orderSide = PropBraroroEnumConverter.ConvertOrderSide(side);

        Order order = new(resolvedClientOrderId ?? string.Empty, orderSymbol, orderType, orderSide,
            PropServerTimeConverter.ToUtc(tradeDate)) {
            ExchangeOrderID = orderId, // Keep exchange order number.
            ClientID = resolvedClientOrderId ?? string.Empty, // Link Propvataga client transaction id to OrderStorage.
            Price = orderSymbol.GetLongPrice(price),
            Quantity = orderSymbol.GetRealQuantity(quantity),
            ExecutedQuantity = orderSymbol.GetRealQuantity(quantity - executedQuantity),
            Status = orderStatus,
            StopPrice = orderSymbol.GetLongPrice(stopPrice),
            UpdateTime = PropServerTimeConverter.ToUtc(tradeDate)
        };

        Owner.Account.Append(order);
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    /// <summary>
    /// Builds a trade from a Propvataga deal payload and appends it to user account storage.
    /// </summary>
    /// <param name="message">Raw payload starting at the command byte.</param>
    /// <remarks>Trades received while the user data snapshot is loading are kept in memory to complete positions.</remarks>
    private void OnTradeByUserSocket(byte[] message)
    {
        using MemoryStream ms = new(message, false);
        using BinaryReader br = new(ms, Encoding.UTF8, false);
        br.ReadByte();
        // The client id is read and discarded. Trades are linked to their order only through the
        // exchange order id.
        br.ReadString();
        string orderId = br.ReadString();
        _ = checked((int)PropSignedLeb128.Read(br));
        int symbolId = checked((int)PropSignedLeb128.Read(br));
        DateTime tradeDate = new(br.ReadInt64());
        decimal price = br.ReadDecimal();
        int quantity = checked((int)PropSignedLeb128.Read(br));
        PropBraroroOrderSide side = (PropBraroroOrderSide)br.ReadByte();
        br.ReadByte();

        Symbol? trSymbol = Exchange.SymbolStorage[symbolId.ToString(System.Globalization.CultureInfo.InvariantCulture), SymbolType.Unified];
        if (trSymbol is null) {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [Exchange.Type, symbolId], null);
            return;
        }

        long longPrice = trSymbol.GetLongPrice(price);
        OrderSide orderSide = PropBraroroEnumConverter.ConvertOrderSide(side);
        Trade trade = new(trSymbol, longPrice, quantity, PropServerTimeConverter.ToUtc(tradeDate), orderSide);

        // During the snapshot the trades are not appended to the account. They are keyed by the
        // symbol's hash code so PositionHandler can rebuild positions from them, and the buffer is
        // cleared when RequestDataFinish arrives.
        if (_requestDataInProgress) {
            /* Hold trades in memory until RequestDataFinish so positions can be completed from them. */
            int symbolHash = trSymbol.GetHashCode();
            if (!_pendingConfirmation.TryGetValue(symbolHash, out List<Trade>? pendingTrades)) {
                pendingTrades = new List<Trade>();
                _pendingConfirmation.Add(symbolHash, pendingTrades);
            }

            pendingTrades.Add(trade);
            return;
        }

        Owner.Account.Append(trade, orderId, string.Empty);

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    /// <summary>
    /// Parses a Propvataga closed deal record and appends it, with the server's result, to the account's deals.
    /// </summary>
    /// <param name="message">Raw payload starting at the command byte.</param>
    private void HandleDeal(byte[] message)
    {
        using MemoryStream ms = new(message, false);
        using BinaryReader br = new(ms, Encoding.UTF8, false);
        br.ReadByte();
        string dealId = br.ReadString();
        int symbolId = checked((int)PropSignedLeb128.Read(br));
        int accountId = checked((int)PropSignedLeb128.Read(br));
        long openTime = br.ReadInt64();
        long closeTime = br.ReadInt64();
        decimal openPrice = br.ReadDecimal();
        decimal closePrice = br.ReadDecimal();
        byte side = br.ReadByte();
        int quantity = checked((int)PropSignedLeb128.Read(br));
        int maxQuantity = checked((int)PropSignedLeb128.Read(br));
        decimal totalValue = br.ReadDecimal();
        PropBraroroDeal deal = new PropBraroroDeal() {
            DealId = dealId,
            SymbolId = symbolId,
            AccountId = accountId,
            OpenTime = openTime,
            CloseTime = closeTime,
            OpenPrice = openPrice,
            ClosePrice = closePrice,
            Side = side,
            Quantity = quantity,
            MaxQuanity = maxQuantity,
            TotalValue = totalValue
        };

        Symbol? symbol = Exchange.SymbolStorage[symbolId.ToString(System.Globalization.CultureInfo.InvariantCulture), SymbolType.Unified];
        if (symbol is null) {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [Exchange.Type, symbolId], null);
            return;
        }

        ((PropBraroroExchangeAccount)Owner.Account).Append(new Deal(symbol, PropServerTimeConverter.ToUtc(new DateTime(deal.OpenTime)), PropServerTimeConverter.ToUtc(new DateTime(deal.CloseTime)),
            symbol.GetLongPrice(deal.OpenPrice), symbol.GetLongPrice(deal.ClosePrice), symbol.TickSizeCount, PropBraroroEnumConverter.ConvertOrderSide((PropBraroroOrderSide)deal.Side),
            deal.MaxQuanity, deal.TotalValue, 0m));
    }

    /// <summary>
    /// Parses a Propvataga board payload and appends the board to account storage.
    /// </summary>
    /// <param name="message">Raw frame payload starting at the command byte holding the board record.</param>
    private void HandleBoard(byte[] message)
    {
        using MemoryStream ms = new(message, false);
        using BinaryReader br = new(ms, Encoding.UTF8, false);
        br.ReadByte();
        int id = checked((int)PropSignedLeb128.Read(br));
        string code = br.ReadString();
        string name = br.ReadString();
        PropBraroroBoard board = new PropBraroroBoard() {
            Id = id,
            Code = code,
            Name = name
        };
        ((PropBraroroExchangeAccount)Owner.Account).Append(board);
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    /// <summary>
    /// Parses a Propvataga account payload (id, name, currency, boards) and appends it to account storage.
    /// </summary>
    /// <param name="message">Raw frame payload starting at the command byte.</param>
    private void HandleAccount(byte[] message)
    {
        using MemoryStream ms = new(message, false);
        using BinaryReader br = new(ms, Encoding.UTF8, false);
        br.ReadByte();
        int id = checked((int)PropSignedLeb128.Read(br));
        string name = br.ReadString();
        string currency = br.ReadString();
        string boards = br.ReadString();
        PropBraroroAccount account = new PropBraroroAccount() {
            Id = id,
            Name = name,
            Currency = currency,
            Boards = boards
        };
        ((PropBraroroExchangeAccount)Owner.Account).Append(account);
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    /// <summary>
    /// Parses a Propvataga instrument payload and adds the symbol to the market data storage.
    /// </summary>
    /// <param name="message">Raw frame payload starting at the command byte.</param>
    private void SymbolHandler(byte[] message)
    {
        using MemoryStream ms = new(message, false);
        using BinaryReader br = new(ms, Encoding.UTF8, false);
        br.ReadByte();
        int id = checked((int)PropSignedLeb128.Read(br));
        int boardId = checked((int)PropSignedLeb128.Read(br));
        PropBraroroSymbolType symbolType = (PropBraroroSymbolType)br.ReadByte();
        string code = br.ReadString();
        string name = br.ReadString();
        string description = br.ReadString();
        string currency = br.ReadString();
        decimal priceStep = br.ReadDecimal();
        decimal priceStepCost = br.ReadDecimal();
        decimal lotSize = br.ReadDecimal();
        int decimals = checked((int)PropSignedLeb128.Read(br));
        _ = checked((int)PropSignedLeb128.Read(br));
        bool isTradable = br.ReadBoolean();

        // An instrument is added only when its board is already known. This relies on board frames
        // arriving earlier in the snapshot; otherwise the instrument is skipped without a log
        // entry.
        string? boardCode = ((PropBraroroExchangeAccount)Owner.Account).GetBoard(boardId)?.Code;
        if (boardCode == null) {
            return;
        }

        // The message sends no class code, face value or short flag; its currency, decimals (the step's
        // scale gives the precision) and tradable flag (Status below) have no parameter.
        PropBraroroSymbol symbol = new(id, boardId, code, serverName: name, description, classCode: string.Empty, board: boardCode,
            type: symbolType.ToSymbolType(), tickSize: priceStep, pointValue: priceStepCost, faceValue: 0m, lotSize: (int)lotSize, shortAllowed: true) {
            // Orders, trades and positions name their instrument by this id.
            WebSocketName = id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            // An instrument the trading server lists is traded (KlineStorage serves bars only then).
            Status = TradeStatus.Trading,
            // Quantities are whole lots: a position whose lots sum to zero is closed (Position).
            StepSize = 1m,
            // The trading server takes every order type the terminal sends (market, limit, stops).
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask
        };
        Exchange.MarketDataProvider[symbol.Type].AddSymbols(new List<Symbol>() { symbol }, SymbolType.Unified, SymbolsStorageInsertMode.AddSingle);
    }

    /// <summary>
    /// Parses a Propvataga server time payload (command 0x71) and refreshes the sync timestamp.
    /// </summary>
    /// <param name="message">Raw payload starting at the command byte.</param>
    private void HandleServerTime(byte[] message)
    {
        using MemoryStream ms = new(message, writable: false);
        using BinaryReader br = new(ms, Encoding.UTF8, leaveOpen: false);
        br.ReadByte();
        long serverTimeTicks = br.ReadInt64();
        // The ticks are taken as UTC directly. Orders and trades, by contrast, go through
        // PropServerTimeConverter.
        DateTime serverTime = new(serverTimeTicks, DateTimeKind.Utc);
        SyncDateTime = new SyncDateTime(serverTime, DateTime.UtcNow, 0);
    }

    /// <summary>
    /// Parses a Propvataga position payload received during the user data snapshot and updates the open position for the symbol.
    /// </summary>
    /// <param name="message">Raw payload starting at the command byte.</param>
    private void PositionHandler(byte[] message)
    {
        // Positions are only accepted while a snapshot is loading. Outside that window they are
        // dropped without being parsed, because positions are otherwise driven by live trades.
        if (!_requestDataInProgress) return;

        using MemoryStream ms = new(message, false);
        using BinaryReader br = new(ms, Encoding.UTF8, false);
        br.ReadByte();
        _ = checked((int)PropSignedLeb128.Read(br));
        int symbolId = checked((int)PropSignedLeb128.Read(br));
        br.ReadInt64();
        decimal entryPrice = br.ReadDecimal();
        int quantity = checked((int)PropSignedLeb128.Read(br));
        ReadScaledDecimal(br);
        ReadScaledDecimal(br);

        Symbol? symbol = Exchange.SymbolStorage[symbolId.ToString(System.Globalization.CultureInfo.InvariantCulture), SymbolType.Unified];
        if (symbol == null) {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [Exchange.Type, symbolId], null);
            return;
        }

        // A flat position is not appended. It is still parsed above, so the reader stays aligned
        // with the payload layout.
        if (quantity == 0) return;

        Position position = new(symbol) {
            EntryPrice = symbol.GetLongPrice(entryPrice),
            Quantity = quantity
        };
        CompletePosition(position);

        Owner.Account.Append(position, false);

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    /// <summary>
    /// Decodes a Propvataga portfolio push into the Propvataga account snapshot storage.
    /// </summary>
    /// <param name="message">Raw payload starting at the command byte.</param>
    private void AccountHandler(byte[] message)
    {
        using MemoryStream ms = new(message, false);
        using BinaryReader br = new(ms, Encoding.UTF8, false);
        br.ReadByte();
        int accountId = checked((int)PropSignedLeb128.Read(br));
        int boardId = checked((int)PropSignedLeb128.Read(br));
        decimal balance = ReadScaledDecimal(br);
        decimal drawdown = ReadScaledDecimal(br);
        decimal buyingPower = ReadScaledDecimal(br);
        decimal usedMargin = ReadScaledDecimal(br);
        decimal freeMargin = ReadScaledDecimal(br);
        decimal unrealizedPnl = ReadScaledDecimal(br);
        decimal realizedPnl = ReadScaledDecimal(br);
        decimal commission = ReadScaledDecimal(br);
        decimal pool = ReadScaledDecimal(br);
        decimal finRes = ReadScaledDecimal(br);

        PropBraroroPortfolio portfolio = new PropBraroroPortfolio() {
            AccountId = accountId,
            BoardId = boardId,
            Balance = balance,
            Drawdown = drawdown,
            BuyingPower = buyingPower,
            UsedMargin = usedMargin,
            FreeMargin = freeMargin,
            UnrealizedPnl = unrealizedPnl,
            Commission = commission,
            RealizedPnl = realizedPnl,
            FinRes = finRes,
            Pool = pool
        };
        ((PropBraroroExchangeAccount)Owner.Account).Append(portfolio);
    }

    /// <summary>
    /// Checks whether the Propvataga user transport is fully ready for trading transactions.
    /// </summary>
    private void CheckConnectionStatus()
    {
        // Readiness requires a live socket state with both required channels confirmed. Any
        // earlier call simply returns.
        if (_webSocketState == null || _webSocketState.IsSocketStateValid() != true) {
            return;
        }

        // Once confirmed, the resubscription counter is reset and the confirmation timer is
        // stopped.
        _webSocketState.ReconnectionCount = 0;
        _webSocketState.ConfirmationTimer?.Change(Timeout.Infinite, Timeout.Infinite);

        _privateSocketStatus = PrivateSocketStatus.Connected;

        // Only a connecting or reconnecting session is promoted. A session that is already
        // Connected only has its private socket state refreshed.
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting) {
            MarkConnectedAfterAccountUsable();

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected,
                [SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type], null);
        }
    }

    /// <summary>
    /// Establishes a connection after confirming account usability and publishes connected status.
    /// </summary>
    private void MarkConnectedAfterAccountUsable()
    {
        // Promotion needs both the confirmed socket and an account initialized since the last
        // drop. This keeps a half-loaded account from being marked tradable.
        if (_privateSocketStatus != PrivateSocketStatus.Connected || !_accountCanTradeRestoreRequired) {
            return;
        }

        AccountCanTrade = true;
        Status = ConnectionStatus.Connected;
    }

    /// <summary>
    /// Handles the confirmation timer: resubscribes while the required channels are not confirmed.
    /// </summary>
    /// <param name="state">Unused timer state.</param>
    private async void OnSocketStateTimerElapsed(object? state)
    {
        WebSocketState? socketState = _webSocketState;
        if (socketState == null) return;

        if (Status is not (ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)) return;

        // Once every required channel is confirmed, the timer callback does nothing.
        if (socketState.ConfirmedChannels.Count >= socketState.RequiredChannels.Count) return;

        // After more than three resubscriptions without full confirmation, the private session is
        // dropped and recovery is handed to the owner.
        if (socketState.ReconnectionCount > 3) {
            await HandleSocketSubscriptionFailureAsync(socketState).ConfigureAwait(false);
            return;
        }

        // The counter is incremented before the attempt and carried across the new socket state by
        // ResubscribeAsync. Without that, the limit of three would never be reached.
        int reconnectionCount = ++socketState.ReconnectionCount;
        if (await ResubscribeAsync(reconnectionCount).ConfigureAwait(false)) {
            ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionResend, [ExchangeType, reconnectionCount], null);
        }
        else {
            await HandleSocketSubscriptionFailureAsync(socketState).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops the private session after repeated subscription failures and hands recovery to the owner.
    /// </summary>
    /// <param name="socketState">Socket state whose reconnection counter is reset.</param>
    private async Task HandleSocketSubscriptionFailureAsync(WebSocketState socketState)
    {
        ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionFailed, [ExchangeType, SymbolType], null);
        socketState.ReconnectionCount = 0;
        await InternalWebsocketDisconnectionAsync().ConfigureAwait(false);
        Owner.ReconnectAsync();
    }

    /// <summary>
    /// Recreates the private session and keeps the reconnection counter on success.
    /// </summary>
    /// <param name="reconnectionCount">Current resubscription attempt number.</param>
    /// <returns>True when the session was reconnected.</returns>
    private async Task<bool> ResubscribeAsync(int reconnectionCount)
    {
        await InternalWebsocketDisconnectionAsync().ConfigureAwait(false);
        bool result = await InternalWebsocketConnectionAsync(null).ConfigureAwait(false);
        // A fresh connection creates a new WebSocketState with a zero counter, so the attempt
        // number is copied back into it.
        if (result && _webSocketState != null) {
            _webSocketState.ReconnectionCount = reconnectionCount;
            return true;
        }

        return result;
    }

    /// <summary>
    /// Reinitializes account data in the background and reports the result to a waiting reconnect.
    /// </summary>
    private async Task ReinitializeAccountIfNecessaryDetachedAsync()
    {
        // The reconnect's completion source is captured before any await, so a later reconnect
        // that replaces the field is not resolved by this run.
        TaskCompletionSource<bool>? accountInitTcs = _accountInitTcs;
        CancellationToken workerToken;
        lock (_sync) {
            // Only one reinitialization worker exists at a time. Starting a new one cancels the
            // previous run through its token.
            _workerCts?.Cancel();
            _workerCts?.Dispose();
            _workerCts = new CancellationTokenSource();
            workerToken = _workerCts.Token;
        }
        bool initializeResult = false;
        CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(workerToken);

        try {
            CancellationToken token = linkedCts.Token;

            try {
                initializeResult = await PollyPolicies.ReInitializeAccountPipeline.ExecuteAsync(
                    async t => {
                        t.ThrowIfCancellationRequested();
                        return await InitializeAccountAsync(linkedCts).ConfigureAwait(false);
                    },
                    token
                ).ConfigureAwait(false);
            }
            catch (OperationCanceledException) {
                initializeResult = false;
            }
            catch (Exception ex) {
                ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
                initializeResult = false;
            }

            // Assigning Connected here goes through the setter. InitializeAccountAsync has already
            // cleared the latch, so the status is published.
            if (initializeResult) {
                Status = ConnectionStatus.Connected;
            }

            /* Release the waiter on failure too, otherwise the reconnect blocks until its timeout. */
            accountInitTcs?.TrySetResult(initializeResult);
        }
        finally {
            linkedCts.Dispose();
        }
    }

    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_disposed) return false;

        try {
            Status = ConnectionStatus.Connecting;

            CancellationToken? cancellationToken = cancellationTokenSource?.Token;

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, [SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type], null);

            // When a test handler is injected, the method returns true while the status is still
            // Connecting and no socket is opened.
            if (Handler != null) return true;

            bool result = await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, result);
            bool resultRequestUserData = result;

            result = await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);
            // The non-short-circuit & keeps the account result from overriding a failed socket
            // result. Both must be true.
            result = resultRequestUserData & result;
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, result);

            if (result) {
                // Before the first server time frame arrives, the sync time starts from local UTC.
                // HandleServerTime replaces it later.
                SyncDateTime = new SyncDateTime(DateTime.UtcNow, DateTime.UtcNow, 0);
                Exchange.Lifecycle.Attach(this);
                // This is set again right before CheckConnectionStatus, so the final promotion to
                // Connected happens in this call.
                _accountCanTradeRestoreRequired = true;
                CheckConnectionStatus();
                return true;
            }
            else {
                throw new ConnectionLostException();
            }
        }
        catch (OperationCanceledException) {
            LastConnectionIssue = ConnectionIssueReason.User;
            // Each failure path passes through Disconnecting to Disconnected, so subscribers see
            // the same sequence as a user disconnect.
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;

            return false;
        }
        catch (ConnectionLostException) {
            LastConnectionIssue = ConnectionIssueReason.ConnectionLost;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [Owner.Type, SymbolType, Owner.Settings.Title], null);
            return false;
        }
        catch (Exception ex) {
            LastConnectionIssue = ConnectionIssueReason.AppIssue;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, [Owner.Type, SymbolType, Owner.Settings.Title], ex);
            return false;
        }
    }

    public async Task DisconnectAsync()
    {
        if (_disposed) return;

        // Pending reconnects are cancelled first, so the channel closed below is not reopened.
        _reconnectScheduler.Cancel();

        // An idle or already-disconnecting connection only releases its channel. No status change
        // and no log entry is produced.
        switch (Status) {
        case ConnectionStatus.Connecting:
        case ConnectionStatus.Connected:
        case ConnectionStatus.Reconnecting:
            break;
        default:
            await InternalWebsocketDisconnectionAsync().ConfigureAwait(false);
            return;
        }

        LastConnectionIssue = ConnectionIssueReason.User;
        Status = ConnectionStatus.Disconnecting;
        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, [SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type], null);
        // The connection is detached from the exchange lifecycle before the channel closes. Only
        // connected, connecting or reconnecting sessions were attached.
        Exchange.Lifecycle.Detach(this);

        await InternalWebsocketDisconnectionAsync().ConfigureAwait(false);

        Status = ConnectionStatus.Disconnected;
        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, [SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type], null);
    }

    public async ValueTask DisposeAsync()
    {
        // The dispose flag is set only at the very end, so DisconnectAsync still runs its full
        // path inside DisposeAsync.
        if (_disposed == true) return;
        await DisconnectAsync().ConfigureAwait(false);

        lock (_sync) {
            _workerCts?.Cancel();
            _workerCts?.Dispose();
            _workerCts = null;
        }
        _reconnectScheduler.Dispose();
        _webSocketState?.Dispose();
        GC.SuppressFinalize(this);
        _disposed = true;
    }

    public Task<bool> UpdateAssetsAsync()
    {
        /* Propvataga has no dedicated asset-refresh endpoint */
        return Task.FromResult(true);
    }

    public async Task PlaceNewOrderAsync(Order order, string senderID)
    {
        // If the channel is missing or closed, no callback is raised; the attempt is only logged.
        if (_webSocket is null || _webSocket.IsConnected != true) {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"PropBraroro.{SymbolType}.PlaceNewOrder");
            return;
        }

        var symbol = (PropBraroroSymbol)order.Symbol;
        // Orders always use the first loaded account. This assumes the snapshot has loaded at
        // least one account.
        var account = ((PropBraroroExchangeAccount)Owner.Account).GetAccounts()[0];

        Stopwatch stopwatch = Stopwatch.StartNew();
        try {
            PropBraroroTransQuery payload = new(
                PropBraroroTansCommandType.PlaceOrder,
                order.ClientID,
                string.Empty,
                account.Id,
                symbol.Id,
                symbol.Board,
                symbol.GetRealPrice(order.Price ?? 0),
                symbol.GetRealPrice(order.StopPrice ?? 0),
                order.Symbol.GetLongQuantity(order.Quantity),
                PropBraroroEnumConverter.ConvertOrderSide(order.Side),
                PropBraroroEnumConverter.ConvertOrderType(order.Type));
            PropBraroroTransResult result = await QueryTransaction(payload).ConfigureAwait(false);
            stopwatch.Stop();
            if (result.IsError) {
                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(result.OrderId, result.TransId));
            }
            else {
                OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(result.OrderId, result.TransId));
            }
        }
        catch (DefaultRestException rex) {
            stopwatch.Stop();
            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(null, order.ClientID));
            ProcessException(rex, senderID, null, null, null);
        }
        catch (Exception ex) {
            stopwatch.Stop();
            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(null, order.ClientID));
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, [Exchange.Type, Owner.Settings.Title, order.ClientID], ex);
        }
        finally {
            // The measured time is stored even on failure, so the order's ping reflects how long
            // the attempt took.
            order.Ping = (uint)stopwatch.ElapsedMilliseconds;
        }
    }

    public bool IsSupportOrder(Order order) => true;

    /// <summary>
    /// True only when the server confirmed the cancel; ModifyOrdersAsync places the replacement on
    /// that alone.
    /// </summary>
    public async Task<bool> CancelOrderAsync(Order order, string senderID)
    {
        if (_webSocket == null || _webSocket.IsConnected != true) {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"PropBraroro.{SymbolType}.CancelOrder");
            return false;
        }

        var symbol = (PropBraroroSymbol)order.Symbol;
        var account = ((PropBraroroExchangeAccount)Owner.Account).GetAccounts()[0];

        Stopwatch stopwatch = Stopwatch.StartNew();
        PropBraroroTransQuery payload = new(
            PropBraroroTansCommandType.CancelOrder, /* Class mirrors the cancel command. */
            order.ClientID,
            order.ExchangeOrderID, /* Address the exact order. */
            account.Id, symbol.Id, symbol.Board,
            symbol.GetRealPrice(order.Price ?? 0),
            symbol.GetRealPrice(order.StopPrice ?? 0),
            order.Symbol.GetLongQuantity(order.Quantity),
            PropBraroroEnumConverter.ConvertOrderSide(order.Side),
            PropBraroroEnumConverter.ConvertOrderType(order.Type));
        try {
            PropBraroroTransResult result = await QueryTransaction(payload).ConfigureAwait(false);

            stopwatch.Stop();
            if (result.IsError) {
                OnOrderCancelledError?.Invoke(this, new OrderIdInfo(result.OrderId, result.TransId));
            }
            else {
                OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(result.OrderId, result.TransId));
                return true;
            }
        }
        catch (DefaultRestException rex) {
            stopwatch.Stop();
            OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProcessException(rex, senderID, order.Symbol, order, payload);
        }
        catch (Exception ex) {
            stopwatch.Stop();
            OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, [Exchange.Type, Owner.Settings.Title, order.ClientID], ex);
        }
        finally {
            order.Ping = (uint)stopwatch.ElapsedMilliseconds;
        }

        return false;
    }

    Task IExchangeUserConnectionByType.CancelOrderAsync(Order order, string senderID) => CancelOrderAsync(order, senderID);

    public async Task CancelOrdersAsync(List<Order> orders, string senderID)
    {
        List<Task> task = new();
        foreach (Order order in orders) {
            task.Add(CancelOrderAsync(order, senderID));
        }

        await Task.WhenAll(task).ConfigureAwait(false);
    }

    public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID) /* Remove all orders for this instrument. */
    {
        List<Order> orders = TradingCore.TradingSystem.GetOrders(Owner, symbol);
        await CancelOrdersAsync(orders, senderID).ConfigureAwait(false);
        // The batch event is raised with an empty list after every individual cancel finishes. The
        // results are reported through the per-order events.
        OnOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(null, new List<OrderCancelledEventArgs>()));

        return true;
    }

    public async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
    {
        for (int index = 0; index < modifiedOrders.Count; index++) {
            Order order = modifiedOrders[index];
            Order orderOrigin = originalOrders[index];

            // The replacement order gets a new client id, so its placement reply does not collide
            // with the cancel of the original order.
            order.ClientID = GenerateClientOrderID() ?? string.Empty;

            // Waited bus messages are registered before the requests are sent, so replies that
            // arrive quickly can be matched.
            Owner.AddWaitedMessage(orderOrigin.ClientID,
                new BusMessage(this, new OutputCancelOrder() { CancelOrder = orderOrigin }, chainID));
            Owner.AddWaitedMessage(order.ClientID, new BusMessage(this, new OutputPlaceOrder(order), chainID));

            // A cancel the server did not confirm leaves the original live, so no replacement is
            // placed beside it and the replacement's waited message is answered as not placed.
            if (!await CancelOrderAsync(orderOrigin, senderID).ConfigureAwait(false)) {
                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                continue;
            }
            // The placement is not awaited. The fixed delay below is the only spacing between this
            // placement and the next pair.
            _ = PlaceNewOrderAsync(order, senderID);

            await Task.Delay(100).ConfigureAwait(false); // It is necessary to have some time interval between requests, otherwise the receiving side does not follow the sequence.
            order = null!;
        }
    }

    public Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null)
    {
        return Task.FromResult(false);
    }

    public decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage) => null;
    public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage) => null;
    public Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null) => Task.FromResult(true);
    public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null) => Task.FromResult(false);

    public string GenerateClientOrderID()
    {
        return Guid.NewGuid().ToString();
    }

    public async Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential, CancellationTokenSource cancellationToken)
    {
        await Task.CompletedTask.ConfigureAwait(false);
        return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid, null, null);
    }

    /// <summary>
    /// The traditional instrument types (index, future, option, stock, forex), spot and unified
    /// symbol types are all reported as supported, but this connection only works with the unified
    /// type.
    /// </summary>
    public bool IsSupportType(SymbolType type) => type is SymbolType.Index or SymbolType.Future or SymbolType.Option or SymbolType.Stock or SymbolType.Forex or SymbolType.Spot or SymbolType.Unified;

    /// <summary>
    /// Sends a single transaction to the Propvataga TCP stream and waits for its result.
    /// </summary>
    /// <param name="transactionQuery">Carries transaction command, id, order id, account, symbol, board, side, type, quantity, and price.</param>
    /// <returns>Returns the transaction result.</returns>
    private async Task<PropBraroroTransResult> QueryTransaction(PropBraroroTransQuery transactionQuery)
    {
        System.Threading.Tasks.TaskCompletionSource<PropBraroroTransResult> tcs =
            new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        // Transaction ids must be unique while a transaction is pending. A duplicate id throws
        // before anything is sent.
        if (!_pendingTransactions.TryAdd(transactionQuery.TransactionId, tcs)) {
            throw new InvalidOperationException($"A PropBraroro transaction with id '{transactionQuery.TransactionId}' is already pending.");
        }

        try {
            using CancellationTokenSource timeout = new(PropBraroroConsts.TransSendTimeout);
            using (MemoryStream ms = new()) {
                using (BinaryWriter bw = new(ms, Encoding.UTF8, leaveOpen: true)) {
                    // Request layout: the command byte, then the command type, the ids as
                    // length-prefixed UTF-8 strings, the account and symbol as signed LEB128, the
                    // board, the prices as .NET decimals, the quantity as LEB128, then side, type
                    // and a trailing false flag.
                    bw.Write((byte)103);
                    bw.Write((byte)transactionQuery.CommandType);
                    bw.Write(transactionQuery.TransactionId);
                    bw.Write(transactionQuery.OrderId);
                    PropSignedLeb128.Write(bw, transactionQuery.AccountId);
                    PropSignedLeb128.Write(bw, transactionQuery.SymbolId);
                    bw.Write(transactionQuery.BoardName);
                    bw.Write(transactionQuery.Price);
                    bw.Write(transactionQuery.StopPrice);
                    PropSignedLeb128.Write(bw, transactionQuery.Quantity);
                    bw.Write((byte)transactionQuery.Side);
                    bw.Write((byte)transactionQuery.Type);
                    bw.Write(false);
                    bw.Flush();
                    byte[] command = ms.ToArray();
                    await SendCommandAsync(command, timeout.Token).ConfigureAwait(false);
                }
            }

            return await tcs.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        finally {
            // The entry is always removed, so a late reply for a timed-out transaction finds no
            // waiter and is ignored.
            _pendingTransactions.TryRemove(transactionQuery.TransactionId, out _);
        }
    }

    /// <summary>
    /// Writes one binary request back to the Propvataga TCP stream.
    /// </summary>
    /// <param name="message">Full binary request including command byte and fields.</param>
    /// <param name="cancellationToken">Cancels the outbound operation.</param>
    /// <returns>Completion for the outbound write.</returns>
    private Task SendCommandAsync(byte[] message, CancellationToken cancellationToken)
    {
        if (_webSocket is null) {
            throw new InvalidOperationException("Connection is not established.");
        }

        return _webSocket.SendFrameAsync(message, cancellationToken);
    }

    /// <summary>
    /// Reads a signed LEB128 integer holding hundredths and returns it as a decimal.
    /// </summary>
    /// <param name="reader">Source payload reader.</param>
    /// <returns>Numeric value in broker decimal units.</returns>
    private static decimal ReadScaledDecimal(BinaryReader reader)
    {
        // The wire value is an integer count of hundredths. Example: 12345 is read as 123.45.
        return (decimal)PropSignedLeb128.Read(reader) / 100m;
    }

    /// <summary>
    /// Forwards a REST exception to the shared exception processing.
    /// </summary>
    private void ProcessException(DefaultRestException exception, string senderID, Symbol? symbol, Order? order, object? payload)
    {
        exception.ProcessException(ExchangeType, SymbolType, this, senderID, symbol, order, payload);
    }

    /// <summary>
    /// Completes a position from the trades kept in memory during the user data snapshot.
    /// </summary>
    private void CompletePosition(Position position)
    {
        // Walks the snapshot trades for this symbol from newest to oldest, adding buys and
        // subtracting sells until the running total equals the reported position quantity.
        // Example: a position of 3 with buffered trades [buy 5, sell 2] reads sell 2 first (need
        // becomes 5), then buy 5 (need becomes 0), so both trades are used. If the total never
        // reaches zero, the position falls back to manual restore and a log entry.
        Symbol symbol = position.Symbol;
        long needQuantity = position.Quantity;
        List<Trade> trades = new();

        /* Pick trades in reverse from the latest one until the position quantity is covered. */
        if (_pendingConfirmation.TryGetValue(symbol.GetHashCode(), out List<Trade>? buffer)) {
            for (int index = buffer.Count - 1; index >= 0; index--) {
                Trade trade = buffer[index];
                trades.Add(trade);

                int sideDirection = trade.Side == OrderSide.Sell ? -1 : +1;
                needQuantity -= trade.Quantity * sideDirection;
                if (needQuantity == 0L) break;
            }

            if (needQuantity == 0L) {
                // Trades are collected newest-first, so they must be put back in time order before
                // AddTrade replays them. The quantity and unrealized PnL are zeroed first so the
                // replay rebuilds them from the trades and does not add to the snapshot values.
                trades.Reverse(); /* backward iteration, so chronological order must be restored. */
                position.Quantity = 0L;
                position.UnrealizedPnl = decimal.Zero;
                foreach (Trade trade in trades) {
                    position.AddTrade(trade);
                }
                return;
            }
        }

        // Reached when there is no buffer for the symbol or the trades do not add up to the
        // position exactly. In both cases the snapshot entry price and quantity are kept as the
        // position.
        position.RestorePositionManually();

        ProgramCore.LogManager.Logging(AppNotification.RestorePositionTradeFailed, [symbol.Name], null);
    }

    /// <summary>
    /// Result of a Propvataga transaction.
    /// </summary>
    private readonly record struct PropBraroroTransResult(string TransId, string OrderId, bool IsError, string Message);

    /// <summary>
    /// Fields of a Propvataga transaction request.
    /// </summary>
    private readonly record struct PropBraroroTransQuery(
        PropBraroroTansCommandType CommandType,
        string TransactionId,
        string OrderId,
        int AccountId,
        int SymbolId,
        string BoardName,
        decimal Price,
        decimal StopPrice,
        long Quantity,
        PropBraroroOrderSide Side,
        PropBraroroOrderType Type);
}

/*
 * Runs a Bitget user connection for one symbol type, spot or futures, while subclasses supply the
 * endpoints, request bodies and socket message handling. ConnectAsync builds a signed REST
 * service, syncs server time, loads account permissions and opens the private WebSocket, then
 * initializes account data. On the success path, Status is set to Connected once the channels are
 * confirmed and the account is initialized. The owner's private-socket status lets one connection
 * open a socket that subscribes channels for every enabled type, and that connection forwards
 * data, status changes and reconnects to its sibling. Orders go over REST, with outcomes reported
 * through events.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.RateLimiting;
using Newtonsoft.Json;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Trading;

/// <summary>
/// The optional handler is passed to HttpUtility.Create for every REST client built here. When it
/// is non-null, ConnectAsync returns right after creating the REST service, so server time,
/// permissions, the socket and account setup are all skipped.
/// </summary>
internal abstract class BitgetBaseUserConnection(
    IExchangeUserConnection owner,
    HttpMessageHandler    handler = null) : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable,
                                            ISecureConnection, IBusSender
{
    /// <summary>
    /// Required spot channel names, each written as instance type, a dot, then channel.
    /// OnSocketMessageReceived builds confirmed names the same way from each subscribe
    /// acknowledgement, so these strings must match the instType and channel values echoed back, or
    /// confirmation never completes.
    /// </summary>
    private readonly List<string> _spotSubscriptionList =
        [
            "SPOT.fill",
            "SPOT.orders",
            "SPOT.orders-algo",
            "SPOT.account"
        ];

    /// <summary>
    /// Ten futures channels: the same four as spot for each of USDT and USDC futures, plus
    /// positions. This mirrors GetSubscriptionsForType, which adds a positions subscription only
    /// for the two futures types.
    /// </summary>
    private readonly List<string> _futuresSubscriptionList =
        [
            "USDT-FUTURES.fill", "USDT-FUTURES.orders", "USDT-FUTURES.orders-algo", "USDT-FUTURES.account",
            "USDT-FUTURES.positions",
            "USDC-FUTURES.fill", "USDC-FUTURES.orders", "USDC-FUTURES.orders-algo", "USDC-FUTURES.account",
            "USDC-FUTURES.positions"
        ];

    /// <summary>
    /// Passed to each new ExchangeWebSocket. The channel confirmation timer is armed separately,
    /// with its own 20 second value, in HandleSocketStatusChanged.
    /// </summary>
    private          TimeSpan?       _confirmationTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Holds socket fills that arrive before their order has any execution recorded, keyed by
    /// exchange order id. UpdateOrderBySocket removes the entry when that order's update comes in
    /// and appends the parked trades in arrival order.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Trade>> _tradeBySocketOrderIdCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards every cancel, dispose and replacement of _cancellationTokenSource, which the Status
    /// setter, DisposeAsync and ReinitializeAccountAsync all touch.
    /// </summary>
    private          Lock _subscriptionLocker = new();
    /// <summary>
    /// Single-slot semaphore around the permission lookup in ConnectAsync, so this connection runs
    /// at most one account info lookup at a time. It is disposed in DisposeAsync.
    /// </summary>
    private          SemaphoreSlim _accountDataSyncToken = new(1, 1);

    /// <summary>
    /// Tracks the current socket's required and confirmed channels, login flag, resend count and
    /// confirmation timer. It is null whenever this connection holds no socket, and then
    /// HandleSocketStatusChanged applies socket status directly.
    /// </summary>
    private WebSocketState?                      _webSocketState;
    private ExchangeWebSocket?                   _socket;
    private bool                                 _disposed;
    private ConnectionStatus                     _status = ConnectionStatus.Disconnected;
    private bool                                 _isRotten;
    /// <summary>
    /// Set by InitializeAccountAsync and cleared when the Status setter clears the account.
    /// ApplySocketStatusChange, UpdateAccountCantTradeState and the sibling's UpdateForcedState all
    /// consult it.
    /// </summary>
    private bool                                 _accountInitialized;
    /// <summary>
    /// Becomes true as soon as Status leaves Connected. While it is true, a later Disconnected
    /// clears this symbol type's account data, and a later Connected starts
    /// ReinitializeAccountAsync instead of being stored. InitializeAccountAsync resets it.
    /// </summary>
    private bool                                 _forceStartWhenPermissionFailed;
    /// <summary>
    /// Owned by ReinitializeAccountAsync, which replaces it on each run; cancelling it aborts a
    /// reinitialization in flight.
    /// </summary>
    private CancellationTokenSource?             _cancellationTokenSource;
    private EventHandler<OrderPlacedEventArgs>?  _onOrderPlaced;
    private EventHandler<EventArgs>?             _onStatusChanged;
    private EventHandler<OrderIdInfo>?           _onOrderPlacedError;
    private EventHandler<OrderCancelledEventArgs>? _onOrderCancelled;
    private EventHandler<OrderIdInfo>?           _onOrderCancelledError;
    private EventHandler<OrdersCancelledEventArgs>? _onOrdersCancelled;

    /// <summary>
    /// Pairs the last server time with the local time it was received. Signed REST calls and the
    /// socket login timestamp are built from it.
    /// </summary>
    private SyncDateTime                p_SyncDateTime;
    private DateTime?                   _bannedUntil;
    private ISignatureService           _sigService;
    private ConnectionIssueReason?      _lastConnectionIssue;
    private bool                        _accountCanTrade;
    private readonly IExchangeUserConnection _owner = owner;

    public abstract SymbolType SymbolType { get; }

    public event EventHandler<OrderPlacedEventArgs> OnOrderPlaced
    {
        add => _onOrderPlaced += value;
        remove => _onOrderPlaced -= value;
    }

    public event EventHandler<EventArgs> OnStatusChanged
    {
        add => _onStatusChanged += value;
        remove => _onStatusChanged -= value;
    }

    public event EventHandler<OrderIdInfo> OnOrderPlacedError
    {
        add => _onOrderPlacedError += value;
        remove => _onOrderPlacedError -= value;
    }

    public event EventHandler<OrderCancelledEventArgs> OnOrderCancelled
    {
        add => _onOrderCancelled += value;
        remove => _onOrderCancelled -= value;
    }

    public event EventHandler<OrderIdInfo> OnOrderCancelledError
    {
        add => _onOrderCancelledError += value;
        remove => _onOrderCancelledError -= value;
    }

    public event EventHandler<OrdersCancelledEventArgs> OnOrdersCancelled
    {
        add => _onOrdersCancelled += value;
        remove => _onOrdersCancelled -= value;
    }

    public SyncDateTime SyncDateTime
    {
        get => p_SyncDateTime;
        private set => p_SyncDateTime = value;
    }

    [IgnoreDataMember]
    public IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

    [IgnoreDataMember]
    public bool IsRotten
    {
        get => _isRotten;
        set
        {
            if (_isRotten == value)
                return;

            _isRotten           = value;
            LastConnectionIssue = !IsRotten ? null : ConnectionIssueReason.ConnectionLost;
            Status              = !IsRotten ? (_socket?.Status ?? ConnectionStatus.Disconnected) : ConnectionStatus.Reconnecting;
        }
    }

    public string BaseURL => BitgetConsts.DefaultBaseRESTUrl;

    /// <summary>
    /// Each URL is paired with a query builder below. PlaceNewOrderAsync and CancelOrderAsync
    /// choose the pair by order type: Market and Limit use the plain order endpoints, StopLimit and
    /// StopMarket the trigger ones, and StopLoss and TakeProfit the SL/TP ones.
    /// </summary>
    [IgnoreDataMember]
    protected abstract string PlaceOrderUrl { get; }

    [IgnoreDataMember]
    protected abstract string CancelOrderUrl { get; }

    [IgnoreDataMember]
    protected abstract string CancelOrdersUrl { get; }

    [IgnoreDataMember]
    protected abstract string CancelAllOrdersUrl { get; }

    [IgnoreDataMember]
    protected abstract string PlaceTriggerOrderUrl { get; }

    [IgnoreDataMember]
    protected abstract string CancelTriggerOrderUrl { get; }

    [IgnoreDataMember]
    protected abstract string CancelAllTriggerOrdersUrl { get; }

    [IgnoreDataMember]
    protected abstract string PlaceSltpOrderUrl { get; }

    [IgnoreDataMember]
    protected abstract string CancelSltpOrderUrl { get; }

    public DateTime? BannedUntil
    {
        get => _bannedUntil;
        set => _bannedUntil = value;
    }

    public ISignatureService SignatureService
    {
        get => _sigService;
        private set => _sigService = value;
    }

    [IgnoreDataMember]
    public ExchangeType ExchangeType => Owner.Type;

    /// <summary>
    /// Writing the same value does nothing, and leaving Connected arms
    /// _forceStartWhenPermissionFailed. While it is armed, Disconnected cancels any
    /// reinitialization and clears the account. Connected is then not stored here; it starts
    /// ReinitializeAccountAsync instead. Example: Connected, then Reconnecting (flag armed, value
    /// stored), then Connected (reinit starts, Status stays Reconnecting). After
    /// InitializeAccountAsync clears the flag, the reinit's own Connected takes the last branch and
    /// is stored.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _status;
        protected set
        {
            if (value == _status)
                return;

            if (_status == ConnectionStatus.Connected)
            {
                _forceStartWhenPermissionFailed = true;
            }
            else if (_forceStartWhenPermissionFailed)
            {
                if (value == ConnectionStatus.Disconnected)
                {
                    // The lock keeps this cancel from overlapping ReinitializeAccountAsync
                    // swapping in a new token source.
                    using (_subscriptionLocker.EnterScope())
                        _cancellationTokenSource?.Cancel();

                    // Only this symbol type's part of the account is cleared. With
                    // _accountInitialized false, UpdateAccountCantTradeState and the sibling's
                    // UpdateForcedState skip this connection until InitializeAccountAsync runs
                    // again.
                    Owner.Account.ClearAccount(SymbolType);
                    _accountInitialized = false;
                }

                if (value == ConnectionStatus.Connected)
                {
                    // Returns before the bus message, the field write and OnStatusChanged, so
                    // observers keep seeing the old status until the reinitialization succeeds.
                    _ = ReinitializeAccountAsync();
                    return;
                }
            }
            else
            {
                // A plain move to Connected ends any pending reinitialization and drops its token
                // source.
                if (value == ConnectionStatus.Connected)
                {
                    using (_subscriptionLocker.EnterScope())
                    {
                        _cancellationTokenSource?.Cancel();
                        _cancellationTokenSource?.Dispose();
                        _cancellationTokenSource = null;
                    }
                }
            }

            // The bus message is sent before _status is written and before OnStatusChanged fires.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value,
                                               GuidUtility.GenerateNotCryptoQualityGuid());

            _status = value;
            _onStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ConnectionIssueReason? LastConnectionIssue
    {
        get => _lastConnectionIssue;
        protected set => _lastConnectionIssue = value;
    }

    [IgnoreDataMember]
    public bool AccountCanTrade
    {
        get => _accountCanTrade;
        protected set => _accountCanTrade = value;
    }

    protected IExchangeUserConnection Owner => _owner;

    protected BitgetRestService RestService { get; set; }

    protected HttpMessageHandler Handler => handler;

    public abstract Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID,
                                           Guid chainID);

    public abstract decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage);

    protected abstract Dictionary<string, object> GeneratePlaceOrderQuery(Order order);

    protected abstract Dictionary<string, object> GeneratePlaceTriggerOrderQuery(Order order);

    protected abstract Dictionary<string, object> GeneratePlaceSlTpOrderQuery(Order order);

    protected abstract Dictionary<string, object> GenerateCancelOrderQuery(Order order);

    protected abstract Dictionary<string, object> GenerateCancelTriggerOrderQuery(Order order);

    protected abstract Dictionary<string, object> GenerateCancelSlTpOrderQuery(Order order);

    protected abstract Dictionary<string, object> GenerateCancelOrdersQuery(List<Order> orders);

    protected abstract Dictionary<string, object> GenerateCancelAllOrdersQuery(Symbol symbol);

    protected abstract Dictionary<string, object> GenerateCancelAllTriggerOrdersQuery(Symbol symbol);

    public bool IsSupportType(SymbolType type) => type == SymbolType;

    #region Virtual methods

    /// <summary>
    /// Times a full GetServerTimeAsync call by the wall clock and returns whole milliseconds, so
    /// 123.7 ms becomes 123. An empty server time yields null.
    /// </summary>
    public async Task<long?> PingAsync(bool isLoggable)
    {
        var startedAt  = DateTime.UtcNow;
        var serverTime = await GetServerTimeAsync().ConfigureAwait(false);
        return !serverTime.IsEmpty() ? (long?)(DateTime.UtcNow - startedAt).TotalMilliseconds : null;
    }

    /// <summary>
    /// Without a live REST service, the cached SyncDateTime is returned and no request is made. The
    /// caller's token, if any, is linked under a 120 second cap. A REST error goes to
    /// ProcessException and the previous SyncDateTime is returned. Any other error is logged and
    /// the default value returned, which callers test with IsEmpty.
    /// </summary>
    public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
            return SyncDateTime;

        try
        {
            using var linkedTokenSource = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            linkedTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            var serverTimeResponse = await RestService.SendPublicAsync<BitgetRestResponse<BitgetServerTime>>(
                "/api/v2/public/time",
                HttpMethod.Get,
                linkedTokenSource.Token).ConfigureAwait(false);

            // Stores the server time with the local receive time; the request's round trip is not
            // subtracted.
            SyncDateTime = new SyncDateTime(serverTimeResponse.Data.ServerTime, DateTime.UtcNow);
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out _);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Owner.Type, SymbolType,
                                           Owner.Settings.Title, e);
            return default;
        }

        return SyncDateTime;
    }

    /// <summary>
    /// DisconnectAsync runs first because it returns early once _disposed is set, and that flag is
    /// written only at the end. After it, any reinitialization token is cancelled under the lock
    /// and the permission semaphore is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        await DisconnectAsync().ConfigureAwait(false);

        using (_subscriptionLocker.EnterScope())
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }

        _accountDataSyncToken.Dispose();
        GC.SuppressFinalize(this);
        _disposed = true;
    }

    /// <summary>
    /// Subclass exchange data is loaded first. Only on success is the account published on the bus,
    /// this type's saved data restored and the connection marked initialized. Clearing
    /// _forceStartWhenPermissionFailed here means the next Status = Connected is stored directly
    /// instead of starting another reinitialization.
    /// </summary>
    public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (!await InitializeExchangeDataAsync(cancellationTokenSource).ConfigureAwait(false))
            return false;

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account,
                                           GuidUtility.GenerateNotCryptoQualityGuid());

        Owner.Account.RestoreAccountData(Owner, SymbolType);
        _forceStartWhenPermissionFailed = false;
        _accountInitialized             = true;

        ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);
        return true;
    }

    public virtual Task LoadTradesAsync(Symbol symbol) => Task.CompletedTask;

    /// <summary>
    /// BeginSocketInitialization and the owner's PrivateSocketStatus turn callers away with true
    /// once a socket exists or is being set up, treating it as success. The socket created here
    /// subscribes the channels of every enabled symbol type, so it serves both connections. A true
    /// result means the socket connected, not that its channels are confirmed; _webSocketState and
    /// its timer track that.
    /// </summary>
    public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var owner = (BitgetUserConnection)Owner;

        // EndSocketInitialization is called only after a successful begin, because the finally
        // belongs to the try below.
        if (!owner.BeginSocketInitialization())
            return true;

        try
        {
            // Checked inside the try so that returning here still ends the initialization in the
            // finally.
            if (owner.PrivateSocketStatus != PrivateSocketStatus.Disconnected)
                return true;

            // Marked InProgress before the socket exists, so a concurrent caller already sees a
            // non-Disconnected status and returns early.
            owner.PrivateSocketStatus = PrivateSocketStatus.InProgress;

            var url = BitgetConsts.SocketPrivateUrl;

            _socket = new ExchangeWebSocket(
                _confirmationTimeout,
                Exchange.Proxy,
                url,
                true);

            if (_socket == null)
            {
                owner.PrivateSocketStatus = PrivateSocketStatus.Disconnected;
                return false;
            }

            _socket.OnMessageReceived += OnSocketMessageReceived;
            _socket.OnReconnected     += OnSocketReconnected;
            _socket.OnStatusChanged   += OnSocketStatusChanged;

            // Subscriptions follow which symbol types the exchange is set to connect, not the
            // account's trading permissions.
            var permissions = TradingPermissionExtension.GetPermissions(
                TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot,
                TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures);

            var requestData = CreateSubscriptionRequest(permissions);

            // The login text comes from CreateSocketLoginMessage. The subscribe request queued
            // here is sent from OnSocketMessageReceived once the login event arrives.
            _socket.AttachSubscriptionArgs(CreateSocketLoginMessage, BitgetConsts.GetPeriodicPingArgs());
            _socket.Subscribe(requestData);

            var subscriptions = GetSubscriptionList(permissions);

            // The timer starts stopped. HandleSocketStatusChanged arms it for 20 seconds when the
            // socket reports Connected, and UpdateSocketState stops it once every required channel
            // is confirmed. Its state argument is the socket, which OnConfirmationTimerElapsed
            // type-checks.
            _webSocketState = new WebSocketState(subscriptions)
            {
                ConfirmationTimer = new Timer(OnConfirmationTimerElapsed, _socket, Timeout.InfiniteTimeSpan,
                                              Timeout.InfiniteTimeSpan)
            };

            if (await _socket.ConnectAsync(cancellationTokenSource).ConfigureAwait(false))
                return true;

            // A failed connect tears down the socket and its state, which also resets the owner's
            // PrivateSocketStatus to Disconnected so a later attempt can proceed.
            await DisconnectSocketAsync().ConfigureAwait(false);
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed, SymbolType,
                                           Owner.Type, null, null);
            return false;
        }
        finally
        {
            owner.EndSocketInitialization();
        }
    }

    /// <summary>
    /// The sibling connection of the other symbol type receives the same socket status, but only
    /// when this connection accepted it and the other type is enabled for the exchange. The cast
    /// assumes the owner's connection for that type derives from this class.
    /// </summary>
    private void OnSocketStatusChanged(object? sender, EventArgs args)
    {
        if (sender is not ExchangeWebSocket socket)
            return;

        if (!HandleSocketStatusChanged(socket))
            return;

        // Picks the opposite type: Future maps to Spot, and anything else maps to Future.
        var symbolType = (SymbolType)(SymbolType == SymbolType.Future ? SymbolType.Spot : SymbolType.Future);

        if (symbolType == SymbolType.Future && !TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures ||
            symbolType == SymbolType.Spot   && !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot)
            return;

        var otherSymbolTypeConnection = Owner.GetUserConnection(symbolType) as BitgetBaseUserConnection;

        otherSymbolTypeConnection!.HandleSocketStatusChanged(socket);
    }

    /// <summary>
    /// Pong replies are dropped before parsing, and the event value decides the path. Login marks
    /// the state authenticated and sends the queued subscriptions. Error logs the raw text, resets
    /// the state and runs the confirmation check at once. A subscribe acknowledgement records one
    /// confirmed channel. Anything else is a data push routed by instance type to this connection's
    /// SocketMessageProcess or the sibling's. Any exception is logged with the message text and the
    /// message is dropped.
    /// </summary>
    private void OnSocketMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long responseSendTime)
    {
        if (message.SequenceEqual(BitgetConsts.PongMessage))
            return;

        try
        {
            var eventType = BinaryPrimitivesUtility.ExtractKeyValueString(BitgetConsts.EventKey, message);

            if (eventType.SequenceEqual(BitgetConsts.LoginEventBytes))
            {
                if (_webSocketState != null)
                    _webSocketState.IsAuthenticated = true;

                socket.SendSubscriptionRequests();
                return;
            }

            if (eventType.SequenceEqual(BitgetConsts.ErrorEventBytes))
            {
                ProgramCore.LogManager.Logging(AppNotification.SocketAuthRejected, ExchangeType,
                                               Encoding.UTF8.GetString(message));
                _webSocketState?.ResetSocketState();
                // Runs the check the confirmation timer would run, so a rejected login leads
                // straight to a resend or a failed subscription while Status is Connecting or
                // Reconnecting.
                OnConfirmationTimerElapsed(_socket);
                return;
            }

            if (eventType.SequenceEqual(BitgetConsts.SubscribeActionBytes))
            {
                var channelType = BinaryPrimitivesUtility.ExtractKeyValueString(BitgetConsts.ChannelKey, message);
                var instType    = BinaryPrimitivesUtility.ExtractKeyValueString(BitgetConsts.InstrumentTypeKey, message);

                // For instType SPOT and channel orders, this adds "SPOT.orders", the same string
                // held in _spotSubscriptionList.
                _webSocketState?.ConfirmedChannels.Add(Encoding.UTF8.GetString(instType) + "." +
                                                       Encoding.UTF8.GetString(channelType));

                UpdateSocketState();
                return;
            }

            var instrumentType = BinaryPrimitivesUtility.ExtractKeyValueString(BitgetConsts.InstrumentTypeKey, message);

            // A spot connection handles messages whose instance type matches the spot bytes and
            // passes every other one to the futures connection. The futures branch below does the
            // reverse.
            if (SymbolType == SymbolType.Spot)
            {
                if (instrumentType.SequenceEqual(BitgetConsts.SpotInstrumentTypeBytes))
                    SocketMessageProcess(message);
                else ((Owner.GetUserConnection(SymbolType.Future) as BitgetBaseUserConnection)!).SocketMessageProcess(message);
            }

            if (SymbolType == SymbolType.Future)
            {
                if (instrumentType.SequenceEqual(BitgetConsts.FuturesInstrumentTypeBytes))
                    SocketMessageProcess(message);
                else ((Owner.GetUserConnection(SymbolType.Spot) as BitgetBaseUserConnection)!).SocketMessageProcess(message);
            }
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message), e);
        }
    }

    protected abstract void SocketMessageProcess(ReadOnlySpan<byte> message);

    /// <summary>
    /// Returns whether the status was accepted, which OnSocketStatusChanged uses to decide whether
    /// to forward it. With no socket state, the status is applied as is. A Connected report is held
    /// back: only the 20 second confirmation timer is armed, and Connected comes later, once the
    /// channels are confirmed. Any other status is applied and the socket state reset.
    /// </summary>
    private bool HandleSocketStatusChanged(ExchangeWebSocket status)
    {
        if (_webSocketState == null)
            return ApplySocketStatusChange(status);

        if (status.Status == ConnectionStatus.Connected)
        {
            if (_webSocketState is { IsDisposed: false })
                _webSocketState?.ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);

            return true;
        }

        return ApplySocketStatusChange(status, true);
    }

    /// <summary>
    /// Ignored while this connection is Connecting, Disconnecting or Disabled, when ConnectAsync or
    /// DisconnectAsync drive Status themselves. It is also ignored before the account is
    /// initialized, unless the force flag is armed. Otherwise the socket's status and last issue
    /// are copied.
    /// </summary>
    private bool ApplySocketStatusChange(ExchangeWebSocket status, bool resetSocketState = false)
    {
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting or ConnectionStatus.Disabled)
            return false;

        if (!_accountInitialized && !_forceStartWhenPermissionFailed)
            return false;

        if (resetSocketState)
            _webSocketState?.ResetSocketState();

        Status              = status.Status;
        LastConnectionIssue = status.LastConnectionIssue;
        return true;
    }

    /// <summary>
    /// Signs the timestamp followed by GET/user/verify. The timestamp is the synced server time
    /// plus 10 seconds, in Unix seconds: a server time of 1,000,000 s gives 1,000,010 and the
    /// signed text "1000010GET/user/verify". The result is returned as an already completed task.
    /// </summary>
    private Task<string> CreateSocketLoginMessage()
    {
        var timestamp = new DateTimeOffset(SyncDateTime.ServerTime.AddSeconds(10)).ToUnixTimeSeconds();
        var sign      = SignatureService.Sign($"{timestamp}GET/user/verify");

        var dataMaps = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "apiKey", Owner.Settings.Credential.APIKey },
            { "passphrase", Owner.Settings.Credential.PassPhrase },
            { "timestamp", timestamp.ToString(CultureInfo.InvariantCulture) },
            { "sign", sign }
        };

        return Task.FromResult(SpanJson.JsonSerializer.Generic.Utf16.Serialize(
                                   new BitgetSocketRequest("login", [dataMaps])
                               ));
    }

    /// <summary>
    /// Does nothing until IsSocketStateValid passes. Then the resend count is reset, the
    /// confirmation timer stopped and the owner's private socket marked Connected. While Status is
    /// Connecting or Reconnecting, this connection and its sibling get their can-trade flag and
    /// Status refreshed, and the connection is logged.
    /// </summary>
    private void UpdateSocketState()
    {
        if (_webSocketState == null || !_webSocketState.IsSocketStateValid())
            return;

        if (_webSocketState != null)
        {
            _webSocketState.ReconnectionCount = 0;
            _webSocketState.ConfirmationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        ((BitgetUserConnection)Owner).PrivateSocketStatus = PrivateSocketStatus.Connected;

        // A confirmation that arrives after Status is already Connected does not refresh or log
        // again.
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
        {
            UpdateAccountCantTradeState();
            UpdateForcedState();

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected, SymbolType,
                                           Owner.Settings.Title, Owner.Type);
        }
    }
    #endregion

    /// <summary>
    /// Copies the socket's last issue, then forwards the reconnect to the sibling if its type is
    /// enabled. Forwarding ends at a connection whose _socket is null, which only records the
    /// issue.
    /// </summary>
    private void OnSocketReconnected(ExchangeWebSocket socket)
    {
        LastConnectionIssue = socket.LastConnectionIssue;

        if (_socket == null)
            return;

        var symbolType = (SymbolType)(SymbolType == SymbolType.Future ? SymbolType.Spot : SymbolType.Future);

        if (symbolType == SymbolType.Spot   && !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot ||
            symbolType == SymbolType.Future && !TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures)
            return;

        (Owner.GetUserConnection(symbolType) as BitgetBaseUserConnection)!.OnSocketReconnected(socket);
    }

    /// <summary>
    /// Called by the confirmation timer or directly from the error event in
    /// OnSocketMessageReceived. It acts only while Status is Connecting or Reconnecting and some
    /// required channel is unconfirmed. Each run rebuilds the socket and bumps the count. Trace:
    /// counts 1, 2, 3 and 4 each resend; on the next run 4 &gt; 3 holds, so the socket is
    /// disconnected and the owner's reconnect takes over.
    /// </summary>
    private async void OnConfirmationTimerElapsed(object? state)
    {
        // Snapshot, because DisconnectSocketAsync can null the field while this runs.
        var socketState = _webSocketState;

        if (state is not ExchangeWebSocket || socketState == null)
            return;

        switch (Status)
        {
            case ConnectionStatus.Connecting or ConnectionStatus.Reconnecting:
                if (socketState.ConfirmedChannels.Count >= socketState.RequiredChannels.Count)
                    break;

                if (socketState.ReconnectionCount > 3)
                {
                    await DisconnectSocketAsync().ConfigureAwait(false);
                    SocketSubscriptionFailed(socketState);
                    break;
                }

                var reconnectionCount = ++socketState.ReconnectionCount;

                if (await SubscribeAsync(reconnectionCount).ConfigureAwait(false))
                    ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionResend, ExchangeType, reconnectionCount);
                else SocketSubscriptionFailed(socketState);
                break;
        }
    }

    /// <summary>
    /// Tears the socket down and builds a new one, then copies the resend count into the fresh
    /// state so the limit in OnConfirmationTimerElapsed keeps counting across rebuilds. If
    /// InitializeSocketAsync succeeds without creating a state, the result is still true.
    /// </summary>
    private async Task<bool> SubscribeAsync(int reconnectionCount)
    {
        await DisconnectSocketAsync().ConfigureAwait(false);

        var initialized = await InitializeSocketAsync().ConfigureAwait(false);

        if (initialized && _webSocketState != null)
        {
            _webSocketState.ReconnectionCount = reconnectionCount;
            return true;
        }

        return initialized;
    }

    /// <summary>
    /// Resets the count on the passed state and starts the owner's reconnect without awaiting it.
    /// </summary>
    private void SocketSubscriptionFailed(WebSocketState socketState)
    {
        ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionFailed, ExchangeType, SymbolType);
        socketState.ReconnectionCount = 0;
        Owner.ReconnectAsync();
    }

    /// <summary>
    /// Handlers are detached before disposal so the closing socket raises nothing into this
    /// connection. The state is then reset and disposed. The owner's PrivateSocketStatus is set to
    /// Disconnected even when this connection never held the socket.
    /// </summary>
    private async Task DisconnectSocketAsync()
    {
        if (_socket != null)
        {
            _socket.OnMessageReceived -= OnSocketMessageReceived;
            _socket.OnStatusChanged   -= OnSocketStatusChanged;
            _socket.OnReconnected     -= OnSocketReconnected;

            await _socket.DisposeAsync().ConfigureAwait(false);
            _socket = null;
        }

        _webSocketState?.ResetSocketState();
        _webSocketState?.Dispose();
        _webSocketState = null;

        ((BitgetUserConnection)Owner).PrivateSocketStatus = PrivateSocketStatus.Disconnected;
    }

    #region Order management

    /// <summary>
    /// The order type picks the endpoint and body builder; the body is the builder's dictionary
    /// serialized with Newtonsoft JSON.
    /// </summary>
    public async Task PlaceNewOrderAsync(Order order, string senderID)
    {
        var url         = string.Empty;
        var jsonPayload = string.Empty;

        switch (order.Type)
        {
            case OrderType.Market:
            case OrderType.Limit:
                url         = PlaceOrderUrl;
                jsonPayload = JsonConvert.SerializeObject(GeneratePlaceOrderQuery(order));
                break;
            case OrderType.StopLimit:
            case OrderType.StopMarket:
                url         = PlaceTriggerOrderUrl;
                jsonPayload = JsonConvert.SerializeObject(GeneratePlaceTriggerOrderQuery(order));
                break;
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                url         = PlaceSltpOrderUrl;
                jsonPayload = JsonConvert.SerializeObject(GeneratePlaceSlTpOrderQuery(order));
                break;
        }

        await PlaceNewOrderAsync(order, url, jsonPayload, senderID).ConfigureAwait(false);
    }

    /// <summary>
    /// Spot connections reject StopLoss and TakeProfit orders; every other type on spot, and every
    /// type on futures, is accepted.
    /// </summary>
    public bool IsSupportOrder(Order order)
    {
        if (SymbolType == SymbolType.Spot)
        {
            if (order.Type == OrderType.StopLoss || order.Type == OrderType.TakeProfit)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Ping records the duration of the signed POST in milliseconds, also on failure, where it
    /// covers the time until the error. Each request is capped at 15 seconds. Success raises
    /// OnOrderPlaced with the exchange and client order ids. On any failure, the position's closing
    /// mark is cleared and OnOrderPlacedError is raised before the error is processed or logged.
    /// </summary>
    private async Task PlaceNewOrderAsync(Order order, string url, string jsonPayload, string senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bitget.{SymbolType}.PlaceOrder");
            return;
        }

        Stopwatch? stopwatch = null;
        try
        {
            stopwatch = Stopwatch.StartNew();

            using var linkedTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var orderResponse =
                await RestService.SendSignedAsync<BitgetRestResponse<BitgetOrderResponse>>(url,
                                                                                           HttpMethod.Post,
                                                                                           SyncDateTime,
                                                                                           45000,
                                                                                           linkedTokenSource.Token,
                                                                                           content: jsonPayload)
                                        .ConfigureAwait(false);

            stopwatch.Stop();
            order.Ping = (uint)stopwatch.ElapsedMilliseconds;

            RaiseOnOrderPlaced(this, new OrderPlacedEventArgs(orderResponse.Data.OrderId,
                                                              orderResponse.Data.ClientOrderId));
        }
        catch (DefaultRestException ex)
        {
            stopwatch?.Stop();
            order.Ping = (uint)(stopwatch?.ElapsedMilliseconds ?? 0);

            // Leaves the position no longer marked as closing after its order failed.
            if (order.Position != null)
                order.Position.IsClosing = false;

            RaiseOnOrderPlacedError(this, order.ClientID);
            ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order);
        }
        catch (Exception ex)
        {
            stopwatch?.Stop();
            order.Ping = (uint)(stopwatch?.ElapsedMilliseconds ?? 0);

            if (order.Position != null)
                order.Position.IsClosing = false;

            RaiseOnOrderPlacedError(this, order.ClientID);
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, Exchange.Type,
                                           Owner.Settings.Title, order, ex);
        }
    }

    /// <summary>
    /// Uses the same type-to-endpoint mapping as PlaceNewOrderAsync, with the cancel URLs and
    /// builders.
    /// </summary>
    public async Task CancelOrderAsync(Order order, string senderID)
    {
        var url         = string.Empty;
        var jsonPayload = string.Empty;

        switch (order.Type)
        {
            case OrderType.Market:
            case OrderType.Limit:
                url         = CancelOrderUrl;
                jsonPayload = JsonConvert.SerializeObject(GenerateCancelOrderQuery(order));
                break;
            case OrderType.StopLimit:
            case OrderType.StopMarket:
                url         = CancelTriggerOrderUrl;
                jsonPayload = JsonConvert.SerializeObject(GenerateCancelTriggerOrderQuery(order));
                break;
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                url         = CancelSltpOrderUrl;
                jsonPayload = JsonConvert.SerializeObject(GenerateCancelSlTpOrderQuery(order));
                break;
        }

        await CancelOrderAsync(order, url, jsonPayload, senderID).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns at once; results arrive only through the cancel events. StopLimit and StopMarket
    /// orders are cancelled one by one. Every other type, StopLoss and TakeProfit included, is
    /// grouped into batches of at most 50, each sent without awaiting. Example: 120 Limit and 2
    /// StopMarket orders give two single cancels and batches of 50, 50 and 20.
    /// </summary>
    public Task CancelOrdersAsync(List<Order> orders, string senderID)
    {
        const int bitgetBatchCancelLimit = 50;

        var cancelAmount     = 0;
        var batchOrdersOrder = new List<Order>(bitgetBatchCancelLimit);

        foreach (var order in orders)
        {
            switch (order.Type)
            {
                case OrderType.StopLimit or OrderType.StopMarket:
                    _ = CancelOrderAsync(order, senderID);
                    break;
                default:
                    // The batch is flushed before the 51st order is added, so no batch exceeds the
                    // limit.
                    if (cancelAmount == 50)
                    {
                        _ = ExecuteBatchCancelAsync(batchOrdersOrder, senderID);
                        cancelAmount = 0;
                        // A new list, not Clear, because the batch just sent is still in use by
                        // its unawaited task.
                        batchOrdersOrder = new List<Order>(bitgetBatchCancelLimit);
                    }

                    batchOrdersOrder.Add(order);
                    cancelAmount++;
                    break;
            }
        }

        // Sends the remainder; when no order was batchable, nothing is sent.
        if (batchOrdersOrder.Count > 0)
            _ = ExecuteBatchCancelAsync(batchOrdersOrder, senderID);

        return Task.CompletedTask;
    }

    /// <summary>
    /// One signed POST cancels the whole batch, and both result lists are matched to orders by
    /// exchange order id. Each success raises OnOrderCancelled. Each failure raises
    /// OnOrderCancelledError and is processed as a REST error. If the request itself fails, every
    /// order in the batch gets its ping, loses its closing mark and is reported as a cancel error.
    /// </summary>
    private async Task ExecuteBatchCancelAsync(List<Order> orders, string senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bitget.{SymbolType}.CancelOrders");
            return;
        }

        Stopwatch? stopwatch = null;
        try
        {
            stopwatch = Stopwatch.StartNew();

            var jsonPayload = JsonConvert.SerializeObject(GenerateCancelOrdersQuery(orders));

            using var linkedTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var orderResponse =
                await RestService.SendSignedAsync<BitgetRestResponse<BitgetCancelOrdersResult>>(CancelOrdersUrl,
                                                                                                HttpMethod.Post,
                                                                                                SyncDateTime,
                                                                                                45000,
                                                                                                linkedTokenSource.Token,
                                                                                                content: jsonPayload)
                                        .ConfigureAwait(false);

            stopwatch.Stop();

            if (orderResponse.Data?.SuccessList != null)
            {
                foreach (var bitgetOrderResponse in orderResponse.Data.SuccessList)
                {
                    // First throws when the response names an id not in this batch. That lands in
                    // the general catch below, which reports every order of the batch as failed.
                    var currentOrder = orders.First(item => string.Equals(item.ExchangeOrderID,
                                                                          bitgetOrderResponse.OrderId,
                                                                          StringComparison.Ordinal));
                    currentOrder.Ping = (uint)stopwatch.ElapsedMilliseconds;

                    RaiseOnOrderCancelled(this,
                                          new OrderCancelledEventArgs(bitgetOrderResponse.OrderId,
                                                                      bitgetOrderResponse.ClientOrderId));
                }
            }

            if (orderResponse.Data?.FailureList != null)
            {
                foreach (var bitgetOrderResponse in orderResponse.Data.FailureList)
                {
                    var currentOrder = orders.First(item => string.Equals(item.ExchangeOrderID,
                                                                          bitgetOrderResponse.OrderId,
                                                                          StringComparison.Ordinal));
                    currentOrder.Ping = (uint)stopwatch.ElapsedMilliseconds;

                    RaiseOnOrderCancelledError(this, currentOrder.ClientID ?? string.Empty);

                    // Wraps the per-order failure with code 0 so ProcessException can handle it
                    // like any REST error.
                    var exception = new DefaultRestException(bitgetOrderResponse.ErrorMessage)
                    {
                        ApiException = new BitgetAPIException(bitgetOrderResponse.ErrorMessage, 0)
                    };

                    exception.ProcessException(ExchangeType, SymbolType, this, senderID, currentOrder.Symbol,
                                               currentOrder);
                }
            }
        }
        catch (DefaultRestException ex)
        {
            stopwatch?.Stop();

            foreach (var order in orders)
            {
                order.Ping = (uint)(stopwatch?.ElapsedMilliseconds ?? 0);
                if (order.Position != null)
                    order.Position.IsClosing = false;

                RaiseOnOrderCancelledError(this, order.ClientID ?? string.Empty);
                ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order);
            }
        }
        catch (Exception ex)
        {
            stopwatch?.Stop();

            foreach (var order in orders)
            {
                order.Ping = (uint)(stopwatch?.ElapsedMilliseconds ?? 0);
                if (order.Position != null)
                    order.Position.IsClosing = false;

                var clientID = order.ClientID ?? string.Empty;

                RaiseOnOrderCancelledError(this, clientID);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, clientID, Owner.Type,
                                               SymbolType, Owner.Settings.Title, ex);
            }
        }
    }

    /// <summary>
    /// The account's open-order state decides which endpoints run: the plain cancel-all, the
    /// trigger cancel-all, both in parallel, or neither. The result is true only if every request
    /// succeeded; with neither required the list is empty and All returns true.
    /// </summary>
    public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID)
    {
        var (spotCancellationRequired, triggerCancellationIsRequired) =
            Owner.Account.CheckOpenOrdersState();

        List<Task<bool>> cancellationTasks = new(2);

        if (spotCancellationRequired)
        {
            var jsonPayload = JsonConvert.SerializeObject(GenerateCancelAllOrdersQuery(symbol));
            cancellationTasks.Add(ExecuteCancelAllAsync(symbol, CancelAllOrdersUrl, jsonPayload, senderID));
        }

        if (triggerCancellationIsRequired)
        {
            var jsonPayload = JsonConvert.SerializeObject(GenerateCancelAllTriggerOrdersQuery(symbol));
            cancellationTasks.Add(ExecuteCancelAllAsync(symbol, CancelAllTriggerOrdersUrl, jsonPayload, senderID));
        }

        var results = await Task.WhenAll(cancellationTasks).ConfigureAwait(false);
        return results.All(x => x);
    }

    /// <summary>
    /// Success is a response message equal to "success" in any case. It raises OnOrdersCancelled
    /// with the symbol and an empty list, so handlers are not told which orders closed. Any other
    /// message is thrown as a REST error with the response code, caught just below and processed,
    /// and the method returns false. A disposed REST service also yields false.
    /// </summary>
    private async Task<bool> ExecuteCancelAllAsync(Symbol symbol, string url, string jsonPayload, string senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bitget.{SymbolType}.CancelAllOrders");
            return false;
        }

        try
        {
            using var linkedTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var orderResponse =
                await RestService.SendSignedAsync<BitgetRestResponse>(url,
                                                                      HttpMethod.Post,
                                                                      SyncDateTime,
                                                                      45000,
                                                                      linkedTokenSource.Token,
                                                                      content: jsonPayload)
                                        .ConfigureAwait(false);

            if (orderResponse.Message is { } message &&
                message.Equals("success", StringComparison.OrdinalIgnoreCase))
            {
                RaiseOnOrdersCancelled(this,
                                       new OrdersCancelledEventArgs(symbol,
                                                                    new List<OrderCancelledEventArgs>()));
            }
            else
            {
                throw new DefaultRestException(orderResponse.Message)
                {
                    ApiException = new BitgetAPIException(orderResponse.Message, orderResponse.Code)
                };
            }

            return true;
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(ExchangeType, SymbolType, this, senderID, symbol);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelAllOrdersFailed, Owner.Type,
                                           Owner.Settings.Title, symbol.Title, ex);
        }

        return false;
    }

    /// <summary>
    /// Ping is cleared while the request runs and then set to the elapsed time. A response missing
    /// either list counts as success. Two empty lists become a not-found error with code 43001; a
    /// non-empty failure list becomes an error with the first failure's message. Codes 40768, 43001
    /// or 43025, or the message notExistend, mark the order Cancelled and raise OnOrderCancelled
    /// with OrderNotExist set. Other errors raise OnOrderCancelledError. Either way the error is
    /// then processed.
    /// </summary>
    private async Task CancelOrderAsync(Order order, string url, string jsonPayload, string senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bitget.{SymbolType}.CancelOrder");
            return;
        }

        Stopwatch? stopwatch = null;
        try
        {
            stopwatch = Stopwatch.StartNew();
            order.Ping = null;

            using var linkedTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            var orderResponse =
                await RestService.SendSignedAsync<BitgetRestResponse<BitgetCancelOrdersResult>>(url,
                                                                                                HttpMethod.Post,
                                                                                                SyncDateTime,
                                                                                                45000,
                                                                                                linkedTokenSource.Token,
                                                                                                content: jsonPayload)
                                        .ConfigureAwait(false);

            stopwatch.Stop();
            order.Ping = (uint)stopwatch.ElapsedMilliseconds;

            // Through the null-conditional access, a null Data also lands here and raises a normal
            // cancel.
            if (orderResponse.Data?.FailureList == null || orderResponse.Data?.SuccessList == null)
            {
                RaiseOnOrderCancelled(this, new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID));
                return;
            }

            if (orderResponse.Data.FailureList.Length == 0 && orderResponse.Data.SuccessList.Length == 0)
            {
                throw new DefaultRestException(orderResponse.Message)
                {
                    ApiException = new BitgetAPIException("notExistend", 43001)
                };
            }

            if (orderResponse.Data.FailureList.Length != 0)
            {
                var failureResponse = orderResponse.Data.FailureList[0];
                throw new DefaultRestException(orderResponse.Message)
                {
                    ApiException = new BitgetAPIException(failureResponse.ErrorMessage, orderResponse.Code)
                };
            }

            RaiseOnOrderCancelled(this, new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID));
        }
        catch (DefaultRestException ex)
        {
            stopwatch?.Stop();
            order.Ping = (uint)(stopwatch?.ElapsedMilliseconds ?? 0);

            var code = ex.ApiException?.Code;
            if (code is 40768 or 43001 or 43025 ||
                ex.ApiException?.Message is { } message &&
                message.Equals("notExistend", StringComparison.OrdinalIgnoreCase))
            {
                order.Status = OrderStatus.Cancelled;
                RaiseOnOrderCancelled(this,
                                      new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID)
                                      {
                                          OrderNotExist = true
                                      });
            }
            else
            {
                RaiseOnOrderCancelledError(this, order.ClientID);
            }

            ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order);
        }
        catch (Exception ex)
        {
            stopwatch?.Stop();
            order.Ping = (uint)(stopwatch?.ElapsedMilliseconds ?? 0);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, order, Exchange.Type, SymbolType,
                                           Owner.Settings.Title, ex);

            RaiseOnOrderCancelledError(this, order.ClientID);
        }
    }
    #endregion

    #region Trade methods

    /// <summary>
    /// Each fill becomes a Trade through the futures or spot mapper; other message types give null
    /// and are skipped. A fill for a known non-Market order that is not Filled and has no executed
    /// quantity yet is cached until UpdateOrderBySocket sees that order. Every other fill,
    /// including one whose order is unknown, is appended at once with the order's client id or an
    /// empty string. A NotSupportedException skips only that fill.
    /// </summary>
    protected void UpdateTradeBySocket(BitgetFillMessage[] tradesUpdate)
    {
        foreach (var tradeUpdate in tradesUpdate)
        {
            try
            {
                var trade = (tradeUpdate as BitgetFuturesFillMessage)?.ToTrade(Exchange) ??
                            (tradeUpdate as BitgetSpotFillMessage)?.ToTrade(Exchange);

                if (trade == null)
                    continue;

                var order = Owner.Account.GetOrder(tradeUpdate.OrderID);

                // The property pattern fails on null, so an unknown order goes to the else branch.
                if (order is { Status: not OrderStatus.Filled, ExecutedQuantity: 0, Type: not OrderType.Market })
                {
                    var existOrderID = tradeUpdate.OrderID;
                    // The first fill for an id starts a new list; later fills for it are appended
                    // to that list.
                    if (_tradeBySocketOrderIdCache.TryGetValue(existOrderID, out var cacheTrade))
                        cacheTrade.Add(trade);
                    else
                        _tradeBySocketOrderIdCache.TryAdd(existOrderID, [trade]);
                }
                else
                {
                    var clientOrderId =
                        order != null
                            ? order.ClientID
                            : string.Empty;

                    Owner.Account.Append(trade, tradeUpdate.OrderID, clientOrderId);
                    OnTradeBySocketUpdated(trade);

                    ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account,
                                                       GuidUtility.GenerateNotCryptoQualityGuid());
                }
            }
            catch (NotSupportedException)
            {
            }
        }
    }
    #endregion

    #region Order methods
    /// <summary>
    /// Each update is converted by the futures or spot mapper and appended to the account. Fills
    /// cached for its exchange order id are then appended with the order's client id, and the
    /// account is published. A Limit order reported Open or Cancelled flags one asset refresh after
    /// the loop. A NotSupportedException skips only that update.
    /// </summary>
    protected void UpdateOrderBySocket(BitgetOrderMessage[] ordersUpdate)
    {
        var needUpdateAssets = false;

        foreach (var orderUpdate in ordersUpdate)
        {
            try
            {
                var order = (orderUpdate as BitgetFuturesOrderMessage)?.ToOrder(Exchange) ??
                            (orderUpdate as BitgetSpotOrderMessage)?.ToOrder(Exchange);

                if (order == null)
                    continue;

                if (order is { Type: OrderType.Limit, Status: OrderStatus.Open or OrderStatus.Cancelled })
                    needUpdateAssets = true;

                Owner.Account.Append(order);

                if (_tradeBySocketOrderIdCache.TryRemove(order.ExchangeOrderID, out var tradeList))
                {
                    foreach (var trade in tradeList)
                    {
                        Owner.Account.Append(trade, order.ExchangeOrderID, order.ClientID);
                        OnTradeBySocketUpdated(trade);
                    }
                }

                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account,
                                                   GuidUtility.GenerateNotCryptoQualityGuid());
            }
            catch (NotSupportedException)
            {
            }
        }

        if (needUpdateAssets)
            UpdateAssetsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Called for every trade appended from the socket, whether appended directly or drained from
    /// the cache.
    /// </summary>
    protected virtual void OnTradeBySocketUpdated(Trade trade)
    {
    }

    /// <summary>
    /// Algo order updates go through the same path as plain order updates.
    /// </summary>
    protected void UpdateAlgoOrderBySocket(BitgetOrderMessage[] ordersUpdate)
    {
        UpdateOrderBySocket(ordersUpdate);
    }
    #endregion

    #region Error processing

    /// <summary>
    /// The owner argument is ignored here and in the next two helpers, which always send this. The
    /// error helpers use the owner argument, though every caller in this class passes this.
    /// </summary>
    protected void RaiseOnOrderPlaced(object owner, OrderPlacedEventArgs args) => _onOrderPlaced?.Invoke(this, args);

    protected void RaiseOnOrderCancelled(object owner, OrderCancelledEventArgs args) =>
        _onOrderCancelled?.Invoke(this, args);

    protected void RaiseOnOrdersCancelled(object owner, OrdersCancelledEventArgs args) =>
        _onOrdersCancelled?.Invoke(this, args);

    /// <summary>
    /// Only the client order id is known on an error, so the exchange id is null.
    /// </summary>
    protected void RaiseOnOrderPlacedError(object owner, string clientOrderID)
    {
        _onOrderPlacedError?.Invoke(owner, new OrderIdInfo(null, clientOrderID));
    }

    protected void RaiseOnOrderCancelledError(object owner, string clientOrderID)
    {
        _onOrderCancelledError?.Invoke(owner, new OrderIdInfo(null, clientOrderID));
    }

    /// <summary>
    /// Maps an exchange error code to a credential result, publishing a toast and logging with the
    /// API key masked. 30012 gives PassPhraseInvalid, 40037 APIKeyInvalid, and 40012
    /// APISecretInvalid, with the same notification as 40037. 40013 or 40092 give a restricted-area
    /// Invalid. A missing API exception is logged with code -1, and any other code is logged and
    /// reported Invalid.
    /// </summary>
    protected CredentialValidationResult ProcessRestConnectionException(DefaultRestException ex)
    {
        if (ex.ApiException == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, -1, ex);
            return new CredentialValidationResult
            (
                ExchangeCredentialValidationStatus.Invalid,
                AppNotification.ExchangeUnspecifiedError
            );
        }

        switch (ex.ApiException.Code)
        {
            case 30012:
            {
                var passphraseSettings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);

                ProgramCore.Notifier.Publish(AppNotification.ExchangeInvalidPassPhrase, passphraseSettings);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeInvalidPassPhrase,
                                               StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey), null);
                return new CredentialValidationResult
                (
                    ExchangeCredentialValidationStatus.PassPhraseInvalid,
                    AppNotification.ExchangeInvalidPassPhrase
                );
            }
            case 40037:
            {
                var apiKeySettings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);

                ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, apiKeySettings);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat,
                                               StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey), null);
                return new CredentialValidationResult
                (
                    ExchangeCredentialValidationStatus.APIKeyInvalid,
                    AppNotification.ExchangeAPIKeyInvalidFormat
                );
            }
            case 40012:
            {
                var apiKeySettings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);

                ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, apiKeySettings);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat,
                                               StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey), null);
                return new CredentialValidationResult
                (
                    ExchangeCredentialValidationStatus.APISecretInvalid,
                    AppNotification.ExchangeAPIKeyInvalidFormat
                );
            }
            case 40013:
            case 40092:
            {
                var restrictedSettings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);

                ProgramCore.Notifier.Publish(AppNotification.ExchangeRestrictedArea, restrictedSettings);
                ProgramCore.LogManager.Logging(AppNotification.ExchangeRestrictedArea);

                return new CredentialValidationResult
                (
                    ExchangeCredentialValidationStatus.Invalid,
                    AppNotification.ExchangeRestrictedArea
                );
            }
            default:
            {
                var errorCode = ex.ApiException?.Code ?? -1;
                ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, errorCode, ex);

                return new CredentialValidationResult
                (
                    ExchangeCredentialValidationStatus.Invalid,
                    AppNotification.ExchangeUnspecifiedError
                );
            }
        }
    }
    #endregion

    #region Leverage

    public virtual Task<bool> SetLeverageAsync(Symbol symbol, object leverage,
                                               CancellationTokenSource? cancellationTokenSource = null)
        => Task.FromResult(false);

    public virtual decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage) => null;

    public virtual Task<bool> LoadRiskTiersAsync(Symbol symbol,
                                                 CancellationTokenSource? cancellationTokenSource = null)
        => Task.FromResult(true);

    public virtual Task<bool> LoadCurrentLeverageAsync(Symbol symbol,
                                                       CancellationTokenSource? cancellationTokenSource = null)
        => Task.FromResult(true);

    #endregion

    #region Credential

    /// <summary>
    /// The Valid result at the end follows a successful IsValidAPIKeyByExchange. REST errors are
    /// mapped by ProcessRestConnectionException, and network and timeout errors by
    /// ISecureConnection.ProcessConnectionException. Anything else is logged and returned as
    /// Invalid with the exception text.
    /// </summary>
    public virtual async Task<CredentialValidationResult> IsValidAsync(
        ExchangeCredential credential, CancellationTokenSource cancellationToken)
    {
        try
        {
            // The key is checked against the account's own service only when it is not yet
            // validated, or when its ownership is unknown. For an owner of the Braroro type, a
            // non-null result is always reported as an invalid connection type, after the key has
            // been probed on the exchange.
            if (!Owner.Settings.IsValidated || Owner.Settings.IsKeyBelongsToAuthUser ==
                                            TradeApp.Models.TradingSystem.Enums.KeyBelongsToAuthUserEnum.Unknown)
            {
                var validationStatus = await BaseRootUserConnection.ValidateBraroroKeyAsync(Owner, cancellationToken)
                                                                   .ConfigureAwait(false);

                if (validationStatus != null)
                {
                    if (Owner.IsBraroro)
                    {
                        await IsValidAPIKeyByExchange().ConfigureAwait(false);

                        ProgramCore.Notifier.PublishToast(
                            AppNotification.ExchangeInvalidExchangeConnectionType);
                        ProgramCore.LogManager.Logging(
                            AppNotification.ExchangeInvalidExchangeConnectionType);

                        return new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid,
                                                              AppNotification
                                                                  .ExchangeInvalidExchangeConnectionType);
                    }

                    return validationStatus.Value;
                }

                // Marked validated only when the account check returned no result.
                Owner.Settings.IsValidated = true;
            }

            await IsValidAPIKeyByExchange().ConfigureAwait(false);
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid);
        }

        catch (DefaultRestException ex)
        {
            return ProcessRestConnectionException(ex);
        }
        catch (HttpRequestException ex)
        {
            return ISecureConnection.ProcessConnectionException(ex, Exchange.Proxy, false);
        }
        catch (TaskCanceledException ex)
        {
            return ISecureConnection.ProcessConnectionException(ex, Exchange.Proxy, false);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Owner.Type,
                                           SymbolType,
                                           Owner.Settings.Title, ex);
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid,
                                                  AppNotification.UnknownConnectionException,
                                                  ex.Message);
        }
    }
    #endregion

    #region Initialize / AccountData

    /// <summary>
    /// Builds a temporary REST service from the saved credentials instead of RestService, so it
    /// works before ConnectAsync. It refreshes SyncDateTime from the public time endpoint before
    /// signing. The signed spot account call is tried up to five times: codes 40004, 40008, 40009
    /// and 40010 are retried at once, and the fifth such failure is rethrown. Any other error is
    /// rethrown immediately. Callers learn of success only by the absence of an exception.
    /// </summary>
    protected async Task IsValidAPIKeyByExchange()
    {
        const int maxRetryAttempts = 5;

        var client = HttpUtility.Create(Handler, Exchange.Proxy, null);

        using var restService = new BitgetRestService(client,
                                                      BaseURL,
                                                      Owner.Settings.Credential.APIKey,
                                                      Owner.Settings.Credential.PassPhrase,
                                                      new BitgetSignatureService(
                                                          Owner.Settings.Credential.APISecret),
                                                      Exchange.Proxy != null);

        using (var timeTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(120)))
        {
            // Errors from this time request are not caught here and reach the caller.
            var serverTimeResponse = await restService.SendPublicAsync<BitgetRestResponse<BitgetServerTime>>(
                "/api/v2/public/time",
                HttpMethod.Get,
                timeTokenSource.Token).ConfigureAwait(false);

            if (serverTimeResponse.Data != null)
                SyncDateTime = new SyncDateTime(serverTimeResponse.Data.ServerTime, DateTime.UtcNow);
        }

        var currentAttempt = 0;

        while (currentAttempt < maxRetryAttempts)
        {
            try
            {
                using var linkedTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(120));

                var signedResponse =
                    await restService.SendSignedAsync<BitgetRestResponse<BitgetSpotAccountInfo>>(
                        "/api/v2/spot/account/info",
                        HttpMethod.Get, SyncDateTime,
                        45000,
                        linkedTokenSource.Token).ConfigureAwait(false);

                if (signedResponse == null)
                {
                    currentAttempt++;
                    await Task.Delay(500).ConfigureAwait(false);
                }

                // Ends the loop after any call that did not throw.
                currentAttempt = maxRetryAttempts;
            }

            catch (DefaultRestException ex)
            {
                if (ex.ApiException == null)
                    throw;

                currentAttempt++;

                if (ex.ApiException.Code is not (40004 or 40008 or 40009 or 40010) ||
                    currentAttempt == maxRetryAttempts)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Subclasses load their exchange data here; InitializeAccountAsync stops when it returns
    /// false.
    /// </summary>
    protected virtual Task<bool> InitializeExchangeDataAsync(CancellationTokenSource? cancellationTokenSource = null)
        => Task.FromResult(true);

    /// <summary>
    /// The default does nothing and reports success; UpdateOrderBySocket calls it after Limit order
    /// changes.
    /// </summary>
    public virtual Task<bool> UpdateAssetsAsync() => Task.FromResult(true);

    /// <summary>
    /// The counter grows by two per pass, so at most five requests are made. Each is preceded by a
    /// wait of 500 ms times the odd value: 0.5, 1.5, 2.5, 3.5 and 4.5 seconds. Cancellation is
    /// checked only before each pass. Failures are reported and the loop continues. Null is
    /// returned when the REST service is gone, the attempts run out or the token is cancelled.
    /// </summary>
    private async Task<BitgetSpotAccountInfo?> GetAccountInfoAsync(CancellationTokenSource? token = null)
    {
        var attempt = 0;

        while (!(token?.IsCancellationRequested ?? false) && attempt < 10)
        {
            attempt++;
            await Task.Delay(500 * attempt).ConfigureAwait(false);
            attempt++;

            if (RestService?.IsDisposed ?? true)
                return null;

            try
            {
                using var linkedTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(120));

                var responseMessage =
                    await RestService.SendSignedAsync<BitgetRestResponse<BitgetSpotAccountInfo>>(
                                         "/api/v2/spot/account/info",
                                         HttpMethod.Get, SyncDateTime, 45000,
                                         linkedTokenSource.Token)
                                     .ConfigureAwait(false);

                if (responseMessage != null)
                    return responseMessage.Data;
            }
            catch (DefaultRestException ex)
            {
                ex.ProcessException(ExchangeType, SymbolType, this, null, null, null, null);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, Owner.Type, SymbolType,
                                               Owner.Settings.Title, ex);
            }
        }

        return null;
    }

    /// <summary>
    /// Always null; this class generates no client order id.
    /// </summary>
    public string GenerateClientOrderID() => null;

    #region Subscription

    /// <summary>
    /// Only an active connection takes the full stop. The user is recorded as the cause and Status
    /// moves to Disconnecting, so socket status is ignored. The exchange lifecycle then detaches
    /// this connection, and the socket, leverage polling and REST service are shut down. Coming
    /// from Connected arms the force flag, so the final Disconnected also clears this type's
    /// account data. Other states only tear down the socket, first turning Disabled into
    /// Disconnected.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_disposed)
            return;

        switch (Status)
        {
            case ConnectionStatus.Connected or ConnectionStatus.Reconnecting or ConnectionStatus.Connecting:
                LastConnectionIssue = ConnectionIssueReason.User;
                Status              = ConnectionStatus.Disconnecting;

                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, SymbolType,
                                               Owner.Settings.Title, Owner.Type);

                Exchange.Lifecycle.Detach(this);

                await DisconnectSocketAsync().ConfigureAwait(false);
                await StopLeveragePollingAsync().ConfigureAwait(false);
                RestService?.Dispose();

                Status = ConnectionStatus.Disconnected;

                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, SymbolType,
                                               Owner.Settings.Title, Owner.Type);
                break;
            default:
                if (Status == ConnectionStatus.Disabled)
                    Status = ConnectionStatus.Disconnected;

                await DisconnectSocketAsync().ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Returns true without connecting when this symbol type is not enabled. Otherwise the REST and
    /// signing services are rebuilt from the saved credentials. Server time, permissions, the
    /// socket and the account are then set up in that order, with ready collecting each result. On
    /// success, Status becomes Connected here only if the owner's private socket is already marked
    /// Connected. Failure or an exception walks Status through Disconnecting to Disconnected.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_disposed)
            return false;

        if (!TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures && SymbolType == SymbolType.Future ||
            !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot    && SymbolType == SymbolType.Spot)
        {
            Status = ConnectionStatus.None;
            return true;
        }

        try
        {
            Status = ConnectionStatus.Connecting;

            var cancellationToken = cancellationTokenSource?.Token;

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, SymbolType,
                                           Owner.Settings.Title, Owner.Type);

            RestService?.Dispose();

            var client = HttpUtility.Create(Handler, Exchange.Proxy, null);

            RestService = new BitgetRestService(client,
                                                BaseURL,
                                                Owner.Settings.Credential.APIKey,
                                                Owner.Settings.Credential.PassPhrase,
                                                new BitgetSignatureService(
                                                    Owner.Settings.Credential.APISecret),
                                                Exchange.Proxy != null || Handler != null);
            SignatureService = new BitgetSignatureService(Owner.Settings.Credential.APISecret);

            // With an injected handler the method stops here, leaving Status at Connecting.
            if (Handler != null)
                return true;

            var serverTime = await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false);

            var ready = !serverTime.IsEmpty();

            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, ready);

            var semaphoreEntered = false;
            try
            {
                // semaphoreEntered guards the release, so a cancelled wait never releases a slot
                // it did not take.
                await _accountDataSyncToken.WaitAsync(cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
                semaphoreEntered = true;

                // Permissions are fetched only while unknown; once known they are reused on later
                // connects.
                if (Owner.Account.Permissions == TradingPermissionType.Unknown)
                {
                    var accountInfo = await GetAccountInfoAsync(cancellationTokenSource).ConfigureAwait(false);

                    Owner.Account.Permissions = accountInfo?.GetPermission() ?? TradingPermissionType.Unknown;
                }
            }
            finally
            {
                if (semaphoreEntered)
                    _accountDataSyncToken.Release();
            }

            // Unknown permissions, for example after GetAccountInfoAsync gave up, make the
            // connection fail.
            ready &= Owner.Account.Permissions != TradingPermissionType.Unknown;

            // A type the account has no permission for still connects, and AccountCanTrade marks
            // it as unable to trade.
            if (ready && !TradingPermissionExtension.HasPermission(Owner.Account.Permissions, SymbolType))
            {
                AccountCanTrade = false;

                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountCantTrade, SymbolType,
                                               Owner.Type, Owner.Settings.Title);
            }

            var userInitialized = ready;

            var socketConnected = await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);

            // The socket and account steps run even when ready is already false; the bitwise &
            // only combines results.
            ready = userInitialized & socketConnected;
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, ready);

            userInitialized = ready;

            var account = await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);

            ready = userInitialized & account;
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, ready);

            if (ready)
            {
                StartLeveragePolling();
                Exchange.Lifecycle.Attach(this);
                // Covers the case where every channel confirmation arrived before the account was
                // initialized, when UpdateSocketState could not set Connected.
                UpdateAccountCantTradeState();
                UpdateForcedState();
            }
            else
            {
                LastConnectionIssue = ConnectionIssueReason.ConnectionLost;
                // Two writes, so observers see both transitions through the setter.
                Status              = ConnectionStatus.Disconnecting;
                Status              = ConnectionStatus.Disconnected;

                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, Owner.Type, SymbolType,
                                               Owner.Settings.Title);
            }

            return ready;
        }
        catch (Exception ex)
        {
            LastConnectionIssue = ConnectionIssueReason.AppIssue;
            Status              = ConnectionStatus.Disconnecting;
            Status              = ConnectionStatus.Disconnected;

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, Owner.Type, SymbolType,
                                           Owner.Settings.Title, ex);
            return false;
        }
    }

    /// <summary>
    /// A new token source replaces and cancels any earlier one under the lock, so only the latest
    /// reinitialization keeps running; a move to Disconnected cancels it too.
    /// InitializeAccountAsync runs through PollyPolicies.ReInitializeAccountPipeline. On success
    /// the force flag is already cleared, so Connected is stored directly.
    /// </summary>
    private async Task ReinitializeAccountAsync()
    {
        CancellationToken cancellationToken;

        using (_subscriptionLocker.EnterScope())
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();

            cancellationToken = _cancellationTokenSource.Token;
        }

        bool ready;

        using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            ready = await PollyPolicies.ReInitializeAccountPipeline.ExecuteAsync(async t =>
            {
                t.ThrowIfCancellationRequested();
                return await InitializeAccountAsync(linkedTokenSource).ConfigureAwait(false);
            }, linkedTokenSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            ready = false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
            ready = false;
        }

        if (ready)
            Status = ConnectionStatus.Connected;
    }
    #endregion

    #endregion

    #region Leverage polling

    protected virtual void StartLeveragePolling()
    {
    }

    protected virtual Task StopLeveragePollingAsync() => Task.FromResult(true);

    #endregion

#region Subscription

/// <summary>
/// Acts only once the private socket is confirmed and the account initialized. Status becomes
/// Connected either way, and AccountCanTrade alone shows whether the account's permissions cover
/// this symbol type.
/// </summary>
private void UpdateAccountCantTradeState()
{
    if (((BitgetUserConnection)Owner).PrivateSocketStatus != PrivateSocketStatus.Connected)
        return;

    if (!_accountInitialized)
        return;

    if (TradingPermissionExtension.HasPermission(Owner.Account.Permissions, SymbolType))
    {
        AccountCanTrade = true;
        Status          = ConnectionStatus.Connected;
    }
    else
    {
        AccountCanTrade = false;
        Status          = ConnectionStatus.Connected;
    }
}

/// <summary>
/// Applies the same check to the sibling connection, because one socket's confirmation covers both
/// types. It is skipped when that type is not enabled, the sibling is not of this class, or its
/// account is not initialized.
/// </summary>
private void UpdateForcedState()
{
    if (((BitgetUserConnection)Owner).PrivateSocketStatus != PrivateSocketStatus.Connected)
        return;

    var symbolType = (SymbolType)(SymbolType == SymbolType.Future ? SymbolType.Spot : SymbolType.Future);

    if (symbolType == SymbolType.Future && !TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures ||
        symbolType == SymbolType.Spot   && !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot)
        return;

    if (Owner.GetUserConnection(symbolType) is not BitgetBaseUserConnection otherConnection)
        return;

    if (!otherConnection._accountInitialized)
        return;

    if (TradingPermissionExtension.HasPermission(Owner.Account.Permissions, symbolType))
    {
        otherConnection.AccountCanTrade = true;
        otherConnection.Status          = ConnectionStatus.Connected;
    }
    else
    {
        otherConnection.AccountCanTrade = false;
        otherConnection.Status          = ConnectionStatus.Connected;
    }
}

/// <summary>
/// Spot adds the SPOT channels, Futures the USDT and USDC futures channels, and All both; any other
/// permission value gives an empty subscribe list. All yields 4 + 5 + 5 = 14 entries, matching the
/// 14 names GetSubscriptionList returns.
/// </summary>
private BitgetSocketRequest CreateSubscriptionRequest(TradingPermissionType permission)
{
    var subscribeArgs = new List<Dictionary<string, string>>();

    if (permission == TradingPermissionType.Spot || permission == TradingPermissionType.All)
    {
        subscribeArgs.AddRange(GetSubscriptionsForType(BitgetSymbolType.SPOT));
    }

    if (permission == TradingPermissionType.Futures || permission == TradingPermissionType.All)
    {
        subscribeArgs.AddRange(GetSubscriptionsForType(BitgetSymbolType.USDT_FUTURES));
        subscribeArgs.AddRange(GetSubscriptionsForType(BitgetSymbolType.USDC_FUTURES));
    }

    return new BitgetSocketRequest("subscribe", subscribeArgs);
}

/// <summary>
/// Every type gets fill, orders, orders-algo and account. The first three are keyed by instId and
/// account by coin, all with the value default. The two futures types also get positions.
/// </summary>
private List<Dictionary<string, string>> GetSubscriptionsForType(BitgetSymbolType symbolType)
{
    var instType = symbolType.GetEnumMemberValue();
    var results  = new List<Dictionary<string, string>>();

    var fillSub = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "channel", "fill" },
        { "instId", "default" },
        { "instType", instType }
    };
    results.Add(fillSub);

    var ordersSub = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "channel", "orders" },
        { "instId", "default" },
        { "instType", instType }
    };
    results.Add(ordersSub);

    var ordersAlgoSub = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "channel", "orders-algo" },
        { "instId", "default" },
        { "instType", instType }
    };
    results.Add(ordersAlgoSub);

    var accountSub = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "channel", "account" },
        { "coin", "default" },
        { "instType", instType }
    };
    results.Add(accountSub);

    if (symbolType is BitgetSymbolType.USDT_FUTURES or BitgetSymbolType.USDC_FUTURES)
    {
        var positionsSub = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "channel", "positions" },
            { "instId", "default" },
            { "instType", instType }
        };
        results.Add(positionsSub);
    }

    return results;
}

/// <summary>
/// Must list the same channels CreateSubscriptionRequest subscribes for a given permission, since
/// confirmation waits for every name listed here.
/// </summary>
private List<string> GetSubscriptionList(TradingPermissionType permission)
{
    var requestTypes = new List<string>();

    if (permission == TradingPermissionType.Spot || permission == TradingPermissionType.All)
        requestTypes.AddRange(_spotSubscriptionList);

    if (permission == TradingPermissionType.Futures || permission == TradingPermissionType.All)
        requestTypes.AddRange(_futuresSubscriptionList);

    return requestTypes;
}
#endregion
}

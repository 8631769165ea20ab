/*
 * Keeps one authenticated account connection to the exchange for a single symbol type. It pairs a
 * signed REST service, used for orders, fees, permissions and server time, with a private
 * websocket that is authorized by a listen key. ConnectAsync runs its steps in a fixed order:
 * build the REST service, sync server time, load permissions and fee rates, open the socket, then
 * load account data, because signed calls carry the synced time and the socket URL needs the
 * listen key. The Status setter is the central state point: it publishes every change on the bus,
 * raises OnStatusChanged, and reloads account data after a lost connection comes back. Subclasses
 * supply endpoints, request bodies, socket topics and message parsing, and parsed socket updates
 * flow back through UpdateOrderBySocket and UpdateStopOrderBySocket into the owner's account.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.Serialization;
using JetBrains.Annotations;
using Newtonsoft.Json;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;
using Braroro.Utils;
namespace TradeApp.TradingSystem.Exchanges.Kucoin.Trading;

/// <summary>
/// Base for the spot and futures variants, told apart by SymbolType. IsSupportType accepts only
/// that one type, so each symbol type needs its own instance with its own REST service, socket and
/// fee rates.
/// </summary>
internal abstract class KucoinBaseUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable,
    ISecureConnection, IAuthorizable, IBusSender
{
    /// <summary>
    /// Optional injected HTTP handler. When it is set, ConnectAsync stops right after building the
    /// REST service, and ValidateCredentialAsync wraps this handler instead of creating a client.
    /// </summary>
    private readonly HttpMessageHandler? _handler;
    /// <summary>
    /// Guards every replacement, cancellation and disposal of _tokenSource. The Status setter,
    /// ReinitializeAccountAsync and DisposeAsync can each touch that source from different threads.
    /// </summary>
    private readonly Lock _initializeLock = new();
    /// <summary>
    /// Keep-alive interval passed to every ExchangeWebSocket this class creates.
    /// </summary>
    private readonly TimeSpan? _webSocketKeepAliveTime = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Maps the exchange ID of a stop order placed here to its client ID. FillExchangeOrderID reads
    /// it back when the stop order later arrives over the socket, because that update carries only
    /// the exchange ID. Keys are compared ordinally.
    /// </summary>
    private readonly Dictionary<string, string> _exchangeIDClientIDPair = new(StringComparer.Ordinal);
    /// <summary>
    /// One-slot semaphore shared by PlaceStopOrderInternalAsync and FillExchangeOrderID. A socket
    /// stop-order update cannot read the ID map while a stop placement is still waiting for its
    /// response, so the mapping that placement adds is already stored when the update is processed.
    /// </summary>
    private readonly SemaphoreSlim _orderRestThrottler = new(1, 1);

    private WebSocketState _webSocketState;
    private ExchangeWebSocket? _socket;
    private bool _isDisposed;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private bool _isRotten;
    /// <summary>
    /// Set when Status leaves Connected and cleared by InitializeAccountAsync. While it is set, a
    /// transition to Connected first reloads the account, and a transition to Disconnected clears
    /// the account data for this symbol type.
    /// </summary>
    private bool _accountIsRotten;
    /// <summary>
    /// Cancellation source for the background account reload started by ReinitializeAccountAsync.
    /// It is null when no reload is pending, and it is only touched under _initializeLock.
    /// </summary>
    private CancellationTokenSource? _tokenSource;
    private IListenKey? _listenKey;
    /// <summary>
    /// Flag that stops modification batches from overlapping. It is set and cleared by
    /// ModifyOrdersAsync.
    /// </summary>
    private bool _isModifyingOrdersInProgress;
    /// <summary>
    /// Taker and maker fee rates loaded by LoadFeeRateAsync. UpdateOrderBySocket multiplies trade
    /// value by one of them to set each trade's fee.
    /// </summary>
    private decimal _takerFeeRate;
    private decimal _makerFeeRate;

    private EventHandler<OrderPlacedEventArgs>? _onOrderPlaced;
    private EventHandler<EventArgs>? _onStatusChanged;
    private EventHandler<OrderIdInfo>? _onOrderPlacedError;
    private EventHandler<OrderCancelledEventArgs>? _onOrderCancelled;
    private EventHandler<OrderIdInfo>? _onOrderCancelledError;
    private EventHandler<OrdersCancelledEventArgs>? _onOrdersCancelled;

    /// <summary>
    /// Handler and _handler hold the same instance. The protected property exposes it to
    /// subclasses, and the private field is read inside this class.
    /// </summary>
    protected KucoinBaseUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
    {
        Owner = owner;
        Handler = handler;
        _handler = handler;
    }

    /// <summary>
    /// The events use explicit backing delegates so that the protected Raise helpers below can
    /// invoke them.
    /// </summary>
    public event EventHandler<OrderPlacedEventArgs>? OnOrderPlaced
    {
        add => _onOrderPlaced += value;
        remove => _onOrderPlaced -= value;
    }

    public event EventHandler<EventArgs>? OnStatusChanged
    {
        add => _onStatusChanged += value;
        remove => _onStatusChanged -= value;
    }

    public event EventHandler<OrderIdInfo>? OnOrderPlacedError
    {
        add => _onOrderPlacedError += value;
        remove => _onOrderPlacedError -= value;
    }

    public event EventHandler<OrderCancelledEventArgs>? OnOrderCancelled
    {
        add => _onOrderCancelled += value;
        remove => _onOrderCancelled -= value;
    }

    public event EventHandler<OrderIdInfo>? OnOrderCancelledError
    {
        add => _onOrderCancelledError += value;
        remove => _onOrderCancelledError -= value;
    }

    public event EventHandler<OrdersCancelledEventArgs>? OnOrdersCancelled
    {
        add => _onOrdersCancelled += value;
        remove => _onOrdersCancelled -= value;
    }

    public abstract SymbolType SymbolType { get; }

    [IgnoreDataMember]
    public ExchangeType ExchangeType => Owner.Type;

    /// <summary>
    /// Order of work for each real change: adjust the stale-account state, publish the new value on
    /// the bus, store it, then raise OnStatusChanged. Example: Connected to Reconnecting marks the
    /// account stale. A later Reconnecting to Connected starts ReinitializeAccountAsync and returns
    /// early, so Status stays Reconnecting. Once the reload succeeds, that method sets Connected
    /// again, and this time the fresh-connect branch runs because the stale flag is already
    /// cleared.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _status;
        protected set
        {
            // Repeating the current value is a no-op, so no bus message is sent and no event is
            // raised.
            if (value == _status)
            {
                return;
            }

            // Any move away from Connected, including Disconnecting during a user disconnect,
            // marks the account data as possibly out of date.
            if (_status == ConnectionStatus.Connected)
            {
                _accountIsRotten = true;
            }
            else if (_accountIsRotten)
            {
                if (value == ConnectionStatus.Disconnected)
                {
                    // A disconnect stops any pending account reload before the account data for
                    // this symbol type is cleared.
                    using (_initializeLock.EnterScope())
                    {
                        _tokenSource?.Cancel();
                    }

                    Owner.Account.ClearAccount(SymbolType);
                }

                if (value == ConnectionStatus.Connected)
                {
                    // Fire-and-forget reload. The early return keeps the old status until
                    // ReinitializeAccountAsync succeeds and sets Connected itself.
                    _ = ReinitializeAccountAsync();
                    return;

                }
            }
            else if (value == ConnectionStatus.Connected)
            {
                // Reaching Connected with up-to-date data makes any leftover reload unnecessary,
                // so it is cancelled and its source is released.
                using (_initializeLock.EnterScope())
                {
                    _tokenSource?.Cancel();
                    _tokenSource?.Dispose();
                    _tokenSource = null;
                }
            }

            // Published before _status changes, so anything handling the message synchronously
            // still reads the previous value through Status.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value, GuidUtility.GenerateNotCryptoQualityGuid());

            _status = value;
            _onStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ConnectionIssueReason? LastConnectionIssue { get; private set; }

    public SyncDateTime SyncDateTime { get; private set; }

    [IgnoreDataMember]
    public bool AccountCanTrade { get; private set; } = true;

    [IgnoreDataMember]
    public bool IsRotten
    {
        get => _isRotten;
        // Setting true reports ConnectionLost and moves to Reconnecting. Setting false clears the
        // reason and adopts the socket's status, or Disconnected when there is no socket. Either
        // path goes through the Status setter and its stale-account handling.
        set
        {
            if (_isRotten == value)
            {
                return;
            }

            _isRotten = value;

            LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
            Status = IsRotten ? ConnectionStatus.Reconnecting : _socket?.Status ?? ConnectionStatus.Disconnected;
        }
    }

    [IgnoreDataMember]
    public DateTime? BannedUntil { get; set; }

    [IgnoreDataMember]
    public bool IsActive => Status == ConnectionStatus.Connected;

    [IgnoreDataMember]
    protected KucoinRestService? RestService { get; private set; }

    [IgnoreDataMember]
    protected bool NeedRestartInitialize { get; set; }

    protected IExchangeUserConnection Owner { get; }
    protected HttpMessageHandler? Handler { get; }

    /// <summary>
    /// Looked up from the global exchange storage on every access, using the owner's exchange type.
    /// </summary>
    [IgnoreDataMember]
    protected IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

    /// <summary>
    /// Asks the account which kinds of open orders exist and cancels regular and stop orders with
    /// up to two requests run in parallel. If neither kind is present, no request is sent, WhenAll
    /// returns an empty array, and the result is true. Otherwise it is true only when every request
    /// succeeded.
    /// </summary>
    public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string? senderID)
    {
        List<Task<bool>> tasks = new(2);
        (bool canCancelOrders, bool canCancelStopOrders) = Owner.Account.CheckOpenOrdersState();
        if (canCancelOrders)
        {
            tasks.Add(CancelAllOrdersInternalAsync(symbol, CancelAllOrdersUrl, senderID));
        }

        if (canCancelStopOrders)
        {
            tasks.Add(CancelAllOrdersInternalAsync(symbol, CancelAllStopOrdersUrl, senderID));
        }

        bool[] results = await Task.WhenAll(tasks).ConfigureAwait(false);
        return results.All(x => x);
    }

    public bool IsSupportType(SymbolType type) => type == SymbolType;

    /// <summary>
    /// Market and Limit orders use the regular cancel endpoint, and the four stop-family types use
    /// the stop cancel endpoint. CancelOrderInternalAsync appends the order's exchange ID to
    /// whichever endpoint is chosen.
    /// </summary>
    public async Task CancelOrderAsync(Order order, string? senderID)
    {
        string uri = string.Empty;
        Dictionary<string, object?> query = GenerateCancelOrderQuery(order);
        switch (order.Type)
        {
            case OrderType.Market:
            case OrderType.Limit:
                uri = CancelOrderUri;
                break;
            case OrderType.StopLimit:
            case OrderType.StopMarket:
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                uri = CancelStopOrderUri;
                break;
        }

        await CancelOrderInternalAsync(order, uri, query, senderID).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false once disposed. Returns true without connecting when the exchange has this
    /// symbol type switched off, setting Status to None in that case.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_isDisposed)
        {
            return false;
        }

        if (SymbolType == SymbolType.Future && !TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures)
        {
            Status = ConnectionStatus.None;
            return true;
        }

        if (SymbolType == SymbolType.Spot && !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot)
        {
            Status = ConnectionStatus.None;
            return true;
        }

        try
        {
            // Connecting shields this connection from socket status events: SocketOnStatusChanged
            // ignores them until ConnectAsync sets the final state itself.
            Status = ConnectionStatus.Connecting;
            CancellationToken? cancellationToken = cancellationTokenSource?.Token;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, SymbolType,
                Owner.Settings.Title, Owner.Type);

            // A new REST service is built on every connect attempt, so updated credentials or
            // proxy settings take effect. The previous service is disposed first.
            RestService?.Dispose();
            HttpClient client = HttpUtility.Create(_handler, Exchange.Proxy);
            RestService = new(client,
                Owner.Settings.Credential.APIKey, Owner.Settings.Credential.PassPhrase, BaseURL, SymbolType,
                new KucoinSignatureService(Owner.Settings.Credential.APISecret), Exchange.Proxy is not null || _handler is not null);

            // With an injected handler, connecting ends here and returns true while Status is
            // still Connecting. Time sync, permissions, fees, socket and account loading are all
            // skipped.
            if (_handler is not null) { return true; }

            // Server time must be synced before any signed request, because later calls pass
            // SyncDateTime to SendSignedAsync. An empty result means the sync failed.
            SyncDateTime syncDateTime = await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false);
            bool isComplete = !syncDateTime.IsEmpty();
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isComplete);

            // Permissions are fetched only while they are Unknown, so a failed load is retried on
            // the next connect and a successful one is reused.
            if (Owner.Account.Permissions == TradingPermissionType.Unknown)
            {
                Owner.Account.Permissions = await LoadPermissionsAsync(cancellationTokenSource).ConfigureAwait(false);
            }

            // isComplete collects every step's outcome. A missing trading permission is only
            // logged and does not fail the connection, but AccountCanTrade records it.
            isComplete &= Owner.Account.Permissions != TradingPermissionType.Unknown;

            bool accountCanTrade = Owner.Account.Permissions.HasPermission(SymbolType);
            AccountCanTrade = accountCanTrade;
            if (isComplete && !accountCanTrade)
            {
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeAccountCantTrade, SymbolType,
                    Owner.Type, Owner.Settings.Title);
            }

            isComplete &= await LoadFeeRateAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isComplete);

            isComplete &= await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isComplete);

            isComplete &= await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(cancellationToken, isComplete);

            // On success, leverage polling starts before Status becomes Connected, and the
            // lifecycle attach happens after it. Any failed step is sent to the
            // ConnectionLostException handler below.
            if (isComplete)
            {
                StartLeveragePolling();
                Status = ConnectionStatus.Connected;
                Exchange.Lifecycle.Attach(this);
                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected, SymbolType,
                    Owner.Settings.Title, Owner.Type);
            }
            else
            {
                throw new ConnectionLostException();
            }

            return isComplete;
        }
        catch (OperationCanceledException)
        {
            // Every failure path releases the socket and listen key, records why, and passes
            // through Disconnecting before Disconnected, so listeners see both steps and the
            // Status setter can clear stale account data.
            await ReleaseSocketAndListenKeyAsync().ConfigureAwait(false);
            LastConnectionIssue = ConnectionIssueReason.User;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (ConnectionLostException)
        {
            await ReleaseSocketAndListenKeyAsync().ConfigureAwait(false);
            LastConnectionIssue = ConnectionIssueReason.ConnectionLost;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect,
                Owner.Type, SymbolType, Owner.Settings.Title);
            return false;
        }
        catch (Exception e)
        {
            await ReleaseSocketAndListenKeyAsync().ConfigureAwait(false);
            LastConnectionIssue = ConnectionIssueReason.AppIssue;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect,
                Owner.Type, SymbolType, Owner.Settings.Title, e);
            return false;
        }
    }

    /// <summary>
    /// Full teardown runs only when connected, reconnecting or connecting. In any other state the
    /// socket is disposed, and a Disabled status is reset to Disconnected.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_isDisposed) { return; }

        if (Status is ConnectionStatus.Connected or ConnectionStatus.Reconnecting or ConnectionStatus.Connecting)
        {
            LastConnectionIssue = ConnectionIssueReason.User;
            // Leaving Connected for Disconnecting marks the account stale. The final Disconnected
            // below then cancels any pending reload and clears this symbol type's account data.
            Status = ConnectionStatus.Disconnecting;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, SymbolType,
                Owner.Settings.Title, Owner.Type);

            Exchange.Lifecycle.Detach(this);
        }
        else
        {
            if (Status == ConnectionStatus.Disabled)
            {
                Status = ConnectionStatus.Disconnected;
            }

            await DisposeSocketAsync().ConfigureAwait(false);
            return;
        }

        await DisposeSocketAsync().ConfigureAwait(false);

        await StopLeveragePollingAsync().ConfigureAwait(false);

        // The expiry handler is detached and the key is removed from the authorizer, so a later
        // expiry cannot reconnect a socket that is gone.
        if (_listenKey is not null)
        {
            _listenKey.OnExpired -= ListenKeyOnOnExpired;
            Exchange.Authorizer.RemoveListenKey(this);
        }

        RestService?.Dispose();
        Status = ConnectionStatus.Disconnected;
        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, SymbolType,
            Owner.Settings.Title, Owner.Type);
    }

    /// <summary>
    /// Disconnects, cancels any pending account reload, and disposes the throttler. The _isDisposed
    /// flag set at the end makes later ConnectAsync calls return false and later Disconnect and
    /// Dispose calls do nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed) { return; }

        await DisconnectAsync().ConfigureAwait(false);

        using (_initializeLock.EnterScope())
        {
            _tokenSource?.Cancel();
            _tokenSource?.Dispose();
            _tokenSource = null;
        }

        GC.SuppressFinalize(this);
        _orderRestThrottler.Dispose();
        _isDisposed = true;
    }

    public string? GenerateClientOrderID() => null;

    /// <summary>
    /// Default implementation - subclasses that support leverage-based hard limits should override
    /// </summary>
    public virtual decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
    {
        return decimal.MinValue;
    }

    /// <summary>
    /// Calls the public timestamp endpoint with a 15-second timeout. It pairs the server time with
    /// the local UtcNow taken after the reply and caches the pair in SyncDateTime for signing.
    /// Without a usable REST service it returns the cached value. On failure it logs and returns
    /// default, which callers test with IsEmpty.
    /// </summary>
    public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService is null || RestService.IsDisposed) { return SyncDateTime; }

        try
        {
            long localTimestampBeforeRequest = TradingCore.GetFastUnixTimeMs();

            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));
            KucoinRestResponse<long> response = await RestService!
                .SendPublicAsync<KucoinRestResponse<long>>("/api/v1/timestamp", HttpMethod.Get, cts.Token)
                .ConfigureAwait(false);

            SyncDateTime = new(response.Data.ConvertNixDateTime(), DateTime.UtcNow);
            return SyncDateTime;
        }
        catch (DefaultRestException restException)
        {
            restException.ProcessException(Exchange.Type, SymbolType, busSender: null, null, null, null,
                null, out _);

            return default;
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed,
                Owner.Type, SymbolType, Owner.Settings.Title, e);
            return default;
        }
    }

    /// <summary>
    /// Loads subclass exchange data and stops with false if that fails. On success it publishes the
    /// account, restores saved account data, and clears the stale flag, which
    /// ReinitializeAccountAsync relies on so that its final Status change takes the fresh-connect
    /// branch.
    /// </summary>
    public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        bool isResponse = await InitializeExchangeDataAsync(cancellationTokenSource).ConfigureAwait(false);
        if (!isResponse) { return false; }

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        Owner.Account.RestoreAccountData(Owner, SymbolType);

        _accountIsRotten = false;
        ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);

        return true;
    }

    /// <summary>
    /// Replaces the reload source under the lock and cancels any earlier reload, so only the latest
    /// reload runs. A later Disconnected or fresh Connected in the Status setter cancels this one
    /// through the same source.
    /// </summary>
    private async Task ReinitializeAccountAsync()
    {
        CancellationToken cancellationToken;
        using (_initializeLock.EnterScope())
        {
            _tokenSource?.Cancel();
            _tokenSource?.Dispose();
            _tokenSource = new();
            cancellationToken = _tokenSource.Token;
        }

        bool isSucceeded = false;
        using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken token = cancellationTokenSource.Token;

        try
        {
            // Each attempt checks for cancellation first, then retries InitializeAccountAsync
            // through the shared retry pipeline. Cancellation is expected when a newer reload or a
            // disconnect takes over, and it is swallowed.
            isSucceeded = await PollyPolicies.ReInitializeAccountPipeline.ExecuteAsync(
                async t =>
                {
                    t.ThrowIfCancellationRequested();
                    return await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);
                },
                token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // ignore
            isSucceeded = false;
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, e);
            isSucceeded = false;
        }

        // Only a successful reload publishes Connected. A failed or cancelled one leaves Status at
        // the value it held when the reload began.
        if (isSucceeded)
        {
            Status = ConnectionStatus.Connected;
        }
    }

    /// <summary>
    /// An existing socket is reused as it is. Otherwise a listen key is obtained first, because the
    /// socket URL carries it as the token together with the owner's ID as the connection ID.
    /// </summary>
    public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_socket is not null) { return true; }

        bool isInitializationSucceed = await AuthorizeAsync().ConfigureAwait(false);
        if (!isInitializationSucceed) { return false; }

        if (_listenKey is null)
        {
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeListenKeyNotObtained, Owner.Type, SymbolType,
                Owner.Settings.Title);
            return false;
        }

        string url = $"{BaseSocketURL}?token={_listenKey.Key}&connectId={Owner.ID}";
        _socket = new(_webSocketKeepAliveTime, Exchange.Proxy, url);

        if (_socket == null) { return false; }

        _socket.OnMessageReceived += SocketOnMessageReceived;
        _socket.OnStatusChanged += SocketOnStatusChanged;
        _socket.OnReconnected += SocketOnReconnected;

        // The periodic ping and the private topic subscriptions are registered before
        // ConnectAsync, so they are part of the socket setup when it connects.
        PeriodicSocketSubscriptionArgs pingSubscription = GeneratePeriodicPingRequest();
        List<ISocketRequest> trades = GetPrivateTopicsSubscriptionRequests();

        _socket.AttachSubscriptionArgs(null, periodicSubscription: pingSubscription);
        foreach (var trade in trades)
        {
            _socket.Subscribe(trade);
        }

        bool isInitializeSucceed = await _socket.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);
        if (!isInitializeSucceed)
        {
            // A failed connect disposes the half-built socket, so the next call to this method
            // builds a new one instead of returning true for the broken one.
            await DisposeSocketAsync().ConfigureAwait(false);
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed, SymbolType,
                Owner.Type, _listenKey);
            return false;
        }

        return isInitializeSucceed;
    }

    /// <summary>
    /// Any key this connection already holds is removed from the authorizer before a new one is
    /// requested, so a repeated call leaves a single registered key. On success, OnExpired is
    /// hooked so the socket can follow key rotation.
    /// </summary>
    public async Task<bool> AuthorizeAsync()
    {
        ProgramCore.LogManager.Logging(AppNotification.ListenKeyAuthorizationStarted, Exchange.Type, SymbolType);

        if (_listenKey is not null)
        {
            Exchange.Authorizer.RemoveListenKey(this);
        }

        _listenKey = await Exchange.Authorizer.AuthorizeAsync(this).ConfigureAwait(false);
        if (_listenKey == null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ListenKeyAuthorizationFailed, Exchange.Type, SymbolType);
            return false;
        }

        _listenKey.OnExpired += ListenKeyOnOnExpired;
        ProgramCore.LogManager.Logging(AppNotification.ListenKeyAuthorizationAuthorized, Exchange.Type, SymbolType);

        return true;
    }

    public virtual Task<bool> LoadCurrentLeverageAsync(Symbol symbol,
        CancellationTokenSource? cancellationTokenSource = null)
        => Task.FromResult(true);

    public virtual Task<bool> LoadRiskTiersAsync(Symbol symbol,
        CancellationTokenSource? cancellationTokenSource = null)
        => Task.FromResult(true);

    public abstract Task CancelOrdersAsync(List<Order> orders, string? senderID);
    public abstract Task LoadTradesAsync(Symbol symbol);
    public abstract decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage);

    /// <summary>
    /// Pairs modified and original orders by index, so originalOrders needs at least as many items
    /// as modifiedOrders. A call that arrives while another batch is running is dropped, and its
    /// originals get their ModifyingStatus reset. Each modification starts 50 ms after the previous
    /// one, and all of them are awaited together. Example: three orders start at about 0, 50 and
    /// 100 ms.
    /// </summary>
    public async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders,
        string? senderID, Guid chainID)
    {
        if (_isModifyingOrdersInProgress)
        {
            originalOrders.ForEach(item => item.ModifyingStatus = OrderModifyingStatus.None);
            return;
        }

        _isModifyingOrdersInProgress = true;

        try
        {
            List<Task> tasks = new();
            for (int i = 0, count = modifiedOrders.Count; i < count; i++)
            {
                Order modifiedOrder = modifiedOrders[i];
                Order originalOrder = originalOrders[i];

                tasks.Add(ModifyOrderInternalAsync(modifiedOrder, originalOrder, senderID));
                await Task.Delay(50).ConfigureAwait(false);
            }

            if (tasks.Count != 0)
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
        }
        finally
        {
            _isModifyingOrdersInProgress = false;
        }
    }

    /// <summary>
    /// Measures the round trip of a server-time call in milliseconds and returns null when the sync
    /// came back empty. If no REST service is available, GetServerTimeAsync returns the cached
    /// value, so the result reflects that value instead of a request.
    /// </summary>
    public async Task<long?> PingAsync(bool isLoggable)
    {
        DateTime localTimestampBeforeRequest = DateTime.UtcNow;

        SyncDateTime syncDateTime = await GetServerTimeAsync().ConfigureAwait(false);
        DateTime localTimestampAfterResponse = DateTime.UtcNow;
        return syncDateTime.IsEmpty() ? null : (long)(localTimestampAfterResponse - localTimestampBeforeRequest).TotalMilliseconds;
    }

    /// <summary>
    /// The subclass builds the request body, which is serialized with Newtonsoft.Json. Market and
    /// Limit orders go to the regular endpoint, and stop-family orders go to the throttled stop
    /// endpoint.
    /// </summary>
    public async Task PlaceNewOrderAsync(Order order, string? senderID)
    {
        string jsonPayload = JsonConvert.SerializeObject(GeneratePlaceOrderQuery(order));
        switch (order.Type)
        {
            case OrderType.Market:
            case OrderType.Limit:
                await PlaceOrderInternalAsync(order, jsonPayload, senderID).ConfigureAwait(false);
                break;
            case OrderType.StopLimit:
            case OrderType.StopMarket:
            case OrderType.StopLoss:
            case OrderType.TakeProfit:
                await PlaceStopOrderInternalAsync(order, jsonPayload, senderID).ConfigureAwait(false);
                break;
        }
    }

    public bool IsSupportOrder(Order order) => true;

    public virtual Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null)
        => Task.FromResult(true);

    public async Task<bool> UpdateAssetsAsync()
    {
        await Task.CompletedTask.ConfigureAwait(false);
        return true;
    }

    public async Task<bool> PingListenKeyAsync(string? listenKey)
    {
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Requests the private socket token with a signed POST and a 120-second timeout. Returns null
    /// when the service is missing or disposed, when the response has no data, or when the request
    /// fails after logging.
    /// </summary>
    public async Task<string?> CreateListenKeyAsync()
    {
        if (RestService?.IsDisposed ?? true)
        {
            return null;
        }

        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(120));
            KucoinRestResponse<KucoinListenKey> response = await RestService
                .SendSignedAsync<KucoinRestResponse<KucoinListenKey>>("/api/v1/bullet-private",
                    HttpMethod.Post, SyncDateTime, 45000, cts.Token).ConfigureAwait(false);

            return response.Data?.ListenKey;
        }
        catch (DefaultRestException restException)
        {
            restException.ProcessException(ExchangeType, SymbolType, this, null, null, null,
                null);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCreateListenKeyFailed, Owner.Type, SymbolType,
                Owner.Settings.Title, e);
        }

        return null;
    }

    /// <summary>
    /// Validation performs real requests through ValidateCredentialAsync. API code 400004 is
    /// reported as an invalid passphrase and 400003 as an invalid API key format; each shows a
    /// toast and logs a masked key. Any other API code, or an error with no API part, maps to
    /// Invalid. Network errors and timeouts are handled by the shared connection-exception mapping.
    /// </summary>
    public async Task<CredentialValidationResult> IsValidAsync(
        [NotNull] ExchangeCredential credential,
        CancellationTokenSource? cancellationToken)
    {
        try
        {
            await ValidateCredentialAsync().ConfigureAwait(false);

            return new(ExchangeCredentialValidationStatus.Valid, null);
        }
        catch (DefaultRestException e)
        {
            if (e.ApiException == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, -1, e);
                return new(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeUnspecifiedError);
            }

            switch (e.ApiException.Code)
            {
                case 400004:
                {
                    NotificationSettings settings = new NotificationSettings(Core.Enums.NotificationType.Toast)
                        .WithExchange(Owner.Type);
                    ProgramCore.Notifier.Publish(AppNotification.ExchangeInvalidPassPhrase, settings);
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeInvalidPassPhrase,
                        StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));

                    return new(ExchangeCredentialValidationStatus.PassPhraseInvalid,
                        AppNotification.ExchangeInvalidPassPhrase);
                }
                case 400003:
                {
                    NotificationSettings settings = new NotificationSettings(Core.Enums.NotificationType.Toast)
                        .WithExchange(Owner.Type);
                    ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyInvalidFormat, settings);
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeAPIKeyInvalidFormat,
                        StringUtility.MaskApiKey(Owner.Settings.Credential.APIKey));
                    return new(ExchangeCredentialValidationStatus.APIKeyInvalid,
                        AppNotification.ExchangeAPIKeyInvalidFormat);
                }
                default:
                {
                    int code = e.ApiException?.Code ?? -1;

                    ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, code, e);
                    return new(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeUnspecifiedError);
                }
            }
        }
        catch (HttpRequestException e)
        {
            return ISecureConnection.ProcessConnectionException(e, Exchange.Proxy, false);
        }
        catch (TaskCanceledException e)
        {
            return ISecureConnection.ProcessConnectionException(e, Exchange.Proxy, false);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Owner.Type, SymbolType,
                Owner.Settings.Title, e);
            return new(ExchangeCredentialValidationStatus.Invalid, AppNotification.UnknownConnectionException,
                e.Message);
        }
    }

    protected void ThrowIfNeedRestartInitialize()
    {
        if (NeedRestartInitialize)
        {
            throw new RestartInitializeException();
        }
    }

    /// <summary>
    /// A null result from the loader becomes an InitializeException. After a non-null load, a
    /// pending restart request turns into a RestartInitializeException.
    /// </summary>
    protected async Task<T> LoadSafeAsync<T>(
        Func<CancellationTokenSource?, Task<T>> loadFunc,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        var result = await loadFunc(cancellationTokenSource).ConfigureAwait(false) ?? throw new InitializeException();
        ThrowIfNeedRestartInitialize();
        return result;
    }

    /// <summary>
    /// The placed and cancelled events always pass this connection as sender, whatever owner is
    /// given. The two error events below pass the owner argument.
    /// </summary>
    protected void RaiseOnOrderPlaced(object? owner, OrderPlacedEventArgs args)
        => _onOrderPlaced?.Invoke(this, args);

    protected void RaiseOnOrderCancelled(object? owner, OrderCancelledEventArgs args)
        => _onOrderCancelled?.Invoke(this, args);

    protected void RaiseOnOrdersCancelled(object? owner, OrdersCancelledEventArgs args)
        => _onOrdersCancelled?.Invoke(this, args);

    protected void RaiseOnOrderPlacedError(object? owner, string clientOrderID)
        => _onOrderPlacedError?.Invoke(owner, new(null, clientOrderID));

    protected void RaiseOnOrderCancelledError(object? owner, string clientOrderID)
        => _onOrderCancelledError?.Invoke(owner, new(null, clientOrderID));

    /// <summary>
    /// Appends the order to the account, then the trade together with the order IDs. The trade may
    /// be null. A trade's fee is its price times quantity, converted by the symbol's GetRealMoney
    /// and multiplied by the taker rate for Market or StopMarket orders and the maker rate
    /// otherwise. Example: price 100 and quantity 2 give GetRealMoney(200) times the rate. The
    /// updated account is published afterwards.
    /// </summary>
    protected void UpdateOrderBySocket(OrderUpdates? appOrder, string? orderId, string? clientOrderId)
    {
        if (appOrder is not null)
        {
            Owner.Account.Append(appOrder.Value.Order);

            if (appOrder.Value.Trade is not null)
            {
                Trade trade = appOrder.Value.Trade;
                decimal feeRate = appOrder.Value.Order.Type is OrderType.Market or OrderType.StopMarket
                    ? _takerFeeRate
                    : _makerFeeRate;
                trade.Fee = appOrder.Value.Order.Symbol.GetRealMoney(trade.Price * trade.Quantity) * feeRate;
            }

            Owner.Account.Append(appOrder.Value.Trade, orderId, clientOrderId);

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        }
    }

    /// <summary>
    /// Restores the client ID, and possibly the type, before appending, because a socket stop-order
    /// update identifies the order only by its exchange ID.
    /// </summary>
    protected void UpdateStopOrderBySocket(Order? appOrder)
    {
        if (appOrder is not null)
        {
            FillExchangeOrderID(ref appOrder);
            Owner.Account.Append(appOrder);

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
        }
    }

    [IgnoreDataMember]
    public abstract string BaseURL { get; }
    [IgnoreDataMember]
    public abstract string BaseSocketURL { get; }
    [IgnoreDataMember]
    protected abstract string PlaceOrderUri { get; }
    [IgnoreDataMember]
    protected abstract string PlaceStopOrderUri { get; }
    [IgnoreDataMember]
    protected abstract string CancelOrderUri { get; }
    [IgnoreDataMember]
    protected abstract string CancelStopOrderUri { get; }
    [IgnoreDataMember]
    protected abstract string CancelAllOrdersUrl { get; }
    [IgnoreDataMember]
    protected abstract string CancelAllStopOrdersUrl { get; }
    [IgnoreDataMember]
    protected abstract string GetFeeRateUri { get; }

    /// <summary>
    /// Builds the keep-alive message the socket sends on a schedule: a "ping" request serialized as
    /// UTF-16 JSON with SpanJson, with a timeout value of 15.
    /// </summary>
    private static PeriodicSocketSubscriptionArgs GeneratePeriodicPingRequest()
    {
        KucoinSocketRequest socketRequest = new("ping");
        string jsonRequest = SpanJson.JsonSerializer.Generic.Utf16.Serialize(socketRequest);
        return new(jsonRequest, timeout: 15);
    }

    protected virtual void StartLeveragePolling() { }
    protected virtual Task StopLeveragePollingAsync() => Task.CompletedTask;
    protected abstract List<ISocketRequest> GetPrivateTopicsSubscriptionRequests();
    protected abstract Task<bool> InitializeExchangeDataAsync(CancellationTokenSource? cancellationTokenSource = null);
    protected abstract void SocketOnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long receivedAtMs);

    protected abstract Dictionary<string, object?> GeneratePlaceOrderQuery(Order order);
    protected abstract Dictionary<string, object?> GenerateCancelOrderQuery(Order order);
    protected abstract Dictionary<string, object?> GenerateFeeRateQuery();

    protected abstract Task ModifyOrderInternalAsync(Order modifiedOrder, Order originalOrder, string? senderID);

    /// <summary>
    /// Sends a signed request for the key's permissions, with a 120-second limit linked to the
    /// caller's token. The permission list is checked, ignoring case, for the Spot and Future
    /// descriptions: both give All, one gives Spot or Futures, and neither gives Disabled. A
    /// missing service, empty data or any error gives Unknown, which makes ConnectAsync incomplete.
    /// </summary>
    private async Task<TradingPermissionType> LoadPermissionsAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService is null || RestService.IsDisposed) { return TradingPermissionType.Unknown; }

        try
        {
            using CancellationTokenSource localCancellationTokenSource = cancellationTokenSource is null
                ? new()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            localCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            KucoinRestResponse<KucoinApiKeyInfo> result = await RestService!
                .SendSignedAsyncPermission(SyncDateTime, 45000, localCancellationTokenSource.Token).ConfigureAwait(false);

            if (result.Data is null)
            {
                return TradingPermissionType.Unknown;
            }

            bool hasSpot =
                result.Data.Permissions.Contains(SymbolType.Spot.GetDescription(), StringComparison.OrdinalIgnoreCase);

            bool hasFutures =
                result.Data.Permissions.Contains(SymbolType.Future.GetDescription(), StringComparison.OrdinalIgnoreCase);

            if (hasSpot && hasFutures)
            {
                return TradingPermissionType.All;
            }

            if (hasFutures)
            {
                return TradingPermissionType.Futures;
            }

            if (hasSpot)
            {
                return TradingPermissionType.Spot;
            }

            return TradingPermissionType.Disabled;
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(ExchangeType, SymbolType, this, null, null, null,
                null, out _);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadPermissionsFailed,
                Owner.Type, SymbolType, Owner.Settings.Title, e);
        }

        return TradingPermissionType.Unknown;
    }

    /// <summary>
    /// Stores the request latency in order.Ping. A reply without data is turned into a
    /// DefaultRestException carrying the API code, so it is handled like any other API error.
    /// </summary>
    private async Task PlaceOrderInternalAsync(Order order, string jsonPayload, string? senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Kucoin.{SymbolType}.PlaceOrder");
            return;
        }

        Stopwatch? pingStopwatch = null;
        try
        {
            pingStopwatch = Stopwatch.StartNew();
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

            KucoinRestResponse<KucoinOrderResponse> response = await RestService.SendSignedAsync<KucoinRestResponse<KucoinOrderResponse>>(
                PlaceOrderUri, HttpMethod.Post, SyncDateTime, 45000, cts.Token, content: jsonPayload).ConfigureAwait(false);

            if (response.Data is null)
            {
                string message = response.Message ?? string.Empty;
                throw new DefaultRestException(message)
                {
                    ApiException = new DefaultApiException(message, response.Code),
                };
            }

            pingStopwatch.Stop();
            order.Ping = (uint)pingStopwatch.ElapsedMilliseconds;
            RaiseOnOrderPlaced(this, new(response.Data.OrderId, order.ClientID));
        }
        catch (DefaultRestException e)
        {
            // Every failure clears the position's closing flag and raises OnOrderPlacedError, so
            // the order is reported as not placed.
            pingStopwatch?.Stop();
            order.Ping = (uint)(pingStopwatch?.ElapsedMilliseconds ?? 0);

            if (order.Position is not null)
            {
                order.Position.IsClosing = false;
            }

            RaiseOnOrderPlacedError(this, order.ClientID);
            e.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, null);
        }
        catch (Exception e)
        {
            pingStopwatch?.Stop();
            order.Ping = (uint)(pingStopwatch?.ElapsedMilliseconds ?? 0);

            if (order.Position != null)
            {
                order.Position.IsClosing = false;
            }

            RaiseOnOrderPlacedError(this, order.ClientID);
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed,
                Exchange.Type, Owner.Settings.Title!, order, e);
        }
    }

    /// <summary>
    /// Same flow as PlaceOrderInternalAsync, but it holds the throttler for the whole request. The
    /// exchange-to-client ID pair is stored before OnOrderPlaced fires, so FillExchangeOrderID can
    /// find it. TryAdd keeps the first client ID if an exchange ID repeats.
    /// </summary>
    private async Task PlaceStopOrderInternalAsync(Order order, string jsonPayload, string? senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Kucoin.{SymbolType}.PlaceStopOrder");
            return;
        }

        await _orderRestThrottler.WaitAsync().ConfigureAwait(false);
        Stopwatch? pingStopwatch = null;
        try
        {
            pingStopwatch = Stopwatch.StartNew();
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

            KucoinRestResponse<KucoinOrderResponse> response = await RestService.SendSignedAsync<KucoinRestResponse<KucoinOrderResponse>>(
                PlaceStopOrderUri, HttpMethod.Post, SyncDateTime, 45000, cts.Token, content: jsonPayload).ConfigureAwait(false);

            if (response.Data is null)
            {
                string message = response.Message ?? string.Empty;
                throw new DefaultRestException(message)
                {
                    ApiException = new DefaultApiException(message, response.Code),
                };
            }

            pingStopwatch.Stop();
            order.Ping = (uint)pingStopwatch.ElapsedMilliseconds;
            _exchangeIDClientIDPair.TryAdd(response.Data.OrderId, order.ClientID);
            RaiseOnOrderPlaced(this, new(response.Data.OrderId, order.ClientID));
        }
        catch (DefaultRestException e)
        {
            pingStopwatch?.Stop();
            order.Ping = (uint)(pingStopwatch?.ElapsedMilliseconds ?? 0);

            if (order.Position is not null)
            {
                order.Position.IsClosing = false;
            }

            RaiseOnOrderPlacedError(this, order.ClientID);
            e.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, null);
        }
        catch (Exception e)
        {
            pingStopwatch?.Stop();
            order.Ping = (uint)(pingStopwatch?.ElapsedMilliseconds ?? 0);

            if (order.Position != null)
            {
                order.Position.IsClosing = false;
            }

            RaiseOnOrderPlacedError(this, order.ClientID);
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed,
                Exchange.Type, Owner.Settings.Title!, order, e);
        }
        finally
        {
            _orderRestThrottler.Release();
        }
    }

    /// <summary>
    /// Sends a signed DELETE to the endpoint followed by the order's exchange ID. Any non-null
    /// Message, even an empty one, is treated as an error.
    /// </summary>
    private async Task CancelOrderInternalAsync(Order order, string url,
        Dictionary<string, object?> query, string? senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Kucoin.{SymbolType}.CancelOrder");
            return;
        }

        Stopwatch pingStopwatch = Stopwatch.StartNew();
        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

            KucoinRestResponse response = await RestService.SendSignedAsync<KucoinRestResponse>(
                $"{url}{order.ExchangeOrderID}", HttpMethod.Delete, SyncDateTime, 45000, cts.Token, query)
                .ConfigureAwait(false);

            if (response.Message != null)
            {
                throw new DefaultRestException(response.Message)
                {
                    ApiException = new DefaultApiException(response.Message, response.Code)
                };
            }

            pingStopwatch.Stop();
            order.Ping = (uint)pingStopwatch.ElapsedMilliseconds;
            RaiseOnOrderCancelled(this, new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID));
        }
        catch (DefaultRestException e)
        {
            pingStopwatch.Stop();
            order.Ping = (uint)pingStopwatch.ElapsedMilliseconds;
            // Codes 100004 and 400100 mean the order is already gone on the exchange, so it is
            // reported as cancelled with OrderNotExist set instead of as a failure. The exception
            // is still passed to ProcessException.
            if (e.ApiException?.Code is 100004 or 400100)
            {
                order.Status = OrderStatus.Cancelled; // то что ордера уже не существует
                RaiseOnOrderCancelled(this,
                    new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID) { OrderNotExist = true });
            }
            else
            {
                RaiseOnOrderCancelledError(this, order.ClientID);
            }

            e.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, null);
        }
        catch (Exception e)
        {
            pingStopwatch.Stop();
            order.Ping = (uint)pingStopwatch.ElapsedMilliseconds;
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, order,
                Exchange.Type, SymbolType, Owner.Settings.Title, e);
            RaiseOnOrderCancelledError(this, order.ClientID);
        }
    }

    /// <summary>
    /// Cancels every order of one kind for the symbol. On success it raises OnOrdersCancelled with
    /// an empty list. It returns false when the service is unavailable, when the reply carries a
    /// non-blank message, or when the request throws.
    /// </summary>
    private async Task<bool> CancelAllOrdersInternalAsync(Symbol symbol, string url, string? senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Kucoin.{SymbolType}.CancelAllOrders");
            return false;
        }

        bool result = false;
        Dictionary<string, object?> query =
            new(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name }
            };

        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));

            KucoinRestResponse response = await RestService.SendSignedAsync<KucoinRestResponse>(
                url, HttpMethod.Delete, SyncDateTime, 45000, cts.Token, query).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(response.Message))
            {
                throw new DefaultRestException(response.Message)
                {
                    ApiException = new DefaultApiException(response.Message, response.Code)
                };
            }

            RaiseOnOrdersCancelled(this, new(symbol, []));

            result = true;
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(ExchangeType, SymbolType, this, senderID, symbol, null, null);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelAllOrdersFailed,
                Owner.Type, Owner.Settings.Title, symbol.Title, e);
        }

        return result;
    }

    /// <summary>
    /// Loads the taker and maker rates used for trade fees, with a 120-second limit linked to the
    /// caller's token. Reply data missing is raised as an API error. Any failure returns false and
    /// fails ConnectAsync, and previously loaded rates are kept.
    /// </summary>
    private async Task<bool> LoadFeeRateAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Kucoin.{SymbolType}.FeeRate");
            return false;
        }

        try
        {
            var query = GenerateFeeRateQuery();
            using CancellationTokenSource localTokenSource = cancellationTokenSource is null
                    ? new()
                    : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            localTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            var result = await RestService.SendSignedAsync<KucoinRestResponse<KucoinFeeRate>>(
                GetFeeRateUri, HttpMethod.Get, SyncDateTime, 45000, localTokenSource.Token, query).ConfigureAwait(false);

            if (result.Data != null)
            {
                _takerFeeRate = result.Data.TakerFeeRate;
                _makerFeeRate = result.Data.MakerFeeRate;
            }
            else
            {
                string message = result.Message ?? string.Empty;
                throw new DefaultRestException(message)
                {
                    ApiException = new DefaultApiException(message, result.Code),
                };
            }
        }
        catch (DefaultRestException e)
        {
            e.ProcessException(ExchangeType, SymbolType, this, null, null, null,
                null);

            return false;
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadFeeRatesFailed,
                Owner.Type, SymbolType, Owner.Settings.Title, e);

            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a throwaway REST service against the default spot URL and syncs server time into
    /// SyncDateTime. It then makes up to five signed account requests. Success ends the loop by
    /// setting attempt to 5. Credential errors, errors with no API part, and the fifth failure are
    /// rethrown. Example: two other API errors followed by a success make three calls.
    /// </summary>
    private async Task ValidateCredentialAsync()
    {
        // With an injected handler, the client is created with disposeHandler false, so disposing
        // the client does not dispose the shared handler.
        HttpClient client = Handler == null
            ? HttpUtility.SetupSecurityProtocol(Exchange.Proxy?.ConvertToHTTPProxy(), null)
            : new HttpClient(Handler, false);

        using KucoinRestService restService = new(client,
            Owner.Settings.Credential.APIKey, Owner.Settings.Credential.PassPhrase, KucoinConsts.DefaultSpotUrl, SymbolType,
            new KucoinSignatureService(Owner.Settings.Credential.APISecret), Exchange.Proxy is not null || _handler is not null);

        using (CancellationTokenSource cts = new(TimeSpan.FromSeconds(120)))
        {
            KucoinRestResponse<long> response = await restService
                .SendPublicAsync<KucoinRestResponse<long>>("/api/v1/timestamp", HttpMethod.Get, cts.Token)
                .ConfigureAwait(false);

            SyncDateTime = new(response.Data.ConvertNixDateTime(), DateTime.UtcNow);
        }

        int attempt = 0;
        while (attempt < 5)
        {
            try
            {
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(120));
                await restService.SendSignedAsync<KucoinRestResponse>("/api/v1/accounts", HttpMethod.Get,
                    SyncDateTime, 45000, cts.Token, KucoinConsts.LoadAccountQuery).ConfigureAwait(false);

                attempt = 5;
            }
            catch (DefaultRestException e)
            {
                attempt++;
                if (e.ApiException == null || e.ApiException.Code == 400004 || e.ApiException.Code == 400003 ||
                    attempt == 5)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Moves the expiry subscription from the old key to the new one, then reconnects the socket
    /// with a URL carrying the new token. Wait blocks the caller until that reconnect finishes.
    /// </summary>
    private void ListenKeyOnOnExpired(IListenKey old, IListenKey actual)
    {
        old.OnExpired -= ListenKeyOnOnExpired;
        _listenKey = actual;
        _listenKey.OnExpired += ListenKeyOnOnExpired;

        _socket?.ReconnectAsync(ConnectionIssueReason.ListenKeyExpired,
                $"{BaseSocketURL}?token={_listenKey.Key}&connectId={Owner.ID}")
            .Wait();
    }

    /// <summary>
    /// Socket status changes are ignored while this connection is Connecting or Disconnecting, so
    /// ConnectAsync and DisconnectAsync stay in control of those transitions. At other times Status
    /// and LastConnectionIssue mirror the socket.
    /// </summary>
    private void SocketOnStatusChanged(object? sender, EventArgs e)
    {
        ConnectionStatus status = Status;
        if (status is ConnectionStatus.Connecting or ConnectionStatus.Disconnecting) { return; }

        if (_socket == null) { return; }

        LastConnectionIssue = _socket.LastConnectionIssue;
        Status = _socket.Status;
    }

    private void SocketOnReconnected(ExchangeWebSocket socket)
    {
        LastConnectionIssue = socket.LastConnectionIssue;
    }

    /// <summary>
    /// The socket's events are detached before it is disposed, so no further status or message
    /// callbacks reach this connection.
    /// </summary>
    private async Task DisposeSocketAsync()
    {
        if (_socket is null) { return; }

        _socket!.OnMessageReceived -= SocketOnMessageReceived;
        _socket.OnStatusChanged -= SocketOnStatusChanged;
        _socket.OnReconnected -= SocketOnReconnected;
        await _socket.DisposeAsync().ConfigureAwait(false);

        _socket = null;
    }

    /// <summary>
    /// Also clears _listenKey after removing it from the authorizer, so a later AuthorizeAsync does
    /// not try to remove it again.
    /// </summary>
    private async Task ReleaseSocketAndListenKeyAsync()
    {
        await DisposeSocketAsync().ConfigureAwait(false);

        if (_listenKey is not null)
        {
            _listenKey.OnExpired -= ListenKeyOnOnExpired;
            Exchange.Authorizer.RemoveListenKey(this);
            _listenKey = null;
        }
    }

    /// <summary>
    /// Recovers the client ID of a socket stop-order update. A cancelled or filled order is matched
    /// against the account's orders by exchange ID. Any other order consumes its entry in the
    /// placement map. When a client ID is found, the order's type is taken from the matching
    /// strategic order, if there is one. The modifying status is always reset.
    /// </summary>
    private void FillExchangeOrderID(ref Order order)
    {
        // Takes the throttler synchronously, so this waits while a stop placement holds it, and
        // the placement's ID mapping is stored before the lookup runs.
        _orderRestThrottler.Wait();
        try
        {
            string? clientID = null;
            if (order.Status is OrderStatus.Cancelled or OrderStatus.Filled)
            {
                List<Order> localOrders = Owner.Account.GetOrders();
                string orderID = order.ExchangeOrderID;
                clientID = localOrders.Find(x =>
                    string.Equals(x.ExchangeOrderID, orderID, StringComparison.Ordinal))?.ClientID;
            }
            else if (_exchangeIDClientIDPair.TryGetValue(order.ExchangeOrderID, out clientID))
            {
                _ = _exchangeIDClientIDPair.Remove(order.ExchangeOrderID);
            }

            if (clientID is not null)
            {
                order.ClientID = clientID;
                Order? strategicOrder = TradingCore.TradingSystem.StrategicOrderHandler.GetStrategicOrderByID(clientID);
                if (strategicOrder is not null)
                {
                    order.Type = strategicOrder.Type;
                }
            }

            order.ModifyingStatus = OrderModifyingStatus.None;
        }
        finally
        {
            _ = _orderRestThrottler.Release();
        }
    }
}

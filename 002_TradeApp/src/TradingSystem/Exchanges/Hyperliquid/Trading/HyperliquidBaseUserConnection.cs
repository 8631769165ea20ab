/*
 * Connects one Hyperliquid account for one symbol type, futures or spot as chosen by the subclass,
 * and carries its order traffic. ConnectAsync builds a signed REST service, reads server time,
 * opens the user websocket and loads account data through the overridable
 * InitializeExchangeDataAsync. One websocket serves both symbol types of an owner: whichever
 * instance reaches InitializeSocketAsync first creates it, gated by the owner's
 * PrivateSocketStatus, and status changes, spot balances and the Connected switch are passed to
 * the sibling instance. Socket messages are routed by channel into Owner.Account and announced on
 * the bus, while place, cancel and modify calls post signed /exchange actions built by the static
 * query builders and report through events. The Status setter ties the lifecycle together: leaving
 * Connected marks the account for reset, a later Disconnected clears it, and a later Connected
 * first re-syncs over REST.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Input;
using SpanJson;
using Generic = SpanJson.JsonSerializer.Generic;
using SpanJsonResolvers = SpanJson.Resolvers;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Spot;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid.Trading;

/// <summary>
/// Provides a base implementation for Hyperliquid user connections.
/// </summary>
/// <param name="owner">Owner user connection.</param>
/// <param name="handler">Optional HTTP message handler.</param>
/// <remarks>
/// Initializes the Hyperliquid base user connection.
/// </remarks>
internal abstract class HyperliquidBaseUserConnection(
    IExchangeUserConnection owner,
    HttpMessageHandler? handler = null)
    : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IBusSender, ISecureConnection
{
    #region Events

    /// <summary>
    /// Outcome events for order traffic; the error events carry an OrderIdInfo whose exchange id is
    /// null when raised through the Raise helpers at the end of the class, so listeners have to
    /// match on the client id.
    /// </summary>
    public event EventHandler<OrderPlacedEventArgs>? OnOrderPlaced;
    public event EventHandler<EventArgs>? OnStatusChanged;
    public event EventHandler<OrderIdInfo>? OnOrderPlacedError;
    public event EventHandler<OrderCancelledEventArgs>? OnOrderCancelled;
    public event EventHandler<OrderIdInfo>? OnOrderCancelledError;
    public event EventHandler<OrdersCancelledEventArgs>? OnOrdersCancelled;

    #endregion

    #region Private members

    /// <summary>
    /// Guards only _connectToken; the Status setter, SyncWithREST and DisposeAsync cancel or
    /// replace that token under this lock.
    /// </summary>
    private readonly Lock _locker = new();

    /// <summary>
    /// Static request bodies shared by every instance, so they are only read; this one asks for the
    /// role behind the credentials in ValidateApiKeyAsync.
    /// </summary>
    private static readonly Dictionary<string, object> AccountRoleParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        { "type", "userRole" }
    };

    /// <summary>
    /// Body of the referral query sent by IsReferralUserAsync.
    /// </summary>
    private static readonly Dictionary<string, object> ReferrerParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        { "type", "referral" }
    };

    /// <summary>
    /// Base body for open order queries; LoadOpenOrdersAsync copies it per request before adding
    /// the dex name, so concurrent requests never touch this shared instance.
    /// </summary>
    private static readonly Dictionary<string, object> OpenOrdersParameters = new(StringComparer.Ordinal) { { "type", "frontendOpenOrders" } };

    /// <summary>
    /// Body used by LoadSymbolTradesAsync to load the account's fills over REST.
    /// </summary>
    private static readonly Dictionary<string, object> UserStreamSubscriptionParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        { "type", "userFills" }
    };

    /// <summary>
    /// Confirmation tracking and confirmation timer for the current socket; InitializeSocketAsync
    /// creates it and DeinitializeSocket disposes and nulls it, so readers copy or null-check it
    /// first.
    /// </summary>
    private WebSocketState? _socketUserStreamState;
    private bool _isDisposed;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    /// <summary>
    /// Set whenever the status leaves Connected; while set, the setter wipes account data on
    /// Disconnected and re-syncs over REST on Connected. InitializeAccountAsync clears it.
    /// </summary>
    private bool _accountNeedReset;
    /// <summary>
    /// Token source of the running SyncWithREST loop; cancelling it stops the loop between
    /// attempts.
    /// </summary>
    private CancellationTokenSource? _connectToken;
    /// <summary>
    /// True once account data has been loaded; socket status changes are ignored before that unless
    /// a reset is pending.
    /// </summary>
    private bool _accountInitialized;

    #endregion

    #region Internal and protected members

    /// <summary>
    /// Gets the symbol type.
    /// </summary>
    public abstract SymbolType SymbolType { get; }

    /// <summary>
    /// Gets the maximum purchasing power for the specified symbol.
    /// </summary>
    public abstract decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage);

    #endregion

    #region Properties

    [IgnoreDataMember]
    public ExchangeType ExchangeType => Owner.Type;
    public ConnectionStatus Status
    {
        get => _status;
        protected set
        {
            // A repeated value returns here, so no bus message and no OnStatusChanged go out for
            // it.
            if (value == _status)
                return;

            // Example: Connected to Reconnecting sets the reset flag; the later Reconnecting to
            // Connected then takes the branch below and re-syncs instead of switching at once.
            if (_status == ConnectionStatus.Connected)
                _accountNeedReset = true;
            else if (_accountNeedReset)
            {
                // Disconnected after a lost connection stops any resync in progress, wipes this
                // symbol type's account data and forces a full account load next time.
                if (value == ConnectionStatus.Disconnected)
                {
                    lock (_locker)
                    {
                        _connectToken?.Cancel();
                    }

                    Owner.Account.ClearAccount(SymbolType);
                    _accountInitialized = false;
                }

                // The status is not changed here. SyncWithREST reloads the account and assigns
                // Connected itself; by then InitializeAccountAsync has cleared the reset flag, so
                // that assignment takes the plain Connected branch. Until then listeners keep
                // seeing the old status.
                if (value == ConnectionStatus.Connected)
                {
                    _ = SyncWithREST().ConfigureAwait(false);
                    return;
                }
            }
            else if (value == ConnectionStatus.Connected)
            {
                // A plain transition to Connected wants no resync, so any leftover resync token is
                // cancelled, disposed and dropped.
                lock (_locker)
                {
                    _connectToken?.Cancel();
                    _connectToken?.Dispose();
                    _connectToken = null;
                }
            }
            
            // Order of effects: bus message carrying the new value, then the stored field, then
            // OnStatusChanged, whose handlers read the new Status.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value, GuidUtility.GenerateNotCryptoQualityGuid());
            _status = value;
            OnStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public ConnectionIssueReason? LastConnectionIssue { get; private set; }
    public global::TradeApp.Models.TradingSystem.SyncDateTime SyncDateTime { get; private set; }

    [IgnoreDataMember]
    public bool AccountCanTrade { get; private set; } = true;

    [IgnoreDataMember]
    public bool IsRotten
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;

            // True reports a lost connection as Reconnecting; false clears the issue and mirrors
            // the socket's status, or Disconnected with no socket. Both go through the Status
            // setter, so leaving Connected here also marks the account for reset.
            LastConnectionIssue = !IsRotten ? null : ConnectionIssueReason.ConnectionLost;
            Status = !IsRotten ? SocketUserStream?.Status ?? ConnectionStatus.Disconnected : ConnectionStatus.Reconnecting;
        }
    }

    [IgnoreDataMember]
    public string BaseURL => HyperliquidConsts.DefaultBaseRESTUrl;

    [IgnoreDataMember]
    public DateTime? BannedUntil { get; set; }

    /// <summary>
    /// Replaced on every ConnectAsync and disposed by DisconnectAsync; each request method checks
    /// IsDisposed before using it.
    /// </summary>
    [IgnoreDataMember]
    protected HyperliquidRestService? RestService { get; private set; }

    /// <summary>
    /// Raised by MarkInitializationOutdated when an order or fill update arrives during
    /// initialization; ThrowIfNeedRestartInitialize turns it into a RestartInitializeException.
    /// </summary>
    [IgnoreDataMember]
    protected bool NeedRestartInitialize { get; set; }
    protected bool IsInitializing { get; set; }
    protected IExchangeUserConnection Owner { get; } = owner;
    protected HttpMessageHandler? Handler { get; } = handler;
    /// <summary>
    /// Set only on the instance that created the shared socket; the sibling instance gets socket
    /// data through forwarding.
    /// </summary>
    protected ExchangeWebSocket? SocketUserStream { get; set; }
    protected TimeSpan? SocketUserStreamResponseTimeout => TimeSpan.FromSeconds(20);
    protected HashSet<Symbol> WaitedLeverages { get; set; } = [];
    /// <summary>
    /// Each name gets one subscribe request and one expected confirmation; GetSubscriptionRequests
    /// presizes its list for these four.
    /// </summary>
    protected List<string> RequiredUserChannels { get; } =
    [
        "clearinghouseState",
        "orderUpdates",
        "userFills",
        "spotState"
    ];

    /// <summary>
    /// Looked up in the exchange storage on every access.
    /// </summary>
    [IgnoreDataMember]
    protected IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

    /// <summary>
    /// USD price per asset name used to fill ValueInUsd; assets with no entry keep whatever the
    /// mapper set.
    /// </summary>
    protected Dictionary<string, decimal> AssetsMidsPrices { get; } = new(StringComparer.Ordinal);

    #endregion

    #region Interface methods

    /// <summary>
    /// Cancels all orders for the given symbol.
    /// </summary>
    public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string? senderID)
    {
        // Takes the open orders the trading system holds for this owner and symbol, not a fresh
        // list from the exchange.
        var openOrders = TradingCore.TradingSystem.GetOrders(Owner, symbol);

        await CancelOrdersAsync(openOrders, senderID).ConfigureAwait(false);

        // Raised with null and an empty list once the batch call returns, whatever the per-order
        // results; per-order outcomes come through OnOrderCancelled and OnOrderCancelledError, and
        // the method returns true in every case.
        OnOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(null, []));

        return true;
    }

    /// <summary>
    /// Cancels the specified order.
    /// </summary>
    public async Task CancelOrderAsync(Order order, string? senderID)
    {
        // Without a live REST service the call is logged and returns; no error event is raised for
        // the order.
        if ((RestService == null) || RestService.IsDisposed)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Hyperliquid.{SymbolType}.CancelOrder");

            return;
        }

        // Cleared so no stale round-trip time is seen while the request runs; every exit path
        // below sets it again from the stopwatch.
        order.Ping = null;

        Stopwatch? sw = null;
        try
        {
            var query = GenerateCancelOrderQuery(new List<Order> { order });

            sw = Stopwatch.StartNew();
            // The token cancels the request after 15 seconds; the 45000 argument is handed
            // separately to the REST service.
            using var cancelLifetime = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await RestService.SendSignedAsync<HyperliquidRestResponse<object>>("/exchange", HttpMethod.Post, SyncDateTime,
                45000, cancelLifetime.Token, query).ConfigureAwait(false);

            sw.Stop();

            order.Ping = (uint)sw.ElapsedMilliseconds;

            var responseData = response.Message?.ToString();

            // A top-level "err" becomes an exception so the catch below handles it like any other
            // API error.
            if (string.Equals(response.Status, "err", StringComparison.OrdinalIgnoreCase))
                throw new DefaultRestException(responseData) { ApiException = new DefaultApiException(responseData, -1) };

            // Each status is a plain string: "success" means cancelled, anything else is parsed as
            // a JSON object with an error field.
            var orderResponse = Generic.Utf16.Deserialize<HyperliquidResponseItem<string[]>>(responseData);

            foreach (var item in orderResponse.Data.Statuses)
            {
                if (item.Equals("success", StringComparison.OrdinalIgnoreCase))
                {
                    OnOrderCancelled?.Invoke(this,
                        new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID));

                    continue;
                }

                var singleOrderResponse = System.Text.Json.JsonSerializer.Deserialize<HyperliquidOrderResponse>(item);

                // An unparseable status or one with an error is thrown so the catch below raises
                // the error event.
                if ((singleOrderResponse == null) || !string.IsNullOrWhiteSpace(singleOrderResponse.Error))
                    throw new DefaultRestException(singleOrderResponse?.Error)
                    {
                        ApiException = new DefaultApiException(singleOrderResponse?.Error, -1)
                    };
            }
        }
        catch (DefaultRestException ex)
        {
            sw?.Stop();
            order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);

            // The exchange's reply that the order was never placed, already cancelled or filled is
            // taken as the order being gone: it is marked Cancelled and announced with
            // OrderNotExist instead of as an error.
            if ((ex.ApiException?.Message != null) && ex.ApiException.Message.Contains("Order was never placed, already canceled, or filled", StringComparison.Ordinal))
            {
                order.Status = OrderStatus.Cancelled;

                OnOrderCancelled?.Invoke(this,
                    new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID)
                    {
                        OrderNotExist = true
                    });
            }
            else
                RaiseOnOrderCancelledError(this, order.ClientID);

            // Resolves to the private instance method, which disconnects and clears the wallet on
            // "User or API Wallet" errors before passing the exception to the shared handler.
            this.ProcessException(ex, ExchangeType, SymbolType, this, senderID, order.Symbol, order);
        }
        catch (Exception e)
        {
            // Timeouts, network and parse failures only log and raise the error event; the order's
            // status is left unchanged.
            sw?.Stop();
            order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, order, Exchange.Type, SymbolType, Owner.Settings.Title, e);
            RaiseOnOrderCancelledError(this, order.ClientID);
        }
    }

    /// <summary>
    /// Cancels multiple orders.
    /// </summary>
    public async Task CancelOrdersAsync(List<Order> orders, string? senderID)
    {
        if ((RestService == null) || RestService.IsDisposed)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Hyperliquid.{SymbolType}.CancelOrders");

            return;
        }

        Stopwatch? sw = null;
        try
        {
            var query = GenerateCancelOrderQuery(orders);
            // The orders the request holds: those without a numeric exchange id are left out of it.
            var sentOrders = orders.FindAll(o => long.TryParse(o.ExchangeOrderID, CultureInfo.InvariantCulture, out _));

            sw = Stopwatch.StartNew();
            using var cancelLifetime = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await RestService.SendSignedAsync<HyperliquidRestResponse<object>>("/exchange", HttpMethod.Post, SyncDateTime,
                45000, cancelLifetime.Token, query).ConfigureAwait(false);

            // Measured once for the whole batch; every cancelled order gets the same round-trip
            // time.
            sw.Stop();

            var responseData = response.Message?.ToString();

            if (string.Equals(response.Status, "err", StringComparison.OrdinalIgnoreCase))
                throw new DefaultRestException(responseData) { ApiException = new DefaultApiException(responseData, -1) };

            var orderResponse = Generic.Utf16.Deserialize<HyperliquidResponseItem<string[]>>(responseData);

            // Statuses are matched to the sent orders by position; the nth status belongs to
            // sentOrders[n]. Reordering the request or the list breaks that match.
            var index = 0;

            foreach (var item in orderResponse.Data.Statuses)
            {
                if (item.Equals("success", StringComparison.OrdinalIgnoreCase))
                {
                    var order = sentOrders[index];
                    order.Ping = (uint)sw.ElapsedMilliseconds;

                    OnOrderCancelled?.Invoke(this,
                        new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID));
                }
                else
                {
                    // A non-success status that parses without an error raises nothing for that
                    // order.
                    var singleOrderResponse = System.Text.Json.JsonSerializer.Deserialize<HyperliquidOrderResponse>(item);

                    if ((singleOrderResponse == null) || !string.IsNullOrWhiteSpace(singleOrderResponse.Error))
                        RaiseOnOrderCancelledError(this, sentOrders[index].ClientID);
                }

                index++;
            }
        }
        catch (DefaultRestException ex)
        {
            sw?.Stop();

            // A failed request applies to every order passed in, including any without a numeric
            // id that were left out of the request.
            foreach (var order in orders)
            {
                order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);

                if ((ex.ApiException?.Message != null) && ex.ApiException.Message.Contains("Order was never placed, already canceled, or filled", StringComparison.Ordinal))
                {
                    order.Status = OrderStatus.Cancelled;

                    OnOrderCancelled?.Invoke(this,
                        new OrderCancelledEventArgs(order.ExchangeOrderID, order.ClientID)
                        {
                            OrderNotExist = true
                        });
                }
                else
                    RaiseOnOrderCancelledError(this, order.ClientID);

                this.ProcessException(ex, ExchangeType, SymbolType, this, senderID, order.Symbol, order);
            }
        }
        catch (Exception e)
        {
            sw?.Stop();

            foreach (var order in orders)
            {
                order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);

                ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, order, Exchange.Type, SymbolType, Owner.Settings.Title, e);
                RaiseOnOrderCancelledError(this, order.ClientID);
            }
        }
    }

    /// <summary>
    /// Establishes a connection with the exchange.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // A disposed connection refuses to connect and leaves the status untouched.
        if (_isDisposed)
            return await Task.FromResult(false);

        // When the exchange has this symbol type switched off, the status becomes None and the
        // call reports success without opening anything.
        if ((SymbolType == SymbolType.Future && !TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures) ||
            (SymbolType == SymbolType.Spot && !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot))
        {
            Status = ConnectionStatus.None;
            return await Task.FromResult(true);
        }

        try
        {
            Status = ConnectionStatus.Connecting;

            var token = cancellationTokenSource?.Token;

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnecting, SymbolType, Owner.Settings.Title, Owner.Type);

            // Each connect gets a new REST client; the previous service is disposed first.
            RestService?.Dispose();
            var client = HttpUtility.Create(handler, Exchange.Proxy, null);

            RestService =
                new HyperliquidRestService(client, BaseURL, Owner.Settings.Credential.PublicWallet, new HyperliquidSignatureService(Owner.Settings.Credential.APISecret, Exchange.Referer),
                    Exchange.Proxy != null || handler != null);

            // With a custom handler the connect ends here and returns true: no server time, socket
            // or account load runs, and the status stays Connecting.
            if (handler != null)
                return await Task.FromResult(true);

            // Stage results are joined with the non-short-circuit &, so each later stage still
            // runs after an earlier one returned false unless ThrowIfCancellationRequested throws;
            // a false end result reaches ConnectionLostException below.
            var status = await GetServerTimeAsync(cancellationTokenSource).ConfigureAwait(false);
            var serverTimeLoaded = !status.IsEmpty();
            BaseRootUserConnection.ThrowIfCancellationRequested(token, serverTimeLoaded);

            var socketLoaded = serverTimeLoaded & await InitializeSocketAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(token, socketLoaded);

            var accountInitialized = socketLoaded & await InitializeAccountAsync(cancellationTokenSource).ConfigureAwait(false);
            BaseRootUserConnection.ThrowIfCancellationRequested(token, accountInitialized);

            // ConnectSocketAccount sets Connected only if the socket confirmations have already
            // arrived; otherwise ConfirmSocketStateOnReceive does it when they do.
            // EnableConnection does the same for the sibling symbol type.
            if (accountInitialized)
            {
                Exchange.Lifecycle.Attach(this);

                ConnectSocketAccount();

                EnableConnection();

                UpdateGlobalDomConfig();
            }
            else
                throw new ConnectionLostException();

            return accountInitialized;
        }
        catch (OperationCanceledException)
        {
            // Each failure passes through Disconnecting and then Disconnected, so the Status
            // setter sees both steps; a pending reset flag makes the second one wipe the account.
            LastConnectionIssue = ConnectionIssueReason.User;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (ConnectionLostException)
        {
            LastConnectionIssue = ConnectionIssueReason.ConnectionLost;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, Owner.Type, SymbolType, Owner.Settings.Title);
            return false;
        }
        catch (Exception e)
        {
            LastConnectionIssue = ConnectionIssueReason.AppIssue;
            Status = ConnectionStatus.Disconnecting;
            Status = ConnectionStatus.Disconnected;
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeCantConnect, Owner.Type, SymbolType, Owner.Settings.Title, e);

            return false;
        }
    }

    /// <summary>
    /// Disconnects from the exchange.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_isDisposed)
            return;

        // Only a connected, reconnecting or connecting instance runs the full teardown; in other
        // states the socket is just released, with Disabled turned into Disconnected first.
        switch (Status)
        {
            case ConnectionStatus.Connected:
            case ConnectionStatus.Reconnecting:
            case ConnectionStatus.Connecting:
                break;

            default:
                if (Status == ConnectionStatus.Disabled)
                    Status = ConnectionStatus.Disconnected;

                await DeinitializeSocket().ConfigureAwait(false);
                return;
        }

        // Disconnecting from Connected sets the reset flag, so the Disconnected assignment below
        // wipes the account data and cancels any resync.
        LastConnectionIssue = ConnectionIssueReason.User;
        Status = ConnectionStatus.Disconnecting;

        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnecting, SymbolType, Owner.Settings.Title, Owner.Type);

        // Detached from the exchange lifecycle before the socket and REST service are released.
        Exchange.Lifecycle.Detach(this);

        await DeinitializeSocket().ConfigureAwait(false);

        RestService?.Dispose();

        Status = ConnectionStatus.Disconnected;

        UpdateGlobalDomConfig();

        ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeDisconnected, SymbolType, Owner.Settings.Title, Owner.Type);
    }

    /// <summary>
    /// Asynchronously releases resources used by the connection.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
            return;

        // Runs before _isDisposed is set, because DisconnectAsync returns at once on a disposed
        // instance.
        await DisconnectAsync().ConfigureAwait(false);

        lock (_locker)
        {
            _connectToken?.Cancel();
            _connectToken?.Dispose();
            _connectToken = null;
        }

        GC.SuppressFinalize(this);

        _isDisposed = true;
    }

    /// <summary>
    /// Generates a client order ID.
    /// </summary>
    public string GenerateClientOrderID() => GuidUtility.GenerateHexOrderID();

    /// <summary>
    /// Gets the maximum position for the given symbol and leverage.
    /// </summary>
    public virtual decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage) => decimal.MinValue;

    /// <summary>
    /// Loads server time asynchronously.
    /// </summary>
    public async Task<global::TradeApp.Models.TradingSystem.SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // No usable REST service yields the default value, which callers test with IsEmpty.
        if (RestService?.IsDisposed ?? true)
            return default;

        try
        {
            TradingCore.GetFastUnixTimeMs();

            // With no caller source a fresh, never-cancelled one is made, so only the REST service
            // itself bounds the request.
            using var cancellationTokenSrc = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            var result =
                await RestService.SendPublicAsync<HyperliquidServerTime>("/info", HttpMethod.Post, cancellationTokenSrc.Token, null, HyperliquidConsts.ExchangeStatusQuery).ConfigureAwait(false);

            // Pairs the exchange time with the local UTC time at receipt; every signed request is
            // given this value.
            SyncDateTime = new global::TradeApp.Models.TradingSystem.SyncDateTime(DateTimeUtility.ConvertNixDateTime(result.ServerTime), DateTime.UtcNow, 0);
        }
        catch (DefaultRestException e)
        {
            // API errors are handled and then fall through to return the previous SyncDateTime;
            // other failures return the default value.
            e.ProcessException(ExchangeType, SymbolType, this, null, null, null, null, out _);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Owner.Type, SymbolType, Owner.Settings.Title, e);
            return default;
        }

        return SyncDateTime;
    }

    /// <summary>
    /// Initializes account data asynchronously.
    /// </summary>
    public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // On success the account is announced on the bus, saved data for this symbol type is
        // restored, the reset flag is cleared and the account marked initialized. On failure all
        // of that is skipped, so SyncWithREST tries again.
        if (await InitializeExchangeDataAsync(cancellationTokenSource).ConfigureAwait(false))
        {
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());

            Owner.Account.RestoreAccountData(Owner, SymbolType);

            _accountNeedReset = false;
            _accountInitialized = true;

            ProgramCore.LogManager.CriticalErrorResolved(AppNotification.UserConnectionByTypeAccountCantTrade);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Initializes the websocket connection.
    /// </summary>
    public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // Owner must be a HyperliquidUserConnection; the cast throws otherwise.
        var conn = (HyperliquidUserConnection)Owner;

        // When the owner refuses to start another initialization, this returns true without
        // touching the socket.
        if (!conn.BeginSocketInitialization())
            return await Task.FromResult(true);

        try
        {
            // A socket already in progress or connected counts as success; the sibling symbol type
            // lands here and relies on the first instance's socket.
            if (conn.PrivateSocketStatus != PrivateSocketStatus.Disconnected)
                return await Task.FromResult(true);

            SocketUserStream = new ExchangeWebSocket(SocketUserStreamResponseTimeout, Exchange.Proxy, HyperliquidConsts.WebSocketUrl, true);

            // Marked InProgress before any subscription work so the sibling's call stops at the
            // check above.
            conn.PrivateSocketStatus = PrivateSocketStatus.InProgress;
            if (SocketUserStream == null)
            {
                conn.PrivateSocketStatus = PrivateSocketStatus.Disconnected;
                return false;
            }

            SocketUserStream.OnMessageReceived += SocketUserStream_OnMessageReceived;
            SocketUserStream.OnReconnected += SocketUserStream_OnReconnected;
            SocketUserStream.OnStatusChanged += SocketUserStream_OnStatusChanged;

            var subscriptionRequests = GetSubscriptionRequests();

            SocketUserStream.AttachSubscriptionArgs(null, HyperliquidMarketDataProviderHelper.GetPeriodicPingArgs());

            // Subscriptions are queued before ConnectAsync; their confirmations come back as
            // subscription channel messages handled in SocketUserStream_OnMessageReceived.
            foreach (var subscriptionRequest in subscriptionRequests)
            {
                SocketUserStream.Subscribe(subscriptionRequest);
            }

            // The timer starts disabled (-1, -1); UpdateSocketConnection arms it for 20 seconds
            // once the socket reports Connected, and ConfirmSocketStateOnReceive disarms it when
            // the channels are confirmed.
            _socketUserStreamState = new WebSocketState(RequiredUserChannels)
            {
                NeedAuthentication = false,
                ConfirmationTimer = new Timer(OnSocketConfirmationTimerElapsed, SocketUserStream, -1, -1)
            };

            var connectionResult = await SocketUserStream.ConnectAsync(cancellationTokenSource).ConfigureAwait(false);

            if (!connectionResult)
            {
                // Tearing down resets the owner's socket status to Disconnected, so a later
                // attempt can initialize again.
                await DeinitializeSocket().ConfigureAwait(false);

                ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed, SymbolType, Owner.Type, null);
                return false;
            }

            return connectionResult;
        }
        finally
        {
            // Always releases the owner's initialization gate, also when an exception escapes.
            conn.EndSocketInitialization();
        }
    }

    /// <summary>
    /// Checks if this connection supports the specified symbol type.
    /// </summary>
    public bool IsSupportType(SymbolType type) => SymbolType == type;

    /// <summary>
    /// Loads symbol's leverage info from exchange.
    /// </summary>
    public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null) => Task.FromResult(true);

    /// <summary>
    /// Loads symbol's bracket info from exchange.
    /// </summary>
    public Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null) => Task.FromResult(true);

    /// <summary>
    /// Loads trades for symbol.
    /// </summary>
    public async Task LoadTradesAsync(Symbol symbol)
    {
        // A null result means the load failed and was already logged; nothing is updated then.
        var trades = await LoadSymbolTradesAsync(symbol).ConfigureAwait(false);

        if (trades == null)
            return;

        var symbolsTrades = new Dictionary<Symbol, List<Trade>>();

        foreach (var dtrade in trades)
        {
            // Fills that the mapper cannot turn into a trade are dropped; the rest are grouped by
            // symbol and pushed with one UpdateDailyTrades call per symbol.
            var mtrade = HyperliquidTradeMapper.ToTrade(dtrade, Exchange);

            if (mtrade == null)
                continue;

            if (!symbolsTrades.TryGetValue(mtrade.Symbol, out var st))
            {
                st = [];
                symbolsTrades.Add(mtrade.Symbol, st);
            }

            st.Add(mtrade);
        }

        foreach (var symbolTric in symbolsTrades)
        {
            Owner.Account.UpdateDailyTrades(symbolTric.Key, symbolTric.Value);
        }
    }

    /// <summary>
    /// Modifies orders in a batch (if possible).
    /// </summary>
    public async Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string? senderID, Guid chainID)
    {
        if ((RestService == null) || RestService.IsDisposed)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Hyperliquid.{SymbolType}.ModifyOrders");

            return;
        }

        // Built outside the try, so an exception while building the query reaches the caller. Each
        // modify entry carries a fresh client id from GenerateOrderQuery.
        var query = GenerateModifyOrdersQuery(modifiedOrders);

        Stopwatch? sw = null;
        try
        {
            sw = Stopwatch.StartNew();
            using var cancelLifetime = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await RestService.SendSignedAsync<HyperliquidRestResponse<object>>("/exchange", HttpMethod.Post, SyncDateTime,
                45000, cancelLifetime.Token, query).ConfigureAwait(false);

            sw.Stop();

            var responseData = response.Message?.ToString();

            if (string.Equals(response.Status, "err", StringComparison.OrdinalIgnoreCase))
                throw new DefaultRestException(responseData) { ApiException = new DefaultApiException(responseData, -1) };

            var orderResponse = Generic.Utf16.Deserialize<HyperliquidResponseItem<HyperliquidOrderResponse[]>>(responseData);

            foreach (var item in orderResponse.Data.Statuses)
            {
                if (item == null || !string.IsNullOrWhiteSpace(item.Error))
                    throw new DefaultRestException(item?.Error) { ApiException = new DefaultApiException(item?.Error, -1) };

                // Resting and immediately filled results both report success; a status with
                // neither id raises no event.
                var orderResult = item.PlaceOrderIds ?? item.FilledOrderIds;

                if (orderResult != null)
                    OnOrderPlaced?.Invoke(this,
                        new OrderPlacedEventArgs(orderResult.OrderId.ToString(CultureInfo.InvariantCulture), orderResult.ClientOrderId));
            }
        }
        catch (DefaultRestException ex)
        {
            sw?.Stop();

            // Rollback matches originalOrders by position, so both lists must have the same length
            // and order; price, stop price, modifying status and the closing flag return to their
            // state before the modify.
            var index = 0;

            foreach (var order in modifiedOrders)
            {
                order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0u);
                order.ModifyingStatus = OrderModifyingStatus.None;
                order.Price = originalOrders[index].Price;
                order.StopPrice = originalOrders[index].StopPrice;

                if (order.Position != null)
                    order.Position.IsClosing = false;

                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                this.ProcessException(ex, ExchangeType, SymbolType, this, senderID, order.Symbol, order, query);

                index++;
            }
        }
        catch (Exception e)
        {
            sw?.Stop();

            var index = 0;

            foreach (var order in modifiedOrders)
            {
                order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);
                order.ModifyingStatus = OrderModifyingStatus.None;
                order.Price = originalOrders[index].Price;
                order.StopPrice = originalOrders[index].StopPrice;

                if (order.Position != null)
                    order.Position.IsClosing = false;

                OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));

                ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, order.ClientID, Owner.Type, SymbolType, Owner.Settings.Title, e);

                index++;
            }
        }
    }

    /// <summary>
    /// Sends ping message to server asynchronously. Persists the exchange's performance metrics.
    /// </summary>
    /// <param name="isLoggable">Determines whether to log the ping. Default is <see langword="true"/>.</param>
    /// <returns>Returns the ping received from the exchange in milliseconds or null for zero response</returns>
    public async Task<long?> PingAsync(bool isLoggable)
    {
        // Measures the wall-clock time of a whole server time request, local processing included.
        // Because an API error still returns the previous SyncDateTime, a ping value can be
        // reported after such an error.
        var sw = DateTime.UtcNow;

        var serverTime = await GetServerTimeAsync().ConfigureAwait(false);

        return serverTime.IsEmpty() ? null : (long)(DateTime.UtcNow - sw).TotalMilliseconds;
    }

    /// <summary>
    /// Places a new order.
    /// </summary>
    public async Task PlaceNewOrderAsync(Order order, string? senderID)
    {
        // The service is read once and used for the check and the send, so a reconnect replacing
        // RestService during the call does not switch services mid-request.
        var restService = RestService;

        if ((restService == null) || restService.IsDisposed)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Hyperliquid.{SymbolType}.PlaceOrder");

            return;
        }

        Stopwatch? sw = null;
        try
        {
            var query = GeneratePlaceOrderQuery(order, RestService?.Referer);

            sw = Stopwatch.StartNew();
            using var cancelLifetime = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await restService.SendSignedAsync<HyperliquidRestResponse<object>>("/exchange", HttpMethod.Post, SyncDateTime,
                45000, cancelLifetime.Token, query).ConfigureAwait(false);

            sw.Stop();

            order.Ping = (uint)sw.ElapsedMilliseconds;

            var responseData = response.Message?.ToString();

            if (string.Equals(response.Status, "err", StringComparison.Ordinal))
                throw new DefaultRestException(responseData) { ApiException = new DefaultApiException(responseData, -1) };

            var orderResponse = Generic.Utf16.Deserialize<HyperliquidResponseItem<HyperliquidOrderResponse[]>>(responseData);

            // Any status that is missing or has an error fails the whole call through the catch
            // below.
            foreach (var item in orderResponse.Data.Statuses)
            {
                if (item == null || !string.IsNullOrWhiteSpace(item.Error))
                    throw new DefaultRestException(item?.Error) { ApiException = new DefaultApiException(item?.Error, -1) };

                var orderResult = item.PlaceOrderIds ?? item.FilledOrderIds;

                if (orderResult != null)
                    OnOrderPlaced?.Invoke(this,
                        new OrderPlacedEventArgs(orderResult.OrderId.ToString(CultureInfo.InvariantCulture), orderResult.ClientOrderId));
            }
        }
        catch (DefaultRestException ex)
        {
            sw?.Stop();

            order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);

            // The position's closing flag is reset so a failed order does not leave it marked as
            // closing.
            if (order.Position != null)
                order.Position.IsClosing = false;

            RaiseOnOrderPlacedError(this, order.ClientID);

            this.ProcessException(ex, ExchangeType, SymbolType, this, senderID, order.Symbol, order);
        }
        catch (Exception e)
        {
            sw?.Stop();

            order.Ping = (uint)(sw?.ElapsedMilliseconds ?? 0);

            if (order.Position != null)
                order.Position.IsClosing = false;

            RaiseOnOrderPlacedError(this, order.ClientID);

            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, Exchange.Type, Owner.Settings.Title, order, e);
        }
    }

    /// <summary>
    /// Updates symbol's leverage on exchange.
    /// </summary>
    public virtual Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null) => Task.FromResult(true);

    /// <summary>
    /// Updates account assets and broadcasts update event.
    /// </summary>
    public virtual Task<bool> UpdateAssetsAsync() => Task.FromResult(true);

    /// <summary>
    /// Validates the connection credentials and the referral status of the account.
    /// </summary>
    public async Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential, CancellationTokenSource cancellationToken)
    {
        try
        {
            // A wallet-type connection is valid once a wallet address is set; no request is made.
            if (Owner.Settings.ConnectionType == UserConnectionType.Wallet)
            {
                return string.IsNullOrEmpty(Owner.Settings.Credential.PublicWallet)
                    ? new CredentialValidationResult(ExchangeCredentialValidationStatus.APIKeyInvalid, null, null)
                    : new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid, null, null);
            }

            var referralStatus = Owner.Settings.IsReferralUser;

            // The default value means the referral state was never checked; the result is stored
            // in the settings so later validations skip the query. A stored NotReferral returns at
            // once without any request.
            if (referralStatus == default(UserReferralStatus))
            {
                if (!await IsReferralUserAsync(cancellationToken).ConfigureAwait(false))
                {
                    Owner.Settings.IsReferralUser = UserReferralStatus.NotReferral;

                    return CreateNotReferralResult();
                }

                Owner.Settings.IsReferralUser = UserReferralStatus.IsReferral;
            }
            else if (referralStatus == UserReferralStatus.NotReferral)
                return CreateNotReferralResult();

            // Throws on an unknown role, which lands in the DefaultRestException catch and yields
            // Invalid.
            await ValidateApiKeyAsync().ConfigureAwait(false);

            Owner.Settings.IsValidated = true;

            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Valid, null, null);
        }
        catch (DefaultRestException e)
        {
            var code = e.ApiException?.Code ?? -1;

            ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, code, e);

            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ExchangeUnspecifiedError, null);
        }
        catch (HttpRequestException e)
        {
            // Network failures and timeouts are turned into a result by the shared handler, which
            // gets the exchange proxy.
            return ISecureConnection.ProcessConnectionException(e, Exchange.Proxy, false);
        }
        catch (TaskCanceledException e)
        {
            return ISecureConnection.ProcessConnectionException(e, Exchange.Proxy, false);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.AppAuthUnknownException, Owner.Type, SymbolType, Owner.Settings.Title, e);

            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.UnknownConnectionException, e.Message);
        }
    }

    /// <summary>
    /// Checks if the order type is supported by the exchange.
    /// </summary>
    public bool IsSupportOrder(Order order) =>
        order.Type is OrderType.Limit or OrderType.Market or OrderType.TriggerLimit or OrderType.TriggerMarket;

    #endregion

    #region Private methods

    /// <summary>
    /// Parse or handling failures are logged with the raw message text and swallowed, so one bad
    /// message does not reach the socket's callback loop.
    /// </summary>
    private void SocketUserStream_OnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> message, long responseTime)
    {
        try
        {
            var type = HyperliquidMarketDataProviderHelper.ExtractChannelName(message);

            // Subscription acknowledgements: an accepted subscribe records its channel and may
            // complete the connection; anything else counts as a rejection.
            if (type.SequenceEqual(HyperliquidConsts.SubscriptionChannelBytes))
            {
                var method = BinaryPrimitivesUtility.ExtractKeyValueString(HyperliquidConsts.MethodKey, message);

                if (method.SequenceEqual(HyperliquidConsts.MethodSubscribeBytes))
                {
                    var channel = BinaryPrimitivesUtility.ExtractKeyValueString(HyperliquidConsts.TypeKey, message);
                    _socketUserStreamState?.ConfirmedChannels.Add(Encoding.UTF8.GetString(channel));
                    ConfirmSocketStateOnReceive();
                }
                else
                {
                    // A rejection clears all confirmations and runs the timer handler immediately,
                    // which resubscribes or gives up and reconnects the owner.
                    ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionRejected, ExchangeType, Encoding.UTF8.GetString(message));

                    _socketUserStreamState?.ResetSocketState();
                    OnSocketConfirmationTimerElapsed(SocketUserStream);
                }

                return;
            }

            if (type.SequenceEqual(HyperliquidConsts.AccountInfoChannelBytes))
            {
                var accountInfoMessage = Generic.Utf8.Deserialize<HyperliquidSocketMessage<HyperliquidAccountInfoMessage>>(message);
                UpdateFuturesAccount(accountInfoMessage.Data.AccountInfo);
            }
            else if (type.SequenceEqual(HyperliquidConsts.OrderUpdatesChannelBytes))
            {
                // An order update during initialization flags a restart for both symbol types,
                // since the data being loaded may already be stale.
                MarkInitializationOutdated();
                var barGraphMessage = Generic.Utf8.Deserialize<HyperliquidSocketMessage<HyperliquidOrderMessage[]>>(message);
                UpdateOrders(barGraphMessage.Data);
            }
            else if (type.SequenceEqual(HyperliquidConsts.UserTradeChannelBytes))
            {
                var userTradesMessage = Generic.Utf8.Deserialize<HyperliquidSocketMessage<HyperliquidFillsMessage>>(message);

                // Snapshots neither mark initialization outdated nor reach the account;
                // UpdateUserTrades skips them as well.
                if (!userTradesMessage.Data.IsSnapshot)
                    MarkInitializationOutdated();

                UpdateUserTrades(userTradesMessage.Data);
            }
            else if (type.SequenceEqual(HyperliquidConsts.SpotAccountInfoChannelBytes))
            {
                var accountInfoMessage = Generic.Utf8.Deserialize<HyperliquidSocketMessage<HyperliquidSpotAccountInfo>>(message);

                // Spot state arrives on the shared socket; a futures instance forwards it to the
                // spot instance, and nothing happens when no spot connection exists.
                if (SymbolType == SymbolType.Spot)
                    UpdateSpotAccount(accountInfoMessage.Data.State);
                else
                {
                    var user = Owner.GetUserConnection(SymbolType.Spot) as HyperliquidBaseUserConnection;

                    user?.UpdateSpotAccount(accountInfoMessage.Data.State);
                }
            }
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(message), e);
        }
    }

    private void UpdateFuturesAccount(HyperliquidAccountInfo balances)
    {
        // The futures account maps to a single asset that is appended on its own.
        var asset = HyperliquidAccountMapper.ToAsset(balances);

        if (AssetsMidsPrices.TryGetValue(asset.Name, out var priceInUsd))
            asset.ValueInUsd = priceInUsd;

        Owner.Account.Append(new[] { asset });

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    private void UpdateSpotAccount(HyperliquidBalances balances)
    {
        var assets = new List<Asset>();

        // One asset per spot balance, appended together in one call.
        foreach (var spotBalance in balances.Balances)
        {
            var asset = HyperliquidAccountMapper.ToAsset(spotBalance);

            if (AssetsMidsPrices.TryGetValue(asset.Name, out var priceInUsd))
                asset.ValueInUsd = priceInUsd;

            assets.Add(asset);
        }

        Owner.Account.Append(assets);

        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    private void UpdateOrders(HyperliquidOrderMessage[] orders)
    {
        foreach (var order in orders)
        {
            // The mapper is tried as futures first and then as spot; an order that maps to neither
            // is skipped.
            var internalOrder = HyperliquidOrderMapper.ToOrder(order, Exchange, SymbolType.Future);

            if (internalOrder == null)
            {
                internalOrder = HyperliquidOrderMapper.ToOrder(order, Exchange, SymbolType.Spot);

                if(internalOrder == null)
                    continue;
            }

            Owner.Account.Append(internalOrder);
        }

        // Sent once per message, even when no order was appended.
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
    }

    private void UpdateUserTrades(HyperliquidFillsMessage message)
    {
        if (message.IsSnapshot)
            return;

        foreach (var userTrade in message.Fills)
        {
            var internalTrade = HyperliquidTradeMapper.ToTrade(userTrade, Exchange);

            if (internalTrade != null)
            {
                // Each appended trade gets its own bus message, keyed by fill id and client order
                // id.
                Owner.Account.Append(internalTrade, userTrade.Id.ToString(CultureInfo.InvariantCulture), userTrade.ClientOrderId);

                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, Owner.Account, GuidUtility.GenerateNotCryptoQualityGuid());
            }
        }
    }

    private void MarkInitializationOutdated()
    {
        // Assigning IsInitializing sets the flag only during an initialization and clears it
        // otherwise; the sibling is updated too because both are fed by the same socket.
        NeedRestartInitialize = IsInitializing;

        var symbolType = SymbolType == SymbolType.Future ? SymbolType.Spot : SymbolType.Future;
        var interconnectedUser = Owner.GetUserConnection(symbolType) as HyperliquidBaseUserConnection;

        if (interconnectedUser == null)
            return;

        interconnectedUser.NeedRestartInitialize = interconnectedUser.IsInitializing;
    }

    private List<ISocketRequest> GetSubscriptionRequests()
    {
        // One subscribe request per required channel, each addressed to the account's public
        // wallet.
        var requests = new List<ISocketRequest>(4);

        foreach (var channel in RequiredUserChannels)
        {
            var subscriptionParams = new HyperliquidSocketSubscriptionParams { Channel = channel, UserId = Owner.Settings.Credential.PublicWallet };
            requests.Add(new HyperliquidSocketRequest("subscribe", subscriptionParams));
        }

        return requests;
    }

    private async Task DeinitializeSocket()
    {
        // Handlers are detached before disposal, so events raised while the socket closes no
        // longer reach this instance.
        if (SocketUserStream != null)
        {
            SocketUserStream.OnMessageReceived -= SocketUserStream_OnMessageReceived;
            SocketUserStream.OnStatusChanged -= SocketUserStream_OnStatusChanged;
            SocketUserStream.OnReconnected -= SocketUserStream_OnReconnected;
            await SocketUserStream.DisposeAsync().ConfigureAwait(false);
            SocketUserStream = null;
        }

        // Disposing the state also releases its confirmation timer; the owner's socket status goes
        // back to Disconnected so a new initialization can run.
        _socketUserStreamState?.ResetSocketState();
        _socketUserStreamState?.Dispose();
        _socketUserStreamState = null;
        ((HyperliquidUserConnection)Owner).PrivateSocketStatus = PrivateSocketStatus.Disconnected;
    }

    private void SocketUserStream_OnStatusChanged(object? sender, EventArgs args)
    {
        if (sender is not ExchangeWebSocket socket)
            return;

        // The change reaches the sibling symbol type only when this instance accepted it and the
        // sibling's type is enabled on the exchange.
        if (!UpdateSocketConnection(socket))
            return;

        var symbolType = SymbolType == SymbolType.Future ? SymbolType.Spot : SymbolType.Future;
        if ((symbolType == SymbolType.Future && !TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures) ||
            (symbolType == SymbolType.Spot && !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot))
            return;

        var interconnectedUser = Owner.GetUserConnection(symbolType) as HyperliquidBaseUserConnection;
        interconnectedUser!.UpdateSocketConnection(socket);
    }

    private bool UpdateSocketConnection(ExchangeWebSocket socket)
    {
        // Without confirmation state, as on a sibling that did not create the socket, the socket's
        // status is copied directly.
        if (_socketUserStreamState == null)
            return UpdateSocketStatus(socket);

        // A connected socket does not switch Status here; it arms a one-shot 20-second
        // confirmation timer, and Connected follows once the subscriptions are confirmed.
        if (socket.Status == ConnectionStatus.Connected)
        {
            if ((_socketUserStreamState != null) && !_socketUserStreamState.IsDisposed)
                _ = _socketUserStreamState?.ConfirmationTimer?.Change(TimeSpan.FromSeconds(20), Timeout.InfiniteTimeSpan);
            return true;
        }

        return UpdateSocketStatus(socket, true);
    }

    private bool UpdateSocketStatus(ExchangeWebSocket socket, bool needResetState = false)
    {
        // While ConnectAsync or DisconnectAsync are driving the status, or the connection is
        // disabled, socket changes are ignored.
        switch (Status)
        {
            case ConnectionStatus.Connecting:
            case ConnectionStatus.Disconnecting:
            case ConnectionStatus.Disabled:
                return false;
        }
        
        // Before the first account load, with no reset pending, socket changes are ignored as
        // well.
        if (!_accountInitialized && !_accountNeedReset)
            return false;

        // After a drop the confirmations are cleared, so the resent subscriptions must be
        // confirmed again.
        if (needResetState)
            _socketUserStreamState?.ResetSocketState();

        Status = socket.Status;
        LastConnectionIssue = socket.LastConnectionIssue;
        return true;
    }

    /// <summary>
    /// Timer callback, also called directly on a rejection; it acts only while connecting or
    /// reconnecting and does nothing once every required channel is confirmed.
    /// </summary>
    private async void OnSocketConfirmationTimerElapsed(object? state)
    {
        var socketState = _socketUserStreamState;

        if ((state is not ExchangeWebSocket) || socketState == null)
            return;

        switch (Status)
        {
            case ConnectionStatus.Connecting:
            case ConnectionStatus.Reconnecting:
            {
                if (socketState.ConfirmedChannels.Count >= socketState.RequiredChannels.Count)
                    return;

                // The counter is raised before each retry and carried into the new socket state,
                // so retries run at counts 1 to 4; when the timer fires with the count at 4 the
                // loop breaks, the socket is dropped and the owner reconnects.
                if (socketState.ReconnectionCount > 3)
                    break;

                var reconnectionCount = ++socketState.ReconnectionCount;

                // A successful resubscribe is logged and waits for the next timer round; a failed
                // one hands off to the owner reconnect at once.
                var success = await TryReConnectSocket(reconnectionCount).ConfigureAwait(false);

                if (success)
                {
                    ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionResend, ExchangeType, reconnectionCount);
                    return;
                }

                HandleSocketConfirmationFailed(socketState);

                return;
            }

            default:
                return;
        }

        await DeinitializeSocket().ConfigureAwait(false);

        HandleSocketConfirmationFailed(socketState);
    }

    private async Task<bool> TryReConnectSocket(int reconnectionCount)
    {
        // InitializeSocketAsync creates a new socket state, so the retry count is copied into it
        // afterwards to keep the limit counting.
        await DeinitializeSocket().ConfigureAwait(false);

        var success = await InitializeSocketAsync().ConfigureAwait(false);

        if (success && _socketUserStreamState != null)
        {
            _socketUserStreamState.ReconnectionCount = reconnectionCount;
            return true;
        }

        return success;
    }

    private void HandleSocketConfirmationFailed(WebSocketState state)
    {
        ProgramCore.LogManager.Logging(AppNotification.SocketSubscriptionFailed, ExchangeType, SymbolType);

        // The count goes back to zero before the owner reconnect, which runs without being
        // awaited.
        state.ReconnectionCount = 0;

        _ = Owner.ReconnectAsync();
    }

    private void ConfirmSocketStateOnReceive()
    {
        // Returns until the state reports itself valid; after that the retry count is reset, the
        // timer stopped and the owner's socket marked Connected.
        if ((_socketUserStreamState == null) || !_socketUserStreamState.IsSocketStateValid())
            return;

        _socketUserStreamState.ReconnectionCount = 0;
        _ = _socketUserStreamState.ConfirmationTimer?.Change(-1, -1);
        ((HyperliquidUserConnection)Owner).PrivateSocketStatus = PrivateSocketStatus.Connected;

        // Completes a pending connect for this instance and its sibling; a connection already in
        // another state is left alone.
        if (Status is ConnectionStatus.Connecting or ConnectionStatus.Reconnecting)
        {
            ConnectSocketAccount();
            EnableConnection();

            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeConnected, SymbolType.GetDescription(), Owner.Settings.Title, Owner.Type);
        }
    }

    private void ConnectSocketAccount()
    {
        // Both conditions must hold, so whichever of account load or socket confirmation finishes
        // last switches the status to Connected.
        if (((HyperliquidUserConnection)Owner).PrivateSocketStatus != PrivateSocketStatus.Connected || !_accountInitialized)
            return;

        AccountCanTrade = true;
        Status = ConnectionStatus.Connected;
    }

    private void EnableConnection()
    {
        if (((HyperliquidUserConnection)Owner).PrivateSocketStatus != PrivateSocketStatus.Connected)
            return;

        // The sibling is switched only when its type is enabled, it exists and its account is
        // already loaded; otherwise its own ConnectAsync completes it later.
        var symbolType = SymbolType == SymbolType.Future ? SymbolType.Spot : SymbolType.Future;
        if ((symbolType == SymbolType.Future && !TradingCore.ExchangeStorage[Owner.Type].IsConnectFutures) ||
            (symbolType == SymbolType.Spot && !TradingCore.ExchangeStorage[Owner.Type].IsConnectSpot))
            return;

        var interconnectedUser = Owner.GetUserConnection(symbolType) as HyperliquidBaseUserConnection;

        if (interconnectedUser == null)
            return;

        if (!interconnectedUser._accountInitialized)
            return;

        interconnectedUser.AccountCanTrade = true;
        interconnectedUser.Status = ConnectionStatus.Connected;
    }

    private void SocketUserStream_OnReconnected(ExchangeWebSocket obj) => LastConnectionIssue = obj.LastConnectionIssue;

    private async Task SyncWithREST()
    {
        CancellationTokenSource linkedTokenSource;

        // A newer resync replaces an older one: the previous token is cancelled before a new one
        // is made.
        lock (_locker)
        {
            _connectToken?.Cancel();
            _connectToken?.Dispose();
            _connectToken = new CancellationTokenSource();
            linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_connectToken.Token);
        }

        var restored = false;

        try
        {
            // Retries straight away after each false result until the account loads or the token
            // is cancelled by the Status setter, a newer resync or DisposeAsync.
            while (!restored && !linkedTokenSource.IsCancellationRequested)
            {
                restored = await InitializeAccountAsync(linkedTokenSource).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            restored = false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
        }
        finally
        {
            linkedTokenSource.Cancel();
            linkedTokenSource.Dispose();
        }

        // Going through the setter here takes its plain Connected branch, which also cancels and
        // drops the resync token.
        if (restored)
            Status = ConnectionStatus.Connected;
    }

    private HyperliquidRestService CreateStandaloneRestService()
    {
        // A service separate from RestService, so validation works without a connect; callers
        // dispose it. With a custom handler the client is built with disposeHandler false, so
        // disposing it leaves the handler alive.
        var client = Handler == null
            ? HttpUtility.SetupSecurityProtocol(Exchange.Proxy?.ConvertToHTTPProxy(), null)
            : new HttpClient(Handler, false);

        return new HyperliquidRestService(client, BaseURL, Owner.Settings.Credential.PublicWallet,
            new HyperliquidSignatureService(Owner.Settings.Credential.APISecret, Exchange.Referer), Exchange.Proxy != null || handler != null);
    }

    private async Task ValidateApiKeyAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        using var restService = CreateStandaloneRestService();

        using (var serverTimeLifetime = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token))
        {
            var serverTime = await restService.SendPublicAsync<HyperliquidServerTime>("/info", HttpMethod.Post, serverTimeLifetime.Token, null, HyperliquidConsts.ExchangeStatusQuery)
                .ConfigureAwait(false);

            // Also overwrites the instance's SyncDateTime, which signed requests use.
            SyncDateTime = new global::TradeApp.Models.TradingSystem.SyncDateTime(DateTimeUtility.ConvertNixDateTime(serverTime.ServerTime), DateTime.UtcNow, 0);
        }

        using var roleLifetime = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

        var roleResponse = await restService.SendAddressedAsync<HyperliquidRoleResponse>("/info", HttpMethod.Post, SyncDateTime, 45000, roleLifetime.Token,
            AccountRoleParameters).ConfigureAwait(false);

        var role = roleResponse.Role;

        // Only the roles "user" and "agent" are accepted; any other role becomes an API error.
        if (role != "user" && role != "agent")
            throw new DefaultRestException("Unknow API key") { ApiException = new DefaultApiException("Unknow API key", -1) };
    }

    private async Task<bool> IsReferralUserAsync(CancellationTokenSource? cancellationTokenSource)
    {
        using var restService = CreateStandaloneRestService();

        using (var serverTimeLifetime = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token))
        {
            var serverTime = await restService.SendPublicAsync<HyperliquidServerTime>("/info", HttpMethod.Post, serverTimeLifetime.Token, null, HyperliquidConsts.ExchangeStatusQuery)
                .ConfigureAwait(false);

            SyncDateTime = new global::TradeApp.Models.TradingSystem.SyncDateTime(DateTimeUtility.ConvertNixDateTime(serverTime.ServerTime), DateTime.UtcNow, 0);
        }

        using var referralLifetime = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

        // Uses the overload that also passes the exchange's Referer with the referral query.
        var response = await restService.SendAddressedAsync<HyperliquidReferralResponse>("/info", TradingCore.ExchangeStorage[ExchangeType.Hyperliquid].Referer, HttpMethod.Post,
            SyncDateTime, 45000, referralLifetime.Token, ReferrerParameters).ConfigureAwait(false);

        if (response.ReferrerState?.ReferrerData != null)
        {
            foreach (var referrerState in response.ReferrerState.ReferrerData.ReferrerStatesData)
            {
                // The account counts as a referral when any listed user address equals its wallet,
                // compared without case.
                if (Owner.Settings.Credential.PublicWallet.Equals(referrerState.UserAddress, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    private CredentialValidationResult CreateNotReferralResult()
    {
        // Shows a toast tied to this exchange and logs the same hint before returning the
        // NotReferral result.
        var settings = new NotificationSettings(NotificationType.Toast).WithExchange(Owner.Type);

        ProgramCore.Notifier.Publish(AppNotification.APIForRefferalOnlyHint, settings);
        ProgramCore.LogManager.Logging(AppNotification.APIForRefferalOnlyHint, (Exception?)null);

        return new CredentialValidationResult(ExchangeCredentialValidationStatus.NotReferral, AppNotification.APIForRefferalOnlyHint, null);
    }

    private void ProcessException(DefaultRestException exception, ExchangeType exchangeType, SymbolType symbolType, IBusSender sender, string? senderID,
        Symbol? symbol, Order? order, object? query = null)
    {
        // This error disconnects the owner without awaiting and clears the stored wallet before
        // the shared handler runs.
        if (exception.Message.StartsWith("User or API Wallet", StringComparison.OrdinalIgnoreCase))
        {
            _ = Owner.DisconnectAsync();
            Owner.Settings.Credential.PublicWallet = string.Empty;
        }

        exception.ProcessException(exchangeType, symbolType, sender, senderID, symbol, order, query);
    }

    /// <summary>
    /// Refreshes the shared DOM configuration after connect and disconnect; the casts require the
    /// storage to hold the Hyperliquid exchange types.
    /// </summary>
    private void UpdateGlobalDomConfig() =>
        ((HyperliquidDOMExchangeConfig)((HyperliquidExchange<HyperliquidUserConnectionSettings>)TradingCore.ExchangeStorage[ExchangeType.Hyperliquid]).GlobalDOMConfig).UpdateConfig();

    protected void RaiseOnOrderPlaced(object? owner, OrderPlacedEventArgs args) => OnOrderPlaced?.Invoke(this, args);
    protected void RaiseOnOrderCancelled(object? owner, OrderCancelledEventArgs args) => OnOrderCancelled?.Invoke(this, args);
    protected void RaiseOnOrdersCancelled(object? owner, OrdersCancelledEventArgs args) => OnOrdersCancelled?.Invoke(this, args);
    /// <summary>
    /// Error helpers send a null exchange id and use the given owner as event sender.
    /// </summary>
    protected void RaiseOnOrderPlacedError(object? owner, string clientOrderID) => OnOrderPlacedError?.Invoke(owner, new OrderIdInfo(null, clientOrderID));
    protected void RaiseOnOrderCancelledError(object? owner, string? clientOrderID) => OnOrderCancelledError?.Invoke(owner, new OrderIdInfo(null, clientOrderID));

    /// <summary>
    /// Override point for loading account data during connect and resync; the base version loads
    /// nothing and reports success.
    /// </summary>
    protected virtual Task<bool> InitializeExchangeDataAsync(CancellationTokenSource? cancellationTokenSource = null) => Task.FromResult(true);

    protected async Task<IEnumerable<HyperliquidOrder>?> LoadOpenOrdersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            // The default dex always comes first; futures instances also query every deployer dex.
            var deployerAssets = GetDexNames();

            // All dexes are queried in parallel; a dex that fails is logged inside the local
            // function, returns null and is left out of the merged list.
            var results = await Task.WhenAll(deployerAssets.Select(dexName => LoadOpenOrdersAnyDexAsync(dexName, cancellationTokenSource))).ConfigureAwait(false);

            var orders = new List<HyperliquidOrder>();

            foreach (var result in results)
            {
                if (result != null)
                    orders.AddRange(result);
            }

            return orders;

            async Task<HyperliquidOrder[]?> LoadOpenOrdersAnyDexAsync(string dexName, CancellationTokenSource? cancellationTokenSource = null)
            {
                try
                {
                    using var cancelLifetime = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                    var orders =
                        await RestService!.SendAddressedAsync<HyperliquidOrder[]>("/info", HttpMethod.Post, SyncDateTime, HyperliquidRestService.DefaultRecvWindow, cancelLifetime.Token,
                            new Dictionary<string, object>(OpenOrdersParameters, StringComparer.Ordinal) { [HyperliquidMarketDataProviderHelper.DexNameKey] = dexName }).ConfigureAwait(false);
                    return orders;
                }
                catch (DefaultRestException e)
                {
                    e.ProcessException(ExchangeType, SymbolType, this);
                }
                catch (Exception e)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, Owner.Type, SymbolType, Owner.Settings.Title, e);
                }

                return null;
            }
        }
        catch (DefaultRestException e)
        {
            ProcessException(e, ExchangeType, SymbolType, this, null, null, null, null);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOpenOrdersFailed, Owner.Type, SymbolType, Owner.Settings.Title, e);
        }

        return null;
    }

    protected async Task<T?> LoadSafeAsync<T>(Func<CancellationTokenSource?, Task<T?>> loadFunc, CancellationTokenSource? cancellationTokenSource = null)
    {
        // A null load result becomes an InitializeException; the restart check runs after the load
        // so an update that arrived meanwhile aborts the initialization.
        var result = await loadFunc(cancellationTokenSource).ConfigureAwait(false) ?? throw new InitializeException();
        
        ThrowIfNeedRestartInitialize();
        
        return result;
    }

    protected void ThrowIfNeedRestartInitialize()
    {
        if (NeedRestartInitialize)
            throw new RestartInitializeException();
    }

    protected async Task<HyperliquidUserTrade[]?> LoadSymbolTradesAsync(Symbol symbol)
    {
        try
        {
            if (RestService?.IsDisposed ?? true)
                return null;

            // Allows 120 seconds; the symbol is only used in the log message, and the request
            // returns the account's fills for every symbol.
            using var cancelLifetime = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            var trades = await RestService.SendAddressedAsync<HyperliquidUserTrade[]>("/info", HttpMethod.Post, SyncDateTime, 45000, cancelLifetime.Token,
                UserStreamSubscriptionParameters).ConfigureAwait(false);

            return trades;
        }
        catch (DefaultRestException e)
        {
            ProcessException(e, ExchangeType, SymbolType, this, null, null, null, null);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTradesFailed, symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title, e);
        }

        return null;
    }

    protected IEnumerable<string> GetDexNames()
    {
        // The empty name stands for the default dex and is yielded first for every symbol type.
        yield return string.Empty;

        if (SymbolType != SymbolType.Future)
            yield break;

        // Guards against a dex name being yielded twice.
        var collectedDexes = new HashSet<string>(StringComparer.Ordinal);

        foreach (var deployerAsset in HyperliquidConsts.DeployerAssets.Keys)
        {
            if (!collectedDexes.Add(deployerAsset))
                continue;

            yield return deployerAsset;
        }
    }

    #endregion

    #region Static methods

    internal static Dictionary<string, object> GeneratePlaceOrderQuery(Order order, string? referer)
    {
        var query = GenerateOrderQuery(order);

        // Builder entry with the given referer and the fixed value 20; the single order is sent
        // with grouping "na".
        var builder = new Dictionary<string, object?>(StringComparer.Ordinal) { { "b", referer }, { "f", 20 } };
        var action = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "type", "order" },
            { "orders", new List<object> { query } },
            { "grouping", "na" },
            { "builder", builder }
        };

        return new Dictionary<string, object>(StringComparer.Ordinal) { { "action", action } };
    }

    internal static Dictionary<string, object> GenerateOrderQuery(Order order, bool generateOrderId = false)
    {
        object? type = null;
        var price = string.Empty;

        // Only limit and market types build an order type object (a market order is sent as a
        // limit priced through the book) and a price. For other types "t" stays null and "p"
        // stays empty.
        switch (order.Type)
        {
            case OrderType.Limit:
            case OrderType.Market:
            case OrderType.TriggerLimit:
                type = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    {
                        "limit",
                        new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            { "tif", HyperliquidEnumConverter.ConvertTimeInForce(order.TimeInForce).ToString() }
                        }
                    }
                };

                // Limit orders send their own price, market orders a price derived from the book,
                // and trigger limits keep an empty price.
                if (order.Type == OrderType.Limit)
                    price = NumericUtility.Normalize(order.Symbol.GetRealPrice(order.Price.GetValueOrDefault())).ToString(CultureInfo.InvariantCulture);
                else if (order.Type == OrderType.Market)
                {
                    // Example: tick size 0.01 gives a 100-tick offset of 1.00; a market buy with
                    // best ask 50.00 is sent at 51.00, a sell with best bid 50.00 at 49.00.
                    var grid = order.Symbol.GetLongPrice(order.Symbol.TickSize * 100);
                    var longPrice = order.Side == OrderSide.Buy ? order.Symbol.OrderBook.BestAsk + grid : order.Symbol.OrderBook.BestBid - grid;
                    price = NumericUtility.Normalize(order.Symbol.GetRealPrice(longPrice)).ToString(CultureInfo.InvariantCulture);
                }

                break;
        }

        // Asset index, buy flag, price, size, reduce-only false, order type and client id;
        // modifies pass generateOrderId to get a new client id.
        var orderQuery = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "a", order.Symbol.Index },
            { "b", order.Side == OrderSide.Buy },
            { "p", price },
            { "s", NumericUtility.Normalize(order.Quantity).ToString(CultureInfo.InvariantCulture) },
            { "r", false },
            { "t", type! },
            { "c", generateOrderId ? GuidUtility.GenerateHexOrderID() : order.ClientID }
        };

        return orderQuery;
    }

    internal static Dictionary<string, object> GenerateCancelOrderQuery(List<Order> orders)
    {
        var cancels = new List<object>();

        foreach (var order in orders)
        {
            var parameter = new Dictionary<string, object?>(StringComparer.Ordinal);

            // Orders without a numeric exchange id are skipped, so an empty or fully skipped list
            // still sends an empty cancels array.
            if (!long.TryParse(order.ExchangeOrderID, CultureInfo.InvariantCulture, out var orderId))
                continue;

            parameter.Add("a", order.Symbol.Index);
            parameter.Add("o", orderId);
            cancels.Add(parameter);
        }

        var action = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "type", "cancel" },
            { "cancels", cancels }
        };

        return new Dictionary<string, object>(StringComparer.Ordinal) { { "action", action } };
    }

    internal static Dictionary<string, object> GenerateModifyOrdersQuery(IEnumerable<Order> orders)
    {
        var modifies = new List<object>();

        foreach (var order in orders)
        {
            var parameter = new Dictionary<string, object?>(StringComparer.Ordinal);
            
            // Skips orders without a numeric exchange id; each remaining entry pairs the exchange
            // id with a fully rebuilt order.
            if (!long.TryParse(order.ExchangeOrderID, CultureInfo.InvariantCulture, out var orderId))
                continue;

            parameter.Add("oid", orderId);
            parameter.Add("order", GenerateOrderQuery(order, true));
            modifies.Add(parameter);
        }

        var action = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "type", "batchModify" },
            { "modifies", modifies }
        };

        return new Dictionary<string, object>(StringComparer.Ordinal) { { "action", action } };
    }

    #endregion
}

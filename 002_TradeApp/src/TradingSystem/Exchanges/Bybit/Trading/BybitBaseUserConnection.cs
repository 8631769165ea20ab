/*
 * Keeps one Bybit category's account state (positions, orders, trades, balances, leverage) in step
 * with the private websocket stream and with signed REST calls. Socket messages are mapped into
 * Owner.Account, and each change is announced on the bus. Trades for a known order that has no
 * fills yet and is not a market order are held in _tradesBySymbol until that order's own message,
 * or a later snapshot pass, appends them. The Status setter drives recovery: leaving Connected
 * marks the connection as once connected, a later Disconnected clears the account, and a return to
 * Connected first reloads the account through RestoreAfterReconnectAsync. Orders go out as signed
 * POSTs; the round-trip time is stored on the order, and any failure raises OnOrderPlacedError.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using SpanJson;
using System.Net.Http;
using System.Runtime.Serialization;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket.Futures;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Trading;

internal abstract partial class BybitBaseUserConnection
    : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    /// <summary>
    /// Parent connection. The code casts it to BybitUserConnection to reach the private-socket
    /// status and the awaited leverage changes, which both category connections share.
    /// </summary>
    private readonly IExchangeUserConnection _owner;

    private readonly HttpMessageHandler _handler;

    /// <summary>
    /// Keyed by exchange order ID, not by symbol. Each entry holds the trades kept back for an
    /// order that had no executed quantity when they arrived. Entries are removed when the order's
    /// message arrives or when SubscribeChanges finds the order in the account.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Trade>> _tradesBySymbol = new(StringComparer.Ordinal);

    private readonly List<string> _userStreamTopics =
    [
        "position",
        "execution",
        "order",
        "wallet"
    ];

    /// <summary>
    /// Guards every swap and cancel of _reconnectCancellation, so two restores cannot both keep a
    /// live token.
    /// </summary>
    private readonly Lock _syncLock = new Lock();

    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    private IRestService _restService;

    private ExchangeWebSocket _socketUserStream;

    /// <summary>
    /// Holds the login flag, the confirmed channels, the reconnection count and the confirmation
    /// timer. It stays null in a connection that shares a socket opened by the other category, and
    /// IsAvailableStatus relies on that null.
    /// </summary>
    private TradeApp.Core.Net.WebSocketState _socketState;

    private bool _isPingLimitExceeded;

    private ConnectionStatus _status = ConnectionStatus.Disconnected;

    private bool _isRotten;

    /// <summary>
    /// Set when the status leaves Connected and cleared only after a restore succeeds. While it is
    /// set, a new Connected goes through RestoreAfterReconnectAsync instead of being published at
    /// once.
    /// </summary>
    private bool _wasConnected;

    private bool _isInitialized;

    private bool _isDisposed;

    private ISignatureService _signatureService;

    private BybitLocationZone _locationZone;

    /// <summary>
    /// Cancelled when the status drops to Disconnected or a new restore starts.
    /// RestoreAfterReconnectAsync checks it before publishing Connected.
    /// </summary>
    private CancellationTokenSource _reconnectCancellation;

    private readonly TimeSpan? _socketUserStreamResponseTimeout = TimeSpan.FromSeconds(20.0);

    /// <summary>
    /// Maker and taker rates keyed by symbol name, with ordinal comparison. Only the
    /// Classic-account spot fee correction in onUserTradeMessageReceived reads them.
    /// </summary>
    private Dictionary<string, BybitFeeRate> _feeRates = new Dictionary<string, BybitFeeRate>(512,
        StringComparer.Ordinal);

    private volatile bool _isConnecting;

    /// <summary>
    /// While true, any socket message sets ResetLoadStates, so a load that is running gets
    /// restarted rather than keeping a stale snapshot.
    /// </summary>
    private volatile bool _isSynchronizing;

    private bool _isUnmatchedIp;

    public abstract SymbolType SymbolType { get; }

    public abstract int MaxBatchModifyOrdersCount { get; }

    /// <summary>
    /// Category value sent in ticker and stop-loss requests; each derived connection supplies its
    /// own.
    /// </summary>
    protected abstract BybitCategory BybitCategory { get; }

    protected BybitBaseUserConnection(IExchangeUserConnection owner, HttpMessageHandler handler = null)
    {
        _owner = owner;
        _handler = handler;
    }

    public event EventHandler<OrderPlacedEventArgs> OnOrderPlaced;

    public event EventHandler<EventArgs> OnStatusChanged;

    public event EventHandler<OrderIdInfo> OnOrderPlacedError;

    public event EventHandler<OrderCancelledEventArgs> OnOrderCancelled;

    public event EventHandler<OrderIdInfo> OnOrderCancelledError;

    public event EventHandler<OrdersCancelledEventArgs> OnOrdersCancelled;

    /// <summary>
    /// The order of the branches matters. The new status is sent on the bus before _status is
    /// assigned, and OnStatusChanged fires after it. Setting the current value again does nothing
    /// at all.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _status;
        protected set
        {
            if (value == _status)
            {
                return;
            }

            // Leaving Connected for any other state marks the connection as having been up, which
            // routes a later Connected through the restore path.
            if (_status == ConnectionStatus.Connected)
            {
                _wasConnected = true;
            }
            else
            {
                if (_wasConnected)
                {
                    if (value == ConnectionStatus.Disconnected)
                    {
                        using (_syncLock.EnterScope())
                        {
                            // A restore that is still loading must not publish Connected after the
                            // link has dropped again, so its token is cancelled first.
                            _reconnectCancellation?.Cancel();
                        }
                        Owner.Account.ClearAccount(SymbolType);
                        _isInitialized = false;
                    }

                    if (value == ConnectionStatus.Connected)
                    {
                        // Runs without being awaited; the method catches and logs its own errors.
                        // Nothing is published here: the status stays as it was until the reload
                        // finishes. Example: Connected to Reconnecting, then Connected again keeps
                        // Reconnecting visible until the account is reloaded.
                        RestoreAfterReconnectAsync().ConfigureAwait(continueOnCapturedContext: false);
                        return;
                    }
                }
                else if (value == ConnectionStatus.Connected)
                {
                    using (_syncLock.EnterScope())
                    {
                        // First connection, with no earlier drop: any restore token left over is
                        // cancelled and dropped.
                        _reconnectCancellation?.Cancel();
                        _reconnectCancellation?.Dispose();
                        _reconnectCancellation = null;
                    }
                }
            }

            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value, GuidUtility.GenerateNotCryptoQualityGuid());
            _status = value;
            OnStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ConnectionIssueReason? LastConnectionIssue { get; protected set; }

    public virtual RiskTiersLoadStatus RiskTiersLoadStatus { get; protected set; }

    public SyncDateTime SyncDateTime { get; private set; }

    public string BaseURL => DefaultBaseUrl;

    [IgnoreDataMember]
    public ExchangeType ExchangeType => Owner.Type;

    [IgnoreDataMember]
    public bool AccountCanTrade { get; private set; }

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
            // Setting true records ConnectionLost and shows Reconnecting. Setting false takes the
            // stream's current status, or Disconnected when there is no stream. The equality check
            // above makes the frequent false writes from UpdateSocketLatency cost nothing once the
            // flag is already clear.
            LastConnectionIssue = (IsRotten ? new ConnectionIssueReason?(ConnectionIssueReason.ConnectionLost) : null);
            Status = (IsRotten
                ? ConnectionStatus.Reconnecting
                : SocketUserStream?.Status ?? ConnectionStatus.Disconnected);
        }
    }

    public DateTime? BannedUntil { get; set; }

    protected IExchangeUserConnection Owner => _owner;

    protected HttpMessageHandler Handler => _handler;

    protected IRestService RestService
    {
        get => _restService;
        private set => _restService = value;
    }

    protected ExchangeWebSocket SocketUserStream
    {
        get => _socketUserStream;
        set => _socketUserStream = value;
    }

    [IgnoreDataMember]
    protected IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

    protected ISignatureService SignatureService
    {
        get => _signatureService;
        private set => _signatureService = value;
    }

    protected TimeSpan? SocketUserStreamResponseTimeout => _socketUserStreamResponseTimeout;

    protected Dictionary<string, BybitFeeRate> FeeRates
    {
        get => _feeRates;
        set => _feeRates = value;
    }

    /// <summary>
    /// The REST host depends on the location zone chosen for the account.
    /// </summary>
    protected string DefaultBaseUrl => BybitConsts.GetRestUrl(_locationZone);

    protected bool IsUmatchedIp
    {
        get => _isUnmatchedIp;
        set => _isUnmatchedIp = value;
    }

    public bool IsSupportType(SymbolType type)
    {
        return type == SymbolType;
    }

    public Task LoadTradesAsync(Symbol symbol) => UpdateDailyTradesAsync(symbol);

    public Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID) => CancelAllOrdersAsync(symbol, CancellationToken.None, senderID);

    public Task<long?> PingAsync(bool isLoggable) => GetLatencyAsync();

    public Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null) => GetAccountInfoAndCheckAsync(cancellationTokenSource);

    public Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null) => InitializeUserStreamConnectionAsync(cancellationTokenSource);

    /// <summary>
    /// Raised by UpdateSocketLatency during synchronization. ExecuteRequestAsync reads it after
    /// each request completes.
    /// </summary>
    private bool ResetLoadStates { get; set; }

    /// <summary>
    /// A missing result fails the load; a reset asked for meanwhile starts the load over.
    /// </summary>
    private async Task<T> ExecuteRequestAsync<T>(Func<CancellationTokenSource?, Task<T?>> request, CancellationTokenSource? cancellationTokenSource)
        where T : class
    {
        var result = await request(cancellationTokenSource).ConfigureAwait(false) ?? throw new InitializeException();
        if (ResetLoadStates)
            throw new RestartInitializeException();

        return result;
    }

    /// <summary>
    /// Returns true without a request; assets are filled from wallet messages in
    /// onBalanceMessageReceived.
    /// </summary>
    public Task<bool> UpdateAssetsAsync()
    {
        return Task.FromResult(result: true);
    }

    public bool IsSupportOrder(Order order)
    {
        return true;
    }

    public abstract Task CancelOrdersAsync(List<Order> orders, string senderID);

    public abstract Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID);

    public virtual Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource cancellationTokenSource = null)
    {
        return Task.FromResult(result: false);
    }

    public abstract decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage);

    public virtual decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
    {
        return null;
    }

    public virtual Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null)
    {
        return Task.FromResult(result: true);
    }

    public virtual Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null)
    {
        return Task.FromResult(result: true);
    }

    protected abstract Task<List<BybitPosition>> LoadPositionsAsync(CancellationTokenSource cancellationTokenSource = null);

    protected abstract Task<List<BybitOrder>> LoadOpenOrdersAsync(CancellationTokenSource cancellationTokenSource = null);

    protected abstract Task<BybitRestMaxtrixResponse<BybitUserTrade>> LoadSymbolTradesAsync(Symbol symbol, string cursor = null, CancellationTokenSource cancellationTokenSource = null);

    /// <summary>
    /// Maps execution messages into account trades. A trade that fails CanBeAddedToPosition is
    /// skipped. A NotSupportedException drops only that trade, not the rest of the batch.
    /// </summary>
    private void onUserTradeMessageReceived(BybitUserTradeMessage[] tradesUpdate)
    {
        if (tradesUpdate == null)
        {
            return;
        }

        var isClassicAccount =
            ((BybitExchangeAccount)Owner.Account).AccountType == BybitExchangeAccountType.Classic;

        foreach (var trade in tradesUpdate)
        {
            if (!trade.CanBeAddedToPosition())
            {
                continue;
            }

            try
            {
                #region CorrectFee

                // For Classic spot trades the fee is rebuilt from the stored rate. A sell gets a
                // quote fee of price × quantity × rate; for example price 100, quantity 2 and
                // maker rate 0.0002 give a fee of 0.04. A buy instead shrinks the quantity: 10 at
                // taker rate 0.001 becomes 9.99. With no stored rate the trade is left as it came.
                if (isClassicAccount && trade.Category == BybitCategory.spot)
                {
                    if (FeeRates.TryGetValue(trade.Symbol, out var rate))
                    {
                        if (trade.Side == BybitOrderSide.Sell)
                        {
                            trade.Fee = trade.Price * trade.Quantity *
                                        (trade.IsMaker ? rate.MakerFeeRate : rate.TakerFeeRate);
                        }
                        else
                        {
                            trade.Quantity -= trade.Quantity *
                                              (trade.IsMaker ? rate.MakerFeeRate : rate.TakerFeeRate);
                        }
                    }
                }

                #endregion

                var symbolType = BybitEnumConverters.ConvertCategory(trade.Category);
                if (BybitTradeMapper.ToTrade(trade, Exchange, symbolType) is not { } newTrade)
                {
                    continue;
                }

                var order = Owner.Account.GetOrder(trade.OrderId);
                // Held back only when the order is known, not filled, has no executed quantity and
                // is not a market order. An unknown order, a filled one, or one that already has
                // fills gets the trade appended at once in the else branch.
                if (order is { Status: not OrderStatus.Filled } &&
                    order.ExecutedQuantity == decimal.Zero &&
                    order.Type != OrderType.Market)
                {
                    var orderId = trade.OrderId;
                    // Read and add are two separate steps. The lists are plain List<Trade>, so
                    // they are filled only from this handler and drained with TryRemove.
                    if (_tradesBySymbol.TryGetValue(orderId, out var existingTrades))
                    {
                        existingTrades.Add(newTrade);
                    }
                    else
                    {
                        _tradesBySymbol.TryAdd(orderId, [newTrade]);
                    }
                }
                else
                {
                    Owner.Account.Append(newTrade, trade.OrderId, trade.ClientOrderId);
                    // Сообщение отправляется для обновления информации об аккаунте
                    ProgramCore.BusService.SendMessage(
                        this,
                        TradingCore.TradingSystem,
                        Owner.Account,
                        GuidUtility.GenerateNotCryptoQualityGuid());
                }
            }
            catch (NotSupportedException)
            {
            }
        }
    }

    /// <summary>
    /// Maps order messages into account orders and raises one bus message per order. Mapping
    /// failures and NotSupportedException skip that entry only.
    /// </summary>
    private void onOrderMessageReceived(BybitOrderMessage[] ordersUpdate)
    {
        if (ordersUpdate == null)
        {
            return;
        }

        foreach (var orderSource in ordersUpdate)
        {
            try
            {
                var symbolType = BybitEnumConverters.ConvertCategory(orderSource.Category);
                var order = orderSource.ToOrder(Exchange, symbolType);

                if (order == null)
                {
                    continue;
                }

                if (order.Type is OrderType.StopLoss && symbolType == SymbolType.Future)
                {
                    // Futures stop-loss orders are adjusted first. The call takes the order by
                    // ref, so it may replace the instance that is stored.
                    ProcessStopLossOrder(ref order);
                }

                // The order is appended before its held trades are released, so those trades are
                // attached to an order the account already holds.
                Owner.Account.Append(order);

                if (_tradesBySymbol.TryRemove(order.ExchangeOrderID, out var trades))
                {
                    foreach (var trade in trades)
                    {
                        Owner.Account.Append(trade, order.ExchangeOrderID, order.ClientID);
                    }
                }

                // Сообщение отправляется для обновления информации об аккаунте
                ProgramCore.BusService.SendMessage(
                    this,
                    TradingCore.TradingSystem,
                    Owner.Account,
                    GuidUtility.GenerateNotCryptoQualityGuid());
            }
            catch (NotSupportedException)
            {
            }
        }
    }

    /// <summary>
    /// Rebuilds the available USD total from one wallet message batch. Each account type adds its
    /// available USD balance, or the wallet balance when that is missing, or zero. Example: entries
    /// of 100 and (null, 50) give 150. The total replaces the old value, and the assets from all
    /// entries are appended.
    /// </summary>
    private void onBalanceMessageReceived(BybitBalanceMessage[] balanceUpdate)
    {
        if (balanceUpdate == null)
        {
            return;
        }

        var totalBalanceUsd = 0m;
        var assets = new List<Asset>();
        foreach (var balanceMessage in balanceUpdate)
        {
            var assetType = BybitEnumConverters.ConvertToAssetType(balanceMessage.AccountType);
            totalBalanceUsd +=
                balanceMessage.TotalAvaiableUsdBalance ?? balanceMessage.TotalWalletBalance ?? decimal.Zero;

            foreach (var balance in balanceMessage.Assets)
            {
                var asset = balance.ToAsset(Exchange, assetType);
                assets.Add(asset);
            }
        }

        Owner.Account.TotalAvailableUsdBalance = totalBalanceUsd;
        Owner.Account.Append(assets);
        // Сообщение отправляется для обновления информации об аккаунте
        ProgramCore.BusService.SendMessage(
            this,
            TradingCore.TradingSystem,
            Owner.Account,
            GuidUtility.GenerateNotCryptoQualityGuid());
    }

    /// <summary>
    /// Applies position snapshots to leverage and ADL state. An entry with neither leverage nor an
    /// ADL rank is skipped. The symbol is always looked up as a Future, so a name with no futures
    /// symbol is skipped too.
    /// </summary>
    private void updateAccountInformation(BybitPosition[] positionInformation)
    {
        var connection = (BybitUserConnection)Owner;

        foreach (var posInfo in positionInformation)
        {
            if (posInfo is not { Leverage: not null }
                and not { AdlRankIndicator: not null })
            {
                continue;
            }

            var symbol = Exchange.SymbolStorage[posInfo.Symbol, SymbolType.Future];

            if (symbol == null)
            {
                continue;
            }

            onAdlLevelMessageReceived(symbol, posInfo);
            if (posInfo is { Leverage: not null })
            {
                bool isAcknowledge = false;
                var source = LeverageSetupType.User;
                // A leverage change this client was waiting for is reported as acknowledged,
                // carrying the source recorded for it, and the wait entry is removed. Any other
                // leverage value is reported as User-set and not acknowledged.
                if (connection.WaitedLeverages.TryGetValue(symbol,
                        out var leverageType))
                {
                    isAcknowledge = true;
                    source = leverageType;
                    connection.WaitedLeverages.Remove(symbol);
                }

                Owner.Account.AddOrUpdateLeverage(
                    symbol,
                    null,
                    null,
                    posInfo.Leverage.Value,
                    isAcknowledge,
                    source);
            }
        }
    }

    /// <summary>
    /// Sends a PositionChangedMessage only when an ADL rank is present, the account holds a
    /// position for the symbol, and the mapped level differs from the stored one. The message is
    /// keyed by the symbol's hash code.
    /// </summary>
    private void onAdlLevelMessageReceived(Symbol symbol, BybitPosition positionInformation)
    {
        if (positionInformation.AdlRankIndicator is null)
        {
            return;
        }

        var position = Owner.Account.GetPosition(symbol);
        if (position is null)
        {
            return;
        }

        var adlLevelInformation = positionInformation.ToAdlRiskLevel();
        if (position.AdlRiskLevel == adlLevelInformation)
        {
            return;
        }

        position.AdlRiskLevel = adlLevelInformation;
        ProgramCore.BusService.SendMessage(
            this,
            typeof(IPositionListener),
            new PositionChangedMessage(position),
            symbol.GetHashCode());
    }

    #region Socket login, status and reset

    public bool Authorized { get; private set; }

    /// <summary>
    /// Builds the auth request. Expires is the synced time plus 30 seconds, in Unix milliseconds
    /// and invariant culture. The signature covers "GET/realtime" followed by that value, so an
    /// expiry E signs "GET/realtimeE". The parameters go in the order API key, expiry, signature.
    /// </summary>
    private Task<string> ConfirmationSignInAsync()
    {
        // The login is always sent, so the socket counts as ready only once it is accepted.
        if (_socketState != null)
            _socketState.NeedAuthentication = true;

        var expires = new DateTimeOffset(SyncDateTime.GetTimestampDateTime().AddSeconds(30)).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var signMessage = SignatureService.Sign("GET" + "/realtime" + expires);

        object[] @params =
        [
            Owner.Settings.Credential.APIKey,
            expires,
            signMessage
        ];

        return Task.FromResult(JsonSerializer.Generic.Utf16.Serialize(new BybitSocketRequest("auth", @params)));
    }

    /// <summary>
    /// A topic message while the account is loading restarts the load, so the snapshot never
    /// misses a change; any message shows the link is alive.
    /// </summary>
    private void UpdateSocketLatency()
    {
        if (_isSynchronizing)
            ResetLoadStates = true;

        // Clearing IsRotten brings a Reconnecting status back to the stream's own status.
        IsRotten = false;
    }

    /// <summary>
    /// Connected only once the login and every topic are confirmed.
    /// </summary>
    private bool IsAvailableStatus()
    {
        // The private socket is shared: the connection that did not open it (spot, which connects
        // after futures) has no socket state of its own and is available once the socket is.
        if (_socketState == null && ((BybitUserConnection)Owner).PrivateSocketStatus == PrivateSocketStatus.Connected)
        {
            Status = ConnectionStatus.Connected;
            return true;
        }

        if (_socketState == null || !_socketState.IsSocketStateValid())
            return false;

        // All confirmations are in, so the retry count is reset and the confirmation timer is
        // stopped. Setting the shared status to Connected lets the other category connection use
        // the shortcut above.
        _socketState.ReconnectionCount = 0;
        _socketState.ConfirmationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        ((BybitUserConnection)Owner).PrivateSocketStatus = PrivateSocketStatus.Connected;
        Status = ConnectionStatus.Connected;
        return true;
    }

    /// <summary>
    /// A confirmation completes the connection only after the account has loaded, or when the
    /// socket comes back after a drop.
    /// </summary>
    private void UpdateOwnerConnectionStatus()
    {
        if (Authorized || Status == ConnectionStatus.Reconnecting)
            IsAvailableStatus();
    }

    /// <summary>
    /// The confirmation timer checks every 10 seconds that the subscriptions were confirmed.
    /// </summary>
    private void StartKeepAlive()
    {
        // Due time and period are both 10 seconds. Without a socket state nothing is started.
        _socketState?.ConfirmationTimer?.Change(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    private void SocketUserStreamOnReconnected(ExchangeWebSocket socket)
    {
        // The stream logs in and subscribes again by itself; the confirmations are counted anew.
        _socketState?.ResetSocketState();
        StartKeepAlive();
    }

    /// <summary>
    /// Forwards every state except Connected at once. Disconnected and Reconnecting also mark the
    /// shared socket down, so the other connection stops taking the shortcut. A Connected stream
    /// only counts once its confirmations are checked.
    /// </summary>
    private void SocketUserStreamOnStatusChanged(object? sender, EventArgs e)
    {
        if (sender is not ExchangeWebSocket socket)
            return;

        LastConnectionIssue = socket.LastConnectionIssue;
        if (socket.Status != ConnectionStatus.Connected)
        {
            if (socket.Status is ConnectionStatus.Disconnected or ConnectionStatus.Reconnecting)
                ((BybitUserConnection)Owner).PrivateSocketStatus = PrivateSocketStatus.Disconnected;
            Status = socket.Status;
        }
        else
        {
            UpdateOwnerConnectionStatus();
        }
    }

    /// <summary>
    /// Reconnects only when the socket has a URL; the task is not awaited.
    /// </summary>
    private void ResetSocketUserStream(ExchangeWebSocket socket)
    {
        if (socket?.Url != null)
            _ = socket.ReconnectAsync(ConnectionIssueReason.ConnectionLost, socket.Url);
    }

    private void ResetWebSocket(TradeApp.Core.Net.WebSocketState state)
    {
        // Old confirmations are cleared before reconnecting, so replies from the new session are
        // the only ones counted.
        state.ResetSocketState();
        ResetSocketUserStream(SocketUserStream);
    }

    /// <summary>
    /// Works only on an open stream. It clears the confirmed channels first so the new subscription
    /// replies are counted from zero, and returns false when there is nothing to resend on.
    /// </summary>
    private Task<bool> ResendSubscribeSocketAsync(int reconnectionCount)
    {
        if (SocketUserStream is not { IsOpen: true } socket)
            return Task.FromResult(false);

        _socketState?.ConfirmedChannels.Clear();
        socket.SendSubscriptionRequests();
        return Task.FromResult(true);
    }

    /// <summary>
    /// The fields are cleared before teardown, so code that runs during it sees no socket. The
    /// handlers are detached before Disconnect, so the socket's own status changes cannot reach
    /// this connection. Disposal is not awaited.
    /// </summary>
    private void UnsubscribeSocketUserStream()
    {
        var socket = SocketUserStream;
        SocketUserStream = null;
        _socketState?.Dispose();
        _socketState = null;
        ((BybitUserConnection)Owner).PrivateSocketStatus = PrivateSocketStatus.Disconnected;
        if (socket == null)
            return;

        socket.OnMessageReceived -= SocketUserStreamOnMessageReceived;
        socket.OnReconnected -= SocketUserStreamOnReconnected;
        socket.OnStatusChanged -= SocketUserStreamOnStatusChanged;
        socket.Disconnect(null);
        _ = socket.DisposeAsync();
    }

    /// <summary>
    /// Starts the socket setup without waiting; the returned result is discarded.
    /// </summary>
    private void InitializeSocket()
    {
        _ = InitializeSocketAsync();
    }

    private void PublishExchangeAPIKeyExpired(NotificationSettings settings)
    {
        ProgramCore.Notifier.Publish(AppNotification.ExchangeAPIKeyExpired, settings);
    }

    /// <summary>
    /// After a drop the account is loaded again; only a load that was not cancelled meanwhile
    /// publishes Connected.
    /// </summary>
    private async Task RestoreAfterReconnectAsync()
    {
        // Each restore replaces and cancels the one before, under the lock, so only the newest one
        // can publish.
        CancellationTokenSource cancellation;
        using (_syncLock.EnterScope())
        {
            _reconnectCancellation?.Cancel();
            _reconnectCancellation?.Dispose();
            cancellation = _reconnectCancellation = new CancellationTokenSource();
        }

        try
        {
            if (!await GetAccountInfoAndCheckAsync(cancellation).ConfigureAwait(false) || cancellation.IsCancellationRequested)
                return;

            // _wasConnected is cleared first, so this Status write passes through the setter and
            // is published rather than starting another restore.
            _wasConnected = false;
            Status = ConnectionStatus.Connected;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UserConnectionByTypeUserStreamConnectionFailed, new object?[] { SymbolType, Owner.Type, null }, ex);
        }
    }

    #endregion

    #region Account

    private Task<bool> UpdateLeverageAsync(Position position, CancellationTokenSource cancellationTokenSource)
    {
        // Delegates to the virtual leverage loader; the base version returns true without a
        // request.
        return LoadCurrentLeverageAsync(position.Symbol, cancellationTokenSource);
    }

    /// <summary>
    /// Trades held back for orders the account did not know yet are added once the snapshot has
    /// brought those orders.
    /// </summary>
    private void SubscribeChanges()
    {
        // Enumerating a ConcurrentDictionary allows removals during the loop. An entry is drained
        // only once its order is in the account. If the socket handler removed it first, TryRemove
        // fails and the trades are not appended twice.
        foreach (var orderId in _tradesBySymbol.Keys)
        {
            if (Owner.Account.GetOrder(orderId) is not { } order || !_tradesBySymbol.TryRemove(orderId, out var trades))
                continue;

            foreach (var trade in trades)
                Owner.Account.Append(trade, order.ExchangeOrderID, order.ClientID);
        }
    }

    /// <summary>
    /// Loads all tickers of this category through the public endpoint and pushes each one to its
    /// symbol as a snapshot. Returns false only when the response has no list; unknown symbols and
    /// unmapped tickers are skipped.
    /// </summary>
    private async Task<bool> LoadTickersAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var query = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "category", BybitCategory } };
        var response = await RestService.SendPublicAsync<BybitRestResponse<BybitRestMaxtrixResponse<BybitFuturesTickerMessage>>>("/v5/market/tickers", HttpMethod.Get, cancellationTokenSource?.Token ?? CancellationToken.None, query).ConfigureAwait(false);
        if (response?.Result?.List is not { } tickers)
            return false;

        foreach (var item in tickers)
        {
            if (Exchange.SymbolStorage[item.Symbol, SymbolType] is { } symbol && item.ToTicker(symbol, BybitTopicType.snapshot) is { } ticker)
                symbol.OnTickersUpdate(ticker);
        }

        return true;
    }

    #endregion

    #region PlaceOrder

    /// <summary>
    /// Futures stop-loss orders take the position trading-stop route. A missing or disposed REST
    /// service only logs and returns, without raising OnOrderPlacedError.
    /// </summary>
    public async Task PlaceNewOrderAsync(Order order, string senderID)
    {
        if (OrderType.StopLoss == order.Type && order.Symbol.Type == SymbolType.Future)
        {
            await PlaceStopLossOrder(order, senderID).ConfigureAwait(false);
            return;
        }

        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bybit.{SymbolType}.PlaceNewOrder", null);
            return;
        }

        // The query depends on the account type and on the symbol's last tick, so both must be
        // current when the order is sent.
        Dictionary<string, object?> queryParams = GeneratePlaceOrderQuery(order, BybitCategory, ((BybitExchangeAccount)Owner.Account).AccountType, order.Symbol.LastTick);

        var stopWatch = Stopwatch.StartNew();

        try
        {
            string query = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
            using var cancelation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            BybitRestResponse<BybitOrderResult> response = await RestService.SendSignedAsync<BybitRestResponse<BybitOrderResult>>("/v5/order/create", HttpMethod.Post, SyncDateTime, 45000, cancelation.Token, content: query).ConfigureAwait(false);
            // The watch is stopped before the result is checked, so Ping is recorded even when the
            // result is missing.
            stopWatch.Stop();

            order.Ping = (uint)stopWatch.ElapsedMilliseconds;

            // A response without a result is turned into DefaultRestException, so it takes the
            // same error path as a rejected request.
            BybitOrderResult result = response.Result ?? throw new DefaultRestException("Bybit response is missing its result.");

            OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(result.OrderId, result.ClientOrderId));
        }
        catch (DefaultRestException ex)
        {
            stopWatch.Stop();
            order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            if (order.Position != null)
            {
                // A failed placement releases the position's closing flag, so a new close can be
                // attempted.
                order.Position.IsClosing = false;
            }

            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            // The restricted-location case is handled on its own; any other REST error goes to the
            // shared handler with the query that was sent.
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, ex))
            {
                ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, queryParams, out _);
            }
        }
        catch (Exception ex)
        {
            stopWatch.Stop();
            order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            if (order.Position != null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, [Exchange.Type, Owner.Settings.Title, order], ex);
        }
        finally
        {
            // Records Ping only on paths where neither the success branch nor a catch stopped the
            // watch, such as an exception thrown from inside a catch block.
            if (stopWatch.IsRunning)
            {
                stopWatch.Stop();
                order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            }
        }
    }

    /// <summary>
    /// Sets a full-position stop loss through trading-stop with position index 0 instead of
    /// creating an order. Any other order type throws AppException before the try, so that error
    /// reaches the caller rather than OnOrderPlacedError.
    /// </summary>
    private async Task PlaceStopLossOrder(Order order, string senderID)
    {
        if (RestService?.IsDisposed ?? true)
        {
            ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, $"Bybit.{SymbolType}.PlaceStopLossOrder", null);
            return;
        }

        var queryParams = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "category", EnumsNET.Enums.AsString(BybitCategory)! },
                { "symbol", order.Symbol.Name },
                { "tpslMode", "Full" },
                { "positionIdx", 0 }
            };

        switch (order.Type)
        {
            case OrderType.StopLoss:
                // The stop price is converted with GetRealPrice and written with the exchange's
                // number format; a null StopPrice throws here.
                queryParams.Add("stopLoss", order.Symbol.GetRealPrice(order.StopPrice!.Value).ToString(Exchange.NumberFormatInfo));
                break;
            default:
                throw new AppException(AppNotification.ExchangeOrderNotSupportedType, Owner.Type, order);
        }

        var stopWatch = Stopwatch.StartNew();

        try
        {
            var query = Newtonsoft.Json.JsonConvert.SerializeObject(queryParams);
            using var cancelation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The response body is not read. Success is reported with the order's own IDs.
            await RestService.SendSignedAsync<BybitRestResponse<object>>("/v5/position/trading-stop", HttpMethod.Post, SyncDateTime, 45000, cancelation.Token, content: query).ConfigureAwait(false);
            stopWatch.Stop();

            order.Ping = (uint)stopWatch.ElapsedMilliseconds;

            OnOrderPlaced?.Invoke(this, new OrderPlacedEventArgs(order.ExchangeOrderID, order.ClientID));
        }
        catch (DefaultRestException ex)
        {
            stopWatch.Stop();
            order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            if (order.Position != null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            if (!BybitExceptionConverter.ProcessRestrictedLocationException(Exchange, ex))
            {
                ex.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, queryParams, out _);
            }
        }
        catch (Exception ex)
        {
            stopWatch.Stop();
            order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            if (order.Position != null)
            {
                order.Position.IsClosing = false;
            }

            OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
            ProgramCore.LogManager.Logging(AppNotification.ExchangePlaceOrderFailed, [Exchange.Type, Owner.Settings.Title, order], ex);
        }
        finally
        {
            if (stopWatch.IsRunning)
            {
                stopWatch.Stop();
                order.Ping = (uint)stopWatch.ElapsedMilliseconds;
            }
        }
    }

    #endregion
}

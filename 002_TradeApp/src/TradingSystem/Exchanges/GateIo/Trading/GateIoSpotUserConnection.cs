/*
 * Runs one account's spot user connection to Gate.io: it tracks connection status, opens and
 * closes the user socket and REST client, and turns order modifications into cancel-and-replace
 * requests. Every status change goes through the Status setter, which publishes the new value on
 * the bus and raises OnStatusChanged. If the status returns to Connected after having left it, the
 * setter starts ConnectAsync again instead. ConnectAsync first disconnects any existing socket and
 * then calls StartInternalAsync; DisconnectAsync drops the pending socket state before it stops.
 * Leverage, risk-tier and asset-refresh calls return fixed results for spot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges.GateIo.MarketData;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Trading;

internal sealed partial class GateIoSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
{
    private static readonly string[] SubscribeChannels = ["spot.usertrades", "spot.orders", "spot.balances", "spot.autoorders"];
    private readonly TimeSpan? _accountUpdateInterval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Trades per order key. A socket reinitialization empties every list but keeps the keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Trade>> _currentOrderTrades = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _listIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Created with a single slot, so at most one caller holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _listIdSemaphoreSlim = new(1, 1);
    private readonly List<string> _pendingPayloads = [];
    /// <summary>
    /// Taken by the Status setter whenever it cancels or drops _subscribeCancellationTokenSource.
    /// </summary>
    private readonly Lock _socketLock = new();
    private ExchangeWebSocket? _currentSocket;
    private GateIoRestService _currentTraderService;
    private bool _isRotten;
    private ConnectionStatus _localStatus = ConnectionStatus.Disconnected;
    private bool _privateSocketAuthenticated;
    /// <summary>
    /// Set when the status leaves Connected outside disposal. While it is set, Disconnected clears
    /// the account and Connected restarts ConnectAsync. A successful ConnectAsync clears it.
    /// </summary>
    private bool _resetAccount;
    /// <summary>
    /// Set by DisconnectAsync and cleared only by a successful ConnectAsync.
    /// </summary>
    private bool _resetSocket;
    private GateIoSignatureService _signatureService = null!;
    private WebSocketState _socketStatus;
    private CancellationTokenSource? _subscribeCancellationTokenSource;
    private volatile bool _isDisposing;
    private volatile bool _isPinging;
    private bool _isRestStatusBanned;
    private PrivateSocketStatus _privateSocketStatus = PrivateSocketStatus.Disconnected;
    private ConnectionIssueReason? lastConnectionIssue;
    private SyncDateTime? _syncDateTime;
    /// <summary>
    /// Nullable so that "never connected" can be told apart; AccountCanTrade reads null as false.
    /// </summary>
    private bool? tradeEnabled;
    private DateTime? _bannedUntil;
    private bool _isInitializing;
    private bool _isInitialized;
    private bool _restartInitializeRequested;

    /// <summary>
    /// Only stores its arguments; nothing connects until ConnectAsync or InitializeSocketAsync is
    /// called.
    /// </summary>
    public GateIoSpotUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
    {
        Owner = owner;
        Handler = handler;
    }

    public event EventHandler<OrderPlacedEventArgs>? OnOrderPlaced;

    public event EventHandler<EventArgs>? OnStatusChanged;

    public event EventHandler<OrderIdInfo>? OnOrderPlacedError;

    public event EventHandler<OrderCancelledEventArgs>? OnOrderCancelled;

    public event EventHandler<OrderIdInfo>? OnOrderCancelledError;

    public event EventHandler<OrdersCancelledEventArgs>? OnOrdersCancelled;

    public SymbolType SymbolType => SymbolType.Spot;

    public ConnectionStatus Status
    {
        get => _localStatus;
        private set
        {
            if (value == _localStatus)
                return;

            // Leaving Connected outside disposal marks the account for a reset, and the new value
            // is still published below. During disposal the status drops without scheduling a
            // reset.
            if (_localStatus == ConnectionStatus.Connected && _isDisposing is false)
            {
                _resetAccount = true;
            }
            else if (_resetAccount)
            {
                // Disconnected after a reset cancels the subscription token, drops the spot
                // account data and clears the banned field directly, bypassing IsBanned, so no
                // banned-status message is sent.
                if (value == ConnectionStatus.Disconnected)
                {
                    using (_socketLock.EnterScope())
                    {
                        _subscribeCancellationTokenSource?.Cancel();
                    }

                    Owner.Account.ClearAccount(SymbolType);
                    _isRestStatusBanned = false;
                }

                // On a return to Connected after a reset, the account is loaded again (ConnectAsync
                // of .PlaceOrdersAndConnect) and the method returns early. In that case no bus message is sent,
                // _localStatus stays as it was and OnStatusChanged is not raised; the load sets
                // Connected once it succeeds.
                if (value == ConnectionStatus.Connected)
                {
                    _ = ConnectAsync();
                    return;
                }
            }
            else if (value == ConnectionStatus.Connected)
            {
                // A Connected with no reset pending cancels, disposes and nulls the subscription
                // token.
                using (_socketLock.EnterScope())
                {
                    _subscribeCancellationTokenSource?.Cancel();
                    _subscribeCancellationTokenSource?.Dispose();
                    _subscribeCancellationTokenSource = null;
                }
            }

            // The value is published on the bus before it is stored and before OnStatusChanged
            // fires.
            ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value, GuidUtility.GenerateNotCryptoQualityGuid());
            _localStatus = value;
            OnStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ConnectionIssueReason? LastConnectionIssue
    {
        get => lastConnectionIssue;
        private set => lastConnectionIssue = value;
    }

    public SyncDateTime SyncDateTime
    {
        // Empty until GetServerTimeAsync has stored the first server time.
        get => _syncDateTime ?? default;
        private set => _syncDateTime = value;
    }

    public string BaseURL => GateIoMarketDataProviderHelper.GetRestUrl(Exchange.ServerType);

    [IgnoreDataMember] public ExchangeType ExchangeType => Owner.Type;

    [IgnoreDataMember]
    public bool AccountCanTrade
    {
        // A null flag, meaning no connect attempt has run yet, reads as false.
        get => tradeEnabled is true;
        private set => tradeEnabled = value;
    }

    [IgnoreDataMember]
    public bool IsRotten
    {
        get => _isRotten;
        set
        {
            if (_isRotten == value)
                return;

            _isRotten = value;
            // The issue is set before Status, so status listeners see the new reason. Example:
            // with status Connected, setting rotten true gives Reconnecting and marks a reset.
            // Setting it false while the socket reports Connected then takes the reset path, which
            // starts ConnectAsync and leaves the status at Reconnecting.
            LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
            Status = IsRotten ? ConnectionStatus.Reconnecting : _currentSocket?.Status ?? ConnectionStatus.Disconnected;
        }
    }

    [IgnoreDataMember]
    public DateTime? BannedUntil
    {
        get => _bannedUntil;
        set => _bannedUntil = value;
    }

    internal bool IsBanned
    {
        get => _isRestStatusBanned;
        set
        {
            if (_isRestStatusBanned == value)
                return;

            _isRestStatusBanned = value;
            // The ban is mirrored onto the market data provider of the same symbol type and
            // broadcast to banned-status listeners. Lifting it clears whatever issue was recorded,
            // not only a ban.
            Exchange.MarketDataProvider[SymbolType].IsBanned = value;
            ProgramCore.BusService.SendMessage(this, typeof(IBannedStatusListener), new BannedStatusMessage(_isRestStatusBanned));
            LastConnectionIssue = value ? ConnectionIssueReason.ConnectionBanned : null;
        }
    }

    internal IExchangeUserConnection Owner { get; }

    internal HttpMessageHandler? Handler { get; }

    /// <summary>
    /// The exchange is looked up by the owner's type on every access and assumed to exist.
    /// </summary>
    [IgnoreDataMember] private IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type]!;

    public bool IsSupportType(SymbolType type) => type == SymbolType;

    /// <summary>
    /// The round trip of a server-time request; null when it gets no answer.
    /// </summary>
    public Task<long?> PingAsync(bool isLoggable) => GetPingAsync();

    public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // Authentication, queued payloads and per-order trades are reset before the old socket
        // closes, so nothing from the previous session carries over.
        _privateSocketAuthenticated = false;
        _pendingPayloads.Clear();
        foreach (var item in _currentOrderTrades)
        {
            item.Value.Clear();
        }

        await CloseAsync().ConfigureAwait(false);

        // The old socket is already closed by this point, so a missing key or URL leaves no socket
        // open at all and reports an app issue.
        if (Owner.Settings.Credential.APIKey is null || BaseURL is null)
        {
            LastConnectionIssue = ConnectionIssueReason.AppIssue;
            return false;
        }

        // The user stream attaches all handlers and subscriptions before it connects, so no
        // early status or message event is missed.
        return await ConnectUserStreamAsync(cancellationTokenSource ?? new CancellationTokenSource()).ConfigureAwait(false);
    }

    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // Reconnecting over a live socket goes through DisconnectAsync first, which publishes
        // Disconnected, and the recorded issue is cleared afterwards.
        if (_isDisposing is false && _currentSocket is not null)
        {
            await DisconnectAsync();
            LastConnectionIssue = null;
        }

        // StartInternalAsync builds the REST client, syncs the clock and opens the socket and the
        // account. The dispose flag is checked again so a connection started during disposal does
        // not reconnect.
        if (_isDisposing is false && await StartInternalAsync(cancellationTokenSource ?? new CancellationTokenSource()))
        {
            // After a successful start both reset flags are cleared, so a later Connected no
            // longer makes the Status setter restart ConnectAsync.
            AccountCanTrade = true;
            LastConnectionIssue = null;
            _resetAccount = false;
            _resetSocket = false;
            return true;
        }

        // Failure, or disposal in progress, leaves both reset flags as they were and marks the
        // account unable to trade.
        AccountCanTrade = false;
        return false;
    }

    public async Task DisconnectAsync()
    {
        _pendingPayloads.Clear();
        _privateSocketAuthenticated = false;
        // The flags are set and the subscription token is cancelled before the stop awaits, so
        // in-flight subscribe work sees the cancellation early.
        _resetSocket = true;
        _subscribeCancellationTokenSource?.Cancel();
        // The stop detaches from the exchange lifecycle, closes the socket and disposes the REST
        // client.
        await StopInternalAsync().ConfigureAwait(false);

        // Disconnected is set only after the stop finishes.
        Status = ConnectionStatus.Disconnected;
    }

    /// <summary>
    /// StopMarket and StopLoss are refused; every other type is accepted.
    /// </summary>
    public bool IsSupportOrder(Order order)
    {
        return order.Type is OrderType.StopMarket or OrderType.StopLoss
            ? false
            : true;
    }

    /// <summary>Cancels the symbol's open orders and its trigger orders; true when both requests succeeded.</summary>
    public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID) =>
        (await Task.WhenAll(OnCancelAllOrdersAsync(symbol, senderID), CancelOrdersAsync(senderID, symbol)).ConfigureAwait(false)).All(x => x);

    /// <summary>
    /// Returns at once without waiting for any request. The two lists are paired by index, so
    /// originalOrders must be at least as long. StopLimit and StopMarket orders each run on their
    /// own; other orders go in batches of up to five. Example: 12 limit orders start batches of 5
    /// at i = 5 and at i = 10, and the last 2 are started after the loop.
    /// </summary>
    public Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
    {
        var index = 0;
        var bufferModified = new List<Order>(5);
        var bufferOriginal = new List<Order>(5);
        for (var i = 0; i < modifiedOrders.Count; i++)
        {
            if (modifiedOrders[i].Type is OrderType.StopLimit or OrderType.StopMarket)
            {
                _ = ModifySingleOrderAsync(modifiedOrders[i], originalOrders[i], senderID);
            }
            else
            {
                // The full buffer is handed to a running batch, so new lists are created rather
                // than the old ones being cleared.
                if (index == 5)
                {
                    _ = ModifyOrderBatchAsync(bufferModified, bufferOriginal, senderID, chainID);
                    index = 0;
                    bufferModified = new List<Order>(5);
                    bufferOriginal = new List<Order>(5);
                }

                bufferModified.Add(modifiedOrders[i]);
                bufferOriginal.Add(originalOrders[i]);
                index++;
            }
        }

        if (bufferModified.Count > 0)
        {
            _ = ModifyOrderBatchAsync(bufferModified, bufferOriginal, senderID, chainID);
        }

        return Task.CompletedTask;

        // Errors are logged instead of thrown because no caller awaits this task.
        async Task ModifySingleOrderAsync(Order modifiedOrder, Order originalOrder, string tempSenderID)
        {
            try
            {
                // Gate.io spot API does not support modifying open orders directly.
                // Cancel current order and place a replacement order.
                await CancelOrderAsync(originalOrder, tempSenderID).ConfigureAwait(false);

                // The clone takes a new client ID and creation time; its exchange ID is cleared and
                // its update time set to now, so it is placed as a new order rather than tracked
                // as the old one.
                var replacementOrder = modifiedOrder.Clone(this, true);
                replacementOrder.ExchangeOrderID = null;
                replacementOrder.UpdateTime = DateTime.UtcNow;
                replacementOrder.ModifyingStatus = OrderModifyingStatus.None;

                await PlaceNewOrderAsync(replacementOrder, tempSenderID).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, [modifiedOrder.ClientID, Owner.Type, SymbolType, Owner.Settings.Title], ex);
            }
        }

        // Within a batch the orders run one at a time, and each cancel completes before its
        // replacement is placed. If the cancel throws, that order's replacement is skipped, the
        // failure is logged and the loop moves on to the next order.
        async Task ModifyOrderBatchAsync(List<Order> tempModifiedOrders, List<Order> tempOriginalOrders, string tempSenderID, Guid tempChainID)
        {
            for (var index = 0; index < tempModifiedOrders.Count; index++)
            {
                try
                {
                    await CancelOrderAsync(tempOriginalOrders[index], tempSenderID).ConfigureAwait(false);

                    var replacementOrder = tempModifiedOrders[index].Clone(this, true);
                    replacementOrder.ExchangeOrderID = null;
                    replacementOrder.UpdateTime = DateTime.UtcNow;
                    replacementOrder.ModifyingStatus = OrderModifyingStatus.None;

                    await PlaceNewOrderAsync(replacementOrder, tempSenderID).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeModifyOrderFailed, [tempModifiedOrders[index].ClientID, Owner.Type, SymbolType, Owner.Settings.Title], ex);
                }
            }
        }
    }

    public Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource? cancellationTokenSource = null)
    {
        // For spot trading, leverage is not applicable
        return Task.FromResult(false);
    }

    /// <summary>
    /// Spot has no leverage-based position limit, so no value is given.
    /// </summary>
    public decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage)
    {
        return null;
    }

    /// <summary>
    /// Leverage is ignored; the result is the quote asset's total spot balance, or null when the
    /// account holds none. Example: BTC/USDT with 500 USDT held gives 500.
    /// </summary>
    public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
    {
        var quoteAsset = Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Spot);

        return quoteAsset?.TotalBalance;
    }

    /// <summary>
    /// Spot has no risk tiers, so this reports success without a request.
    /// </summary>
    public Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
    {
        return Task.FromResult(true);
    }

    public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
    {
        return Task.FromResult(true);
    }

    public Task<bool> UpdateAssetsAsync()
    {
        // For spot trading, balances come from websocket updates (spot.balances channel)
        // Return true to signal that no additional fetch is needed at this time
        return Task.FromResult(true);
    }

    /// <summary>
    /// The credential check runs on a throwaway REST client with this connection's key; see
    /// ValidateCredentialsAsync.
    /// </summary>
    public Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential, CancellationTokenSource cancellationToken)
        => ValidateCredentialsAsync();
}

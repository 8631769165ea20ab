/*
 * Tracks the state of one account's Binance futures user connection and answers the account-level
 * calls made on it. The Status setter does most of the work. It sends each real change over the
 * message bus, raises OnStatusChanged, and starts or stops the balance update loop and the
 * OnListing subscription. The IsRotten and IsBanned flags feed into Status and
 * LastConnectionIssue. The public interface methods forward to private helpers such as
 * InitializeAsync, InitializeStreamAsync and CancelAllOrders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dock.Model.Avalonia.Controls;
using EnumsNET;
using LiveChartsCore.SkiaSharpView;
using MessagePack;
using Newtonsoft.Json;
using ReactiveUI;
using SpanJson;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.TradingSystem.Exchanges.Binance.MarketData;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading;

internal partial class BinanceFutureUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, IAuthorizable, IBusSender
{
    private static readonly TimeSpan RefreshDelay;
    private static readonly TimeSpan TimeOut;

    private readonly HttpMessageHandler? _handler;
    /// <summary>
    /// Fixed at 20 seconds and has no setter, so it never changes after construction.
    /// </summary>
    private TimeSpan? Timeout { get; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Guards _cancellationTokenSource in the Status setter, where it is cancelled, and on a fresh
    /// connect also disposed and cleared.
    /// </summary>
    private readonly Lock _startLock = new Lock();

    /// <summary>
    /// Holds one table per symbol, kept in ascending key order by SortedDictionary. Access is
    /// paired with _riskTiersLock.
    /// </summary>
    private readonly Dictionary<Symbol, SortedDictionary<decimal, BinanceFuturesRiskTier>> _riskTiers = new Dictionary<Symbol, SortedDictionary<decimal, BinanceFuturesRiskTier>>();
    private readonly Lock _riskTiersLock = new Lock();

    private readonly Lock _loadTradesLock = new Lock();
    private readonly Lock _loadBannedStatusLock = new Lock();
    /// <summary>
    /// Keys are compared ignoring case, so "btcusdt" and "BTCUSDT" reach the same entry.
    /// </summary>
    private readonly Dictionary<string, BinanceAdlRank> _adlRanks = new Dictionary<string, BinanceAdlRank>(StringComparer.OrdinalIgnoreCase);
    private IListenKey? _listenKey;
    private ExchangeWebSocket? _futureUserHandler;
    private BinanceRestService? _restService;
    private bool _isSetupAssets;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    /// <summary>
    /// Set when Status leaves Connected and cleared when Status reaches Disconnected; see the
    /// Status setter.
    /// </summary>
    private bool _forceDisconectMarker = false;
    private bool _isRottenConnection = false;
    private bool _isBanned = false;
    private CancellationTokenSource? _cancellationTokenSource;
    private CancellationTokenSource? _balanceUpdateLoopTokenSource;
    private Task? _balanceUpdateLoopTask;
    private int _isBalanceUpdateLoopRunning;
    private int _isBalanceUpdateInProgress;
    /// <summary>
    /// Volatile, so a write on one thread is seen by readers on other threads without taking a
    /// lock.
    /// </summary>
    private volatile bool _isReceivedFirstBalanceUpdate;
    private volatile bool _isBalanceUpdateLoopStopRequested;

    public BinanceFutureUserConnection(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
    {
        Owner = owner;
        _handler = handler;
    }

    public event EventHandler<EventArgs>? OnStatusChanged;
    /// <summary>
    /// Идет при ошибке при размещении ордера.
    /// </summary>
    public event EventHandler<OrderIdInfo>? OnOrderPlacedError;
    public event EventHandler<OrderPlacedEventArgs>? OnOrderPlaced;
    public event EventHandler<OrderCancelledEventArgs>? OnOrderCancelled;
    public event EventHandler<OrderIdInfo>? OnOrderCancelledError;
    public event EventHandler<OrdersCancelledEventArgs>? OnOrdersCancelled;
    public SymbolType SymbolType => SymbolType.Future;

    public ConnectionStatus Status
    {
        get => _status;
        private set
        {
            // Assigning the current value returns here, so nothing is sent on the bus, the event
            // is not raised and the loop is not restarted.
            if (value == _status)
            {
                return;
            }

            // The marker set on leaving Connected makes a Connected that comes back on its own
            // (the stream reconnecting) take the disconnect branch below; reaching Disconnected
            // clears it, so the next connect comes up Connected.
            if (_status == ConnectionStatus.Connected)
            {
                _forceDisconectMarker = true;
            }
            else if (_forceDisconectMarker)
            {
                // This is the end of a forced disconnect: pending work under the token source is
                // cancelled and the futures side of the account is cleared.
                if (value == ConnectionStatus.Disconnected)
                {
                    using (_startLock.EnterScope()) _cancellationTokenSource?.Cancel();
                    Owner.Account.ClearAccount(SymbolType);
                    _forceDisconectMarker = false;
                }

                // A Connected that arrives while the marker is set never becomes the current
                // status. For example, Connected→Reconnecting sets the marker, and a later
                // Reconnecting→Connected starts DisconnectAsync without awaiting it and leaves
                // Status at Reconnecting.
                if (value == ConnectionStatus.Connected)
                {
                    _ = DisconnectAsync().ConfigureAwait(false);
                    return;
                }
            }
            else if (value == ConnectionStatus.Connected)
            {
                // On a fresh connect the old token source is cancelled, disposed and set to null,
                // so later null-conditional calls on it do nothing.
                using (_startLock.EnterScope())
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                }
            }

            // The message carries the new value while _status still holds the old one, because the
            // assignment comes after the send.
            ProgramCore.BusService.SendMessage
                (
                 this,
                 TradingCore.TradingSystem,
                 value,
                 GuidUtility.GenerateNotCryptoQualityGuid()
                );
            _status = value;
            if (_status == ConnectionStatus.Connected)
            {
                // Equal values return early and Connected can only be entered from another status,
                // so the handler is added once per connected period and removed on leaving it.
                LoadBalanceUpdateLoop();
                TradingCore.SymbolsManager.OnListing += OnSymbolListed;
            }
            else
            {
                StopBalanceUpdateLoop(_futureUserHandler);
                TradingCore.SymbolsManager.OnListing -= OnSymbolListed;
            }

            OnStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ConnectionIssueReason? LastConnectionIssue { get; private set; }

    public virtual RiskTiersLoadStatus RiskTiersLoadStatus { get; protected set; }
    public SyncDateTime SyncDateTime { get; private set; }
    public string BaseURL => BinanceConsts.DefaultFuturesBaseUrl;

    [IgnoreDataMember]
    public ExchangeType ExchangeType => Owner.Type;

    [IgnoreDataMember]
    public bool AccountCanTrade { get; private set; } = true;

    [IgnoreDataMember]
    public bool IsRotten
    {
        get => _isRottenConnection;
        set
        {
            if (_isRottenConnection == value)
            {
                return;
            }

            _isRottenConnection = value;
            // This reads the value just stored, so true gives ConnectionLost and false clears the
            // issue.
            LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
            // A rotten connection shows as Reconnecting. When it recovers, Status follows the
            // stream's own status, or Disconnected when no stream handler exists. If that stream
            // status is Connected while the marker is set, the setter forces a disconnect.
            Status = IsRotten ? ConnectionStatus.Reconnecting : _futureUserHandler?.Status ?? ConnectionStatus.Disconnected;
        }
    }

    [IgnoreDataMember]
    public bool IsActive => Status == ConnectionStatus.Connected;

    [IgnoreDataMember]
    public DateTime? BannedUntil { get; set; }

    internal bool IsBanned
    {
        get => _isBanned;
        set
        {
            if (_isBanned == value)
            {
                return;
            }

            _isBanned = value;
            // The ban is mirrored onto the futures market data provider. Listeners of
            // IBannedStatusListener get the new state on the bus.
            Exchange.MarketDataProvider[SymbolType].IsBanned = value;
            ProgramCore.BusService.SendMessage(this, typeof(IBannedStatusListener), new BannedStatusMessage(_isBanned));
            // Lifting the ban clears LastConnectionIssue even if it held another reason.
            LastConnectionIssue  = value ? ConnectionIssueReason.ConnectionBanned : null;
        }
    }

    protected Dictionary<Symbol, LeverageSetupType> WaitedLeverages { get; set; } = new Dictionary<Symbol, LeverageSetupType>();
    protected IExchangeUserConnection Owner { get; init; }

    /// <summary>
    /// Looked up again from storage by the owner's exchange type on every access.
    /// </summary>
    [IgnoreDataMember]
    private IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

    /// <summary>
    /// Returns the round trip of the REST ping in milliseconds, or null when it fails. A
    /// successful ping is taken as proof the ban has lifted.
    /// </summary>
    public Task<long?> PingAsync(bool isLoggable) => PingOrderAPIAsync(isLoggable);

    /// <summary>
    /// Получить серверное время фьючерса
    /// </summary>
    public Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null) => RequestPingAsync(cancellationTokenSource);

    public Task<bool> PingListenKeyAsync(string listenKey) => SendPingListenKeyAsync(listenKey);

    /// <summary>
    /// Takes a new listen key from the exchange's authorizer, replacing the one held before.
    /// </summary>
    public Task<bool> AuthorizeAsync() => InitializeAccountAsync(string.Empty);

    public Task<bool> UpdateAssetsAsync() => LoadAccountAsync();

    /// <summary>
    /// Loads the account, open orders and algo orders; AccountCanTrade follows the loaded account.
    /// </summary>
    public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var result = await InitializeAsync(cancellationTokenSource).ConfigureAwait(false);
        // CanTrade is copied even when Result is false, so a failed load can still change
        // AccountCanTrade.
        AccountCanTrade = result.CanTrade;
        return result.Result;
    }

    public Task LoadTradesAsync(Symbol symbol) => SendGetAllUserTradesAsync(symbol);

    /// <summary>
    /// Opens the private stream on the listen key; a stream already open counts as done.
    /// </summary>
    public Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null) => InitializeStreamAsync(cancellationTokenSource);

    public bool IsSupportOrder(Order order)
    {
        // Every order is reported as supported; the order is not inspected.
        return true;
    }

    public Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID) => CancelAllOrders(symbol, senderID);
}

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
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;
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
    private readonly TimeSpan? _requestTimeout = TimeSpan.FromSeconds(20);
    private readonly HttpMessageHandler _handler;
    private readonly ConcurrentDictionary<string, List<Trade>> _recentTrades = new(StringComparer.Ordinal); // Recent trades by symbol (ASSET_SIDE key)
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
                    // this path.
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

    /// <summary>
    /// Sends ping request to exchange to measure connection latency.
    /// </summary>
    /// <param name="isLoggable">Whether to log the ping operation.</param>
    /// <returns>Round-trip time in milliseconds, or null if failed.</returns>
    public async Task<long?> PingAsync(bool isLoggable)
    {
        long? ping = await _restService.RestApiService.PingAsync();

        if (isLoggable && ping != null)
        {
            Exchange.Logger.WriteLine(LogMessageType.System, LogLevelType.Info, $"Ping: {ping}", Owner);
        }

        // Update ping for MonitoringInfo
        if (ping is long p)
        {
            ProgramCore.BusService.SendMessage(Owner.MonitoringInfo, Owner, p);
        }

        return ping;
    }

    /// <summary>
    /// Synchronizes local time with server time using multiple samples.
    /// </summary>
    /// <param name="cancellationTokenSource">Token to cancel operation.</param>
    /// <returns>Synchronized time information.</returns>
    public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // The REST service is created in InitializeAccountAsync, so this check fails if time sync
        // runs before it.
        if (_restService == null)
        {
            throw new Exception("GetServerTimeAsync: CreateAccountFuturesAsync must be executed first");
        }

        var iterationsCount = 15;

        List<long> serverTimes = [];
        var localDateTimes = new List<DateTime>();
        var delays = new List<long>();
        for (var i = 0; i < iterationsCount; i++)
        {
            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
            {
                return SyncDateTime.GetEmpty();
            }

            var localDateTime = DateTime.UtcNow;

            // The per-request timeout is rounded up to whole seconds. Example: 20 s stays 20, and
            // 20.3 s would become 21.
            var requestTimeOuts = (int)Math.Ceiling(_requestTimeout!.Value.TotalSeconds);

            using var httpClient = new HttpClient
            {
                Timeout = new TimeSpan(TimeSpan.TicksPerSecond * requestTimeOuts)
            };

            Stopwatch sw = Stopwatch.StartNew();

            var isSuccess = false;
            try
            {
                using var response = await httpClient.GetAsync($"{BaseURL}/api/v4/futures/{(int)Exchange.ServerType}/time");

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    // A non-OK reply or an empty body still uses up one of the fifteen attempts.
                    // Only successful samples are counted in delays and localDateTimes.
                    continue;
                }

                var timeResponse = System.Text.Json.JsonSerializer.Deserialize<JsonGateIoSpotTimeResponse>(content);

                if (timeResponse == null)
                {
                    continue;
                }

                var serverDateTime = (long)timeResponse.TimeMs;

                isSuccess = true;
                AddServerTime(serverDateTime);

                // Technological stop
                Task.Delay(342, default).Wait();
            }
            catch (Exception ex)
            {
               
            }
            finally
            {
                sw.Stop();

                if (isSuccess)
                {
                    // The stopwatch time includes the 342 ms wait done before the finally block
                    // runs, so each stored delay is at least that long.
                    delays.Add(sw.ElapsedMilliseconds);
                    localDateTimes.Add(localDateTime);
                }
            }
        }

        int iterationDelay = 100;

        // Calculate the offsets of the local time from the server ones at the time of synchronization.

        var offsets = new List<TimeSpan>();
        for (var i = 0; i < serverTimes.Count; i++)
        {
            // Each offset compares only time of day, shifted by the fixed 100 ms delay. The lists
            // line up by index, so serverTimes and localDateTimes must hold the same number of
            // entries.
            offsets.Add(localDateTimes[i].AddMilliseconds(iterationDelay).TimeOfDay - new DateTime(serverTimes[i]).TimeOfDay);
        }

        // Find the average offset of the local time from the server time.

        var startDateTime = DateTime.UtcNow;

        // Each offset gets the current ticks added before averaging and subtracted after, which
        // keeps the average near a real date. Example: offsets of +10 ms and +30 ms give +20 ms.
        // With no samples the offset is zero.
        TimeSpan averageUtcOffset = offsets.Count != 0 ? TimeSpan.FromTicks((long)offsets.Average(o => o.Ticks + startDateTime.Ticks) - startDateTime.Ticks) : TimeSpan.Zero;

        //DateTime = SourceSyncTime + error = (SourceTime + (DateTime.Now - SourceSyncTime)) <--- error ---- (SourceTime + (DateTime.Now - SourceSyncTime) + rtt / 2)
        SyncDateTime = new SyncDateTime(averageUtcOffset, DateTime.UtcNow,
                                          Owner, new TimeSpan(((long)(TimeSpan.TicksPerMillisecond * iterationDelay) + TimeSpan.TicksPerMillisecond / 2) / 2),
                                          iterationsCount);

        ProgramCore.BusService.SendMessage(this, typeof(SyncDateTimeListener), new SyncDateTimeMessage(SyncDateTime));

        return SyncDateTime;
    }

    /// <summary>
    /// Initializes account and loads all futures trading data.
    /// </summary>
    /// <param name="cancellationTokenSource">Token to cancel operation.</param>
    /// <returns>True if initialization succeeded, false otherwise.</returns>
    public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: start", Owner);

        // Step 1: Create API service instances
        _restService = new GateIoRestService(HttpHandler, Exchange, [Owner.APIKey, Owner.SecretKey, Owner.Passphrase], BaseURL, Owner);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after CreateAccountFuturesAsync [RestService: {_restService.RestApiService == null}]", Owner);

        // Step 2: Set API key permission flags.
        _accountCanTrade = Owner.APIKey.IsTradesAllowed == true;

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after AccountCanTrade", Owner);

        // Step 3: Synchronize local time with server
        SyncDateTime = await GetServerTimeAsync();

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after GetServerTimeAsync", Owner);

        // Step 4: Get account information

        var (isSuccess, balance) = await _restService.SendQueryBalance();

        if (isSuccess == false)
        {
            return false;
        }

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after GetAccountInfoAsync", Owner);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: start UpdateBalances", Owner);

        // The account for this symbol type is cleared before the fresh balance is written, so no
        // entries are left over from a previous session.
        Owner.Account.ClearAccount(SymbolType);

        Owner.Account.UpdateBalances(
            [new Balance
            {
                Asset = balance.Asset,
                FreeBalance = balance.Free,
                BlockBalance = balance.Used
            }],
            [], SymbolType);
        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: end UpdateBalances", Owner);

        var (isSuccessFuturesOpenOrderResponse, futuresOpenOrderResponse) = await _restService.SendQueryFuturesOpenOrders();

        if (isSuccessFuturesOpenOrderResponse == false)
        {
            return false;
        }

        // Orders are keyed by Id, so two open orders with the same Id would throw here.
        Owner.Account.UpdateOpenedOrders(futuresOpenOrderResponse!.Select(z => z.MapToOrder(GetOrderMappingInfo())).ToDictionary(x => x.Id), SymbolType);
        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after GetFuturesOpenOrdersAsync", Owner);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after UpdateOpenedOrders", Owner);

        var (isSuccessCurrentPositionsResponse, currentPositionsResponse) = await _restService.SendQueryAccountPositions();

        if (isSuccessCurrentPositionsResponse == false)
        {
            return false;
        }

        _positions.Clear();
        foreach (var pos in currentPositionsResponse)
        {
            // An unknown contract aborts the whole initialization with an exception instead of
            // skipping that position.
            Symbol symbol = Symbols.GetSymbolBase(SymbolKind.Future, pos.Contract)
                ?? throw new ArgumentException($"Symbol {pos.Contract} not found [GateIo]");

            _positions[symbol] = pos;
        }

        Owner.Account.UpdateFuturePositions(_positions.Values.Select(position => new FuturesPosition
        {
            Symbol = Symbols.GetSymbolBase(SymbolKind.Future, position.Contract)
                ?? throw new ArgumentException($"Symbol {position.Contract} not found [GateIo]"),
            Type = PositionSide.Long,
            LeverageType = position.Mode switch
            {
                GateIoFuturesPositionMode.DualLong => PositionMarginMode.Hedged,
                GateIoFuturesPositionMode.DualShort => PositionMarginMode.Hedged,
                GateIoFuturesPositionMode.Single => position.Leverage == "0" ? PositionMarginMode.Cross : PositionMarginMode.Isolated,
                _ => throw new Exception($"Unknown PositionMode {position.Mode} [{Exchange.Type}]"),
            },
            PositionStopLoss = null, // Not used for GateIo
            PositionTakeProfit = null, // Not used for GateIo
            TrailingDelta = null, // Not used for GateIo
            TrailingTakeProfitPrice = null, // Not used for GateIo
            Leverage = position.Leverage == "0" ? int.Parse(position.CrossLeverageLimit) : int.Parse(position.Leverage),
            Quantity = Math.Abs(position.Size),
            EntryPrice = position.EntryPrice,
            BreakEvenPrice = position.EntryPrice,
            MarkPrice = position.MarkPrice,
            TimestampUnsigned = DateTimeOffset.FromUnixTimeSeconds(position.UpdatedAt).ToUnixTimeMilliseconds(),
            QuoteProfit = position.RealisedPnl,
        }).ToList());

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: after UpdateFuturePositions", Owner);

        var contracts = await _restService.GetFuturesContractsAsync();
        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: retrieved {contracts.Count} contracts", Owner);

        // 1. Build presentSymbols
        var presentSymbols = contracts
            .Where(z => z.InDelisting != true)
            .Select(z => Symbols.GetSymbolFromExchange(SymbolKind.Future, z.Name, Exchange.Type))
            .ToHashSet();

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: built presentSymbols [{presentSymbols.Count}]", Owner);

        // 2. Rebuild risk tiers, fee rates and multiplier symbols
        _riskTiers = contracts
            .Where(z => z.InDelisting != true)
            .Select(c => new
            {
                Symbol = Symbols.GetSymbolFromExchange(SymbolKind.Future, c.Name, Exchange.Type),
                RiskLimitTable = new SortedDictionary<decimal, GateIoFuturesRiskTier>
                {
                    { 0, new GateIoFuturesRiskTier {
                        Tier = 1,
                        LeverageMax = (int)c.LeverageMax,
                        Maintenance = 0m,
                        MaintenanceUpperBound = c.OrderSizeMax ?? int.MaxValue,
                        MaintenanceLowerBound = 0
                    }}
                }
            })
            .ToDictionary(z => z.Symbol, z => z.RiskLimitTable);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] Loaded {_riskTiers.Count} multiplier contracts", Owner);

        _feeRates = contracts
            .Where(z => z.InDelisting != true)
            .Select(c => new
            {
                Symbol = Symbols.GetSymbolFromExchange(SymbolKind.Future, c.Name, Exchange.Type),
                Rate = new GateIoFuturesFeeRate
                {
                    Maker = c.MarkerFeeRate ?? 0,
                    Taker = c.TakerFeeRate ?? 0
                }
            })
            .ToDictionary(z => z.Symbol, z => z.Rate);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] Loaded {_feeRates.Count} multiplier contracts", Owner);

        _multiplierSymbols = contracts
            .Where(z => z.InDelisting != true)
            .Where(c => c.OrderMultiplier != 1)
            .Select(c => Symbols.GetSymbolFromExchange(SymbolKind.Future, c.Name, Exchange.Type))
            .ToHashSet(new SymbolEqualityComparer());

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] Loaded {_multiplierSymbols.Count} multiplier contracts", Owner);

        // Process orders that may have been filled while disconnected
        await ProcessDisconnectedOrdersAsync(ProcessDisconnectedContext.FromReconnect);

        Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Info, $"[GateIo FuturesUserConnection] InitializeAccountAsync: end ProcessDisconnectedOrdersAsync", Owner);

        return true;
    }

    /// <summary>
    /// Initializes WebSocket connections for real-time updates.
    /// </summary>
    /// <param name="cancellationTokenSource">Token to cancel operation.</param>
    /// <returns>True if initialization succeeded, false otherwise.</returns>
    public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_restService == null)
        {
            throw new Exception("InitializeSocketAsync: CreateAccountFuturesAsync must be executed first");
        }

        var settles = Enum.GetValues<GateIoFuturesSettleAssetType>();
        Dictionary<GateIoFuturesSettleAssetType, GateIoWebSocketParameters> webSocketParametersBySettle = [];

        foreach (var settle in settles)
        {
            // One set of socket parameters is built for every settle asset, so every settle asset
            // gets its own socket.
            GateIoWebSocketParameters parameters = new GateIoFuturesWebSocketParametersFactory().Create(Exchange, Owner, settle);

            webSocketParametersBySettle[settle] = parameters;
        }

        using (_webSocketsLock.EnterScope())
        {
            _webSockets = webSocketParametersBySettle.ToDictionary(
                kvp => kvp.Key,
                kvp => new ExchangeWebSocket(Exchange, kvp.Value, Owner.Type)
            );
        }

        foreach (var socket in _webSockets.Values)
        {
            // The handler is removed before it is added, so calling this again never attaches the
            // same handler twice.
            socket.StatusChanged -= OnWebSocketStatusChanged;
            socket.StatusChanged += OnWebSocketStatusChanged;

            using (_webSocketStatesLock.EnterScope())
            {
                // Every new socket starts out recorded as Closed until its status events arrive.
                _webSocketStates[socket] = WebSocketState.Closed;
            }

            socket.OnReceiveMessage -= OnWebSocketMessage;
            socket.OnReceiveMessage += OnWebSocketMessage;
        }

        return true;
    }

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

        try
        {
            // Dual position mode is requested on every connect. If that fails, the connection goes
            // ahead in the current mode.
            await _restService.SendUpdateDualModeAsync(true);
        }
        catch (Exception ex)
        {
            Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Error, $"[GateIo FuturesUserConnection] Failed to change position mode: {ex.Message}",
                Owner);

            // We don't interrupt the connection because it can work and in one position mode
        }

        // If there is trading on the account, then we connect to the private WebSocket
        if (IsSupportOrder(null) == false)
        {
            Status = ConnectionStatus.Connected;

            return true;
        }

        var isSuccess = await StartAsync(cancellationTokenSource);

        return isSuccess;
    }

    /// <summary>
    /// Disconnects from exchange and cleans up WebSocket and timer resources.
    /// Safe to call multiple times. Waits for graceful WebSocket closure.
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Check whether any socket was started before closing them, because that decides below
        // whether the account is cleared.
        bool wasConnected = _webSockets.Values.Any(x => x.IsStarted);

        _restService.RestApiService.Client.Dispose();

        foreach (var socket in _webSockets.Values)
        {
            lock (_webSocketStatesLock)
            {
                // The state is set to Closing before the socket closes, so status events fired
                // during the close can see that it was requested.
                _webSocketStates[socket] = WebSocketState.Closing;
            }
            await socket.CloseAsync();

            socket.StatusChanged -= OnWebSocketStatusChanged;
            socket.OnReceiveMessage -= OnWebSocketMessage;
        }

        // The open-order subscription is reset before the status change, so status listeners never
        // see Disconnected next to a live subscription.
        OpenOrderSubscriptionStatus = Braroro.Enums.PrivateSocketStatus.Disconnected;

        Status = ConnectionStatus.Disconnected;

        if (wasConnected)
        {
            Owner.Account.ClearAccount(SymbolType);
            _isAccountInitialized = false;
        }
    }

    /// <summary>
    /// Disposes resources and cancels all pending operations.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);

        _restService.RestApiService.Dispose();

        List<ExchangeWebSocket> sockets;
        using (_webSocketsLock.EnterScope())
        {
            sockets = _webSockets.Values.ToList();
        }

        foreach (var socket in sockets)
        {
            await socket.DisposeAsync();
        }

        // The connection token is cancelled after the sockets are disposed, so work still tied to
        // it stops last.
        using (_connectionCtsLock.EnterScope())
            _connectionCts?.Cancel();
    }

    #region Trading

    /// <summary>
    /// Places a new order on the exchange.
    /// </summary>
    /// <param name="order">Order to place.</param>
    /// <param name="senderID">Sender identifier for tracking.</param>
    /// <exception cref="BadNetworkTransportException">Thrown when account trading is disabled.</exception>
    public async Task PlaceNewOrderAsync(Order order, string senderID)
    {
        if (!AccountCanTrade)
            throw new BadNetworkTransportException(TradeApp.Core.Cef.Handlers.LanguageProvider.Current["message_no_permission_to_place_orders"]);

        // Register order before placement to track its lifecycle
        bool alreadyExists = Owner.Account.OpenedOrders.ContainsKey(order.Id);
        if (alreadyExists)
            throw new ArgumentException($"[GateIoFutures] Order {order.Id} is already tracked");
        // The order is registered before the request is sent, so a socket confirmation that
        // arrives first can still find it.
        Owner.Account.AddOpenedOrder(order);
        StoreOrderMetadata(order, 0);

        var internalSettle = GateIoEnumConverters.ConvertToSettleAssetType(order.Symbol.QuoteAsset);

        bool isSuccess = false;

        try
        {
            isSuccess = await _webSockets[internalSettle].RestApiService.PlaceOrderAsync(order);

            // DO NOT call OnOrderPlaced here! It will be raised when WebSocket confirms the order.
            // Calling it here causes double-raising when WebSocket also sends confirmation.
        }
        catch (GateIoApiException apx)
        {
            Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Error, apx.Message, Owner);
        }
        catch (Exception ex)
        {
            Exchange.Logger.WriteLine(LogMessageType.Connection, LogLevelType.Error, ex.Message, Owner);
        }

        // On failure the placed-error event fires, the cooldown is reset, and both the tracked
        // order and its metadata are removed. Removal from the account is started but not awaited.
        if (!isSuccess)
        {
            _onOrderPlacedError?.Invoke(this, new OrderIdInfo(order.Id, senderID));
            _webSockets[internalSettle].RestApiService.ResetCooldown();
            _ = Owner.Account.RemoveOpenedOrdersAsync([order]);
            GetAndRemoveOrderMetadata(order.Id);
        }
    }

    /// <summary>
    /// Checks if the connection supports a specific order type.
    /// </summary>
    /// <param name="order">The order to check. Can be null (e.g., when checking connection capabilities before order creation).</param>
    /// <returns>True if the order type is supported, false otherwise.</returns>
    public bool IsSupportOrder(Models.TradingSystem.Order? order)
    {
        return true;
    }

    /// <summary>
    /// Cancels an existing order on the exchange.
    /// </summary>
    /// <param name="order">Order to cancel.</param>
    /// <param name="senderID">Sender identifier for tracking.</param>
    /// <exception cref="BadNetworkTransportException">Thrown when account trading is disabled.</exception>
    public async Task CancelOrderAsync(Order order, string senderID)
    {
        if (!AccountCanTrade)
            throw new BadNetworkTransportException(TradeApp.Core.Cef.Handlers.LanguageProvider.Current["message_no_permission_to_place_orders"]);

        // The order status is deliberately set, otherwise, if the messages from the socket and the request from the Rest API about the cancellation of the order arrive quickly, it may happen that 
        // when receiving a message from the socket, the order will not be in the order manager's dictionary and the event will not be raised. After which the application waits for the event from the Rest API

        order.Status = global::Braroro.Enums.OrderStatus.CancellingT;

        var internalSettle = GateIoEnumConverters.ConvertToSettleAssetType(order.Symbol.QuoteAsset);

        var isSuccess = await SendCancelOrderAsync(order);

        if (isSuccess == false)
        {
            _onOrderCancelledError?.Invoke(this, new OrderIdInfo(order.Id, senderID));

            // Only a failed cancel resets the cooldown of that settle asset's socket service.
            _webSockets[internalSettle].RestApiService.ResetCooldown();
            return;
        }

        // DO NOT call OnOrderCancelled here! It will be raised when WebSocket confirms the cancellation.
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
            // Stop orders never join a batch. Each one goes through CancelStopOrder on its own,
            // whatever its settle asset.
            if (order.Type is OrderType.StopLimit or OrderType.StopMarket)
            {
                CancelStopOrder(order, senderID);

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
                CancelOrdersBatch(ordersBySettleValue, internalSettle, senderID);
                // Swap in a fresh list rather than clearing the flushed one, because
                // CancelOrdersBatch still holds a reference to the list it was given.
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
                CancelOrdersBatch(ordersBySettle[settle], settle, senderID);
            }
        }

        return Task.CompletedTask;
    }
#endregion
}

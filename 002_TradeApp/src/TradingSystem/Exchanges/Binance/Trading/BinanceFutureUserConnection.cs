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
    private TimeSpan? Timeout { get; } = TimeSpan.FromSeconds(20);
    private readonly Lock _startLock = new Lock();

    private readonly Dictionary<Symbol, SortedDictionary<decimal, BinanceFuturesRiskTier>> _riskTiers = new Dictionary<Symbol, SortedDictionary<decimal, BinanceFuturesRiskTier>>();
    private readonly Lock _riskTiersLock = new Lock();

    private readonly Lock _loadTradesLock = new Lock();
    private readonly Lock _loadBannedStatusLock = new Lock();
    private readonly Dictionary<string, BinanceAdlRank> _adlRanks = new Dictionary<string, BinanceAdlRank>(StringComparer.OrdinalIgnoreCase);
    private IListenKey? _listenKey;
    private ExchangeWebSocket? _futureUserHandler;
    private BinanceRestService? _restService;
    private bool _isSetupAssets;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private bool _forceDisconectMarker = false;
    private bool _isRottenConnection = false;
    private bool _isBanned = false;
    private CancellationTokenSource? _cancellationTokenSource;
    private CancellationTokenSource? _balanceUpdateLoopTokenSource;
    private Task? _balanceUpdateLoopTask;
    private int _isBalanceUpdateLoopRunning;
    private int _isBalanceUpdateInProgress;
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

    /// <summary>
    /// Setter runs only on a real change. Leaving Connected sets the force-disconnect marker. While
    /// it is set, a later move to Disconnected cancels the start token and clears the futures
    /// account. A later attempt to go back to Connected starts a disconnect and returns before the
    /// bus message or the field update.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _status;
        private set
        {
            if (value == _status)
            {
                return;
            }

            // Once the marker is set here, nothing shown clears it. So every later Connected
            // transition on this instance takes the disconnect branch below.
            if (_status == ConnectionStatus.Connected)
            {
                _forceDisconectMarker = true;
            }
            else if (_forceDisconectMarker)
            {
                if (value == ConnectionStatus.Disconnected)
                {
                    // The start token source is swapped and disposed under the same lock
                    // elsewhere, so cancel is taken under it to avoid touching a disposed source.
                    using (_startLock.EnterScope()) _cancellationTokenSource?.Cancel();
                    Owner.Account.ClearAccount(SymbolType);
                }

                if (value == ConnectionStatus.Connected)
                {
                    // Fire-and-forget: the status stays unchanged and no event is raised. Any
                    // exception from the disconnect is not observed here.
                    _ = DisconnectAsync().ConfigureAwait(false);
                    return;
                }
            }
            else if (value == ConnectionStatus.Connected)
            {
                // On a first Connected transition, any pending start token is cancelled, disposed
                // and dropped, so later starts begin with no source.
                using (_startLock.EnterScope())
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = null;
                }
            }

            // The bus is told before _status is assigned, so listeners that read Status during the
            // send still see the old value.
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
                // Subscribing and unsubscribing follow the state change. The early return on equal
                // values keeps a repeated Connected from adding a second OnListing handler.
                LoadBalanceUpdateLoop();
                TradingCore.SymbolsManager.OnListing += SymbolsManagerOnOnListing;
            }
            else
            {
                StopBalanceUpdateLoop(_futureUserHandler);
                TradingCore.SymbolsManager.OnListing -= SymbolsManagerOnOnListing;
            }

            OnStatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ConnectionIssueReason? LastConnectionIssue { get; private set; }

    public virtual RiskTiersLoadStatus RiskTiersLoadStatus { get; protected set; }
    public SyncDateTime SyncDateTime { get; private set; }
    public string BaseURL => "https://fapi.binance.com";

    [IgnoreDataMember]
    public ExchangeType ExchangeType => Owner.Type;

    [IgnoreDataMember]
    public bool AccountCanTrade { get; private set; } = true;

    [IgnoreDataMember]
    public bool IsRotten
    {
        get => _isRottenConnection;
        // Turning rotten reports Reconnecting. Clearing it takes the socket's own status, or
        // Disconnected when no socket exists. This assignment runs the Status setter with all its
        // side effects.
        set
        {
            if (_isRottenConnection == value)
            {
                return;
            }

            _isRottenConnection = value;
            LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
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
        // A real change is mirrored into the market data provider for this symbol type and
        // broadcast to IBannedStatusListener. The connection issue is set or cleared to match.
        set
        {
            if (_isBanned == value)
            {
                return;
            }

            _isBanned = value;
            Exchange.MarketDataProvider[SymbolType].IsBanned = value;
            ProgramCore.BusService.SendMessage(this, typeof(IBannedStatusListener), new BannedStatusMessage(_isBanned));
            LastConnectionIssue  = value ? ConnectionIssueReason.ConnectionBanned : null;
        }
    }

    protected Dictionary<Symbol, LeverageSetupType> WaitedLeverages { get; set; } = new Dictionary<Symbol, LeverageSetupType>();
    protected IExchangeUserConnection Owner { get; init; }

    [IgnoreDataMember]
    private IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

    /// <summary>
    /// Returns the server time in milliseconds, or null on a non-OK code or unparsable body. A
    /// successful ping is taken as proof the ban has lifted.
    /// </summary>
    public async Task<long?> PingAsync(bool isLoggable)
    {
        var response = await GetPingAsync(isLoggable);
        if (response?.Code != HttpStatusCode.OK)
        {
            TradingCore.Log(LoggingLevel.Warning, $"[{GetType().Name}] Ping failed for {ExchangeType}: {response?.Code}", new EventId(403) );
            return null;
        }
        var data = response?.Content.Get<BinanceServerTimeRestModel>();

        if(data is  null)
        {
            TradingCore.Log(LoggingLevel.Warning, $"[{GetType().Name}] Parsing ping failed for {ExchangeType}", new EventId(403) );
            return null;
        }
   
        IsBanned = false;
        return data.ServerTime;
    }

    /// <summary>
    /// Получить серверное время фьючерса
    /// </summary>
    public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var response = await GetServerTimeResponseAsync(cancellationTokenSource);
        if (response.Code != HttpStatusCode.OK)
        {
            TradingCore.Log(LoggingLevel.Warning, $"[{GetType().Name}] GetServerTimeAsync failed for {ExchangeType}: {response.Code}", new EventId(403));
            return default;
        }

        var data = response.Content.Get<BinanceServerTimeRestModel>();
        if (data is null)
        {
            var rawContent = SimpleHttp.TryReadContentString(response);
            TradingCore.Log(LoggingLevel.Warning, $"[{GetType().Name}] GetServerTimeAsync parse failed for {ExchangeType}, rawContent={rawContent}", new EventId(403));
            return default;
        }

        return new SyncDateTime( DateTimeOffset.FromUnixTimeMilliseconds(data.ServerTime).UtcDateTime);
    }

    public async Task<bool> PingListenKeyAsync(string listenKey)
    {
        var response = await GetResponseListenKeyAsync(listenKey);

        if (response.Code != HttpStatusCode.OK)
        {
            TradingCore.Log(LoggingLevel.Error, $"[{GetType().Name}] Failed PingListenKeyAsync: [{response.Code}] {response.ErrorReason}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Создает listenKey для всех типов аккаунтов. listenKey создается единожды при получении, обновление ключа приводит к сбросу ранее созданного
    /// </summary>
    public async Task<string> CreateListenKeyAsync()
    {
        var response = await GetPostResponseListenKeyAsync(TimeSpan.FromMilliseconds(5000));

        if (response.Code != HttpStatusCode.OK)
        {
            TradingCore.Log(LoggingLevel.Error, $"Failed CreateListenKeyAsync: [{response.Code}] {response.ErrorReason}");
            return string.Empty;
        }

        return response.Content.Get<BinanceSpotListenKeyRestModel>()?.ListenKey ?? string.Empty;
    }

    /// <summary>
    /// Refreshes the key through the POST endpoint and writes it into the existing _listenKey
    /// object. _listenKey must be set before this is called.
    /// </summary>
    public async Task<bool> AuthorizeAsync()
    {
        var response = await PostBinanceListenKeyAsync();
        if (response.Code != HttpStatusCode.OK)
        {
            TradingCore.Log(LoggingLevel.Error, $"Failed UpdateListenKey: [{response.Code}] {response.ErrorReason}");
            return false;
        }

        var model = response.Content.Get<BinanceSpotListenKeyRestModel>();
        if (model! is null)
        {
            TradingCore.Log(LoggingLevel.Error, $"Failed UpdateListenKey parse: {response.GetContentString()}");

            return false;
        }

        _listenKey.ListenKey = model.ListenKey;
        return true;
    }

    public async Task<bool> UpdateAssetsAsync()
    {
        var response = await GetAccountAssetsIndexAsync();
        if (response.Code != HttpStatusCode.OK)
        {
            TradingCore.Log(LoggingLevel.Error, $"Failed UpdateAssetAsync: [{response.Code}] {response.ErrorReason}");
            return false;
        }

        var model = response.UTF8Content.ToObject<List<MultiAssetsUserModeModel>>();
        if (model! is null)
        {
            TradingCore.Log(LoggingLevel.Error, $"Failed UpdateAssetAsync parse: {response.GetContentString()}");

            return false;
        }

        foreach (var asset in model)
        {
            Owner.Account[AccountBalanceType.Margin][asset.Asset].IsMultiAssetsMode = asset.MultiAssetsMargin;
        }

        return true;
    }

    /// <summary>
    /// AccountCanTrade is false only while the balance is replaced. If ToSpotAccountBalance throws,
    /// it stays false, because no finally block restores it.
    /// </summary>
    public async Task<bool> InitializeAccountAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var response = await GetAccountInfoAsync(cancellationTokenSource);
        if (response?.Code != HttpStatusCode.OK)
        {
            TradingCore.Log(LoggingLevel.Critical, $"Failed InitializeAccountAsync: [{response?.Code}] {response?.ErrorReason}");
            return false;
        }

        var model = response.Content.Get<BinanceFuturesAccountModel>();

        if (model! is null)
        {
            TradingCore.Log(LoggingLevel.Critical, $"Failed InitializeAccountAsync parse: {response.GetContentString()}");
            return false;
        }

        AccountCanTrade = false;
        Owner.Account.ValidateBalance();
        Owner.Account[AccountBalanceType.Spot] = model.ToSpotAccountBalance(Owner.Account[AccountBalanceType.Spot]);
        Owner.Account.ValidateBalance();
        AccountCanTrade = true;
        return true;
    }

    public async Task LoadTradesAsync(Symbol symbol)
    {
        // Non-blocking guard: a call that arrives while another load is running returns at once
        // without loading. Monitor is held across awaits, so Exit can run on another thread. That
        // only works while the continuation keeps the same thread.
        if (!Monitor.TryEnter(_loadTradesLock))
        {
            return;
        }

        try
        {
            var response = await GetTradesAsync(symbol);
            if (response.Code != HttpStatusCode.OK)
            {
                TradingCore.Log(LoggingLevel.Error, $"Failed LoadTradesAsync: [{response.Code}] {response.ErrorReason}");
                return;
            }

            var model = response.Content.Get<IEnumerable<BinanceTradeModel>>();
            if (model! is null)
            {
                TradingCore.Log(LoggingLevel.Critical, $"Failed LoadTradesAsync parse: {response.GetContentString()}");
                return;
            }

            Owner.Account.ValidateBalance();
            var trades = model.Select(a => a.ToTrade(symbol));
            // Zero balances for both assets are ensured before trades are added, so the trade
            // handling finds entries for the pair.
            Owner.Account[AccountBalanceType.Spot].AddZeroBalance(symbol.SecondAsset);
            Owner.Account[AccountBalanceType.Spot].AddZeroBalance(symbol.FirstAsset);
            Owner.Account.ValidateBalance();

            foreach (var trade in trades)
            {
                Exchange.TradesProvider.Trades.Add(symbol, trade);
            }

            Owner.Account.ValidateBalance();
        }
        catch (Exception exception)
        {
            TradingCore.Log(LoggingLevel.Critical, exception);
            throw;
        }
        finally
        {
            Monitor.Exit(_loadTradesLock);
        }
    }

    /// <summary>
    /// With no listen key, nothing is set up and true is still returned. A broken socket is dropped
    /// and re-initialised in the background without the caller's token, while this call goes on and
    /// returns true.
    /// </summary>
    public async Task<bool> InitializeSocketAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        _isSetupAssets = false;
        if (_listenKey is not null)
        {
            _futureUserHandler ??= new ExchangeWebSocket(_listenKey, Owner);
            if (!await InitializeAccountAsync(cancellationTokenSource))
            {
                return false;
            }

            if (_futureUserHandler.IsBroken)
            {
                _futureUserHandler.Dispose();
                _futureUserHandler = null;
                _ = InitializeSocketAsync().ConfigureAwait(false);
            }

            _restService?.Dispose();
            _restService = new BinanceRestService(this, cancellationTokenSource);
        }

        _isSetupAssets = true;
        return true;
    }

    /// <summary>
    /// A rotten connection is first torn down, then connect is retried by recursion. Any exception
    /// in that path becomes false.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_isRottenConnection)
        {
            try
            {
                TradingCore.Log(LoggingLevel.Warning, "[KOTM] Attempting to reconnect", new EventId(9999));
                TradingCore.Log(LoggingLevel.Warning, $"[KOTM] Reconnection attempt for {ExchangeType}", new EventId(9999));
                await DisconnectAsync();
                return await ConnectAsync(cancellationTokenSource);
            }
            catch
            {
                return false;
            }
        }
        // Already Connected or Reconnecting counts as success, so a repeat call does not open a
        // second session.
        switch (_status)
        {
            case ConnectionStatus.Connected:
            case ConnectionStatus.Reconnecting: return true;
        }
        cancellationTokenSource?.Token.ThrowIfCancellationRequested();

        // The fill step runs only when the connect succeeds. A failure is reported as NotConnected
        // if the status is still Disconnected, otherwise as Timeout.
        var result = await OriginalConnectAsync(cancellationTokenSource) && await FillDataAfterConnectedAsync(cancellationTokenSource);

        if (result)
        {
            LastConnectionIssue = null;
        }
        else
        {
            LastConnectionIssue = _status == ConnectionStatus.Disconnected
                                ? ConnectionIssueReason.NotConnected
                                : ConnectionIssueReason.Timeout;
        }

        return result;
    }

    public async Task DisconnectAsync()
    {
        // A rotten connection skips closing the key and socket and releases only the REST service
        // and the ban flag.
        if (!_isRottenConnection)
        {
            await CloseListenKeyAsync();
            StopBalanceUpdateLoop(_futureUserHandler);
            if (_futureUserHandler is not null)
            {
                await _futureUserHandler.DisconnectAsync();
            }
        }

        if (_restService is not null)
        {
            _restService.Dispose();
            _restService = null;
        }

        IsBanned = false;
    }

    public async Task PlaceNewOrderAsync(Order order, string senderID)
    {
        var response = await PostNewOrderAsync(order, senderID);
        if (response.Code == HttpStatusCode.OK)
        {
            return;
        }

        TradingCore.Log(LoggingLevel.Error, 
                        $"Failed PlaceNewOrderAsync: [{response.Code}] {response.ErrorReason}, " +
                                $"order: Symbol - [{order.Symbol.Name}], Id - [{order.Id}], Side - [{order.OrderSide}]," +
                                $" Type - [{order.OrderType}], Status - [{order.Status}], Price - [{order.Price}], origQty - [{order.Quantity}]");

        // Success raises no event here. Only failures are reported, through OnOrderPlacedError.
        OnOrderPlacedError?.Invoke(this, new OrderIdInfo(order.Symbol, order.Id));
    }

    public bool IsSupportOrder(Order order)
    {
        return true;
    }

    public async Task CancelOrderAsync(Order order, string senderID)
    {
        var response = await CancelOrderBaseAsync(order, senderID);
        if (response.Code == HttpStatusCode.OK)
        {
            OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(order));
            return;
        }
        TradingCore.Log(LoggingLevel.Error, $"Impossible delete order[orderId = {order.Id}]");
        OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.Symbol, order.Id));
    }

    /// <summary>
    /// Orders are sent per symbol in batches of at most 10. For example, 23 orders for one symbol
    /// go out as 10, 10 and 3. A failed batch is logged and skipped, and the later batches still go
    /// out.
    /// </summary>
    public async Task CancelOrdersAsync(List<Order> orders, string senderID)
    {
        var orderGroups = orders.GroupBy(a => a.Symbol);

        foreach (var ordersGroup in orderGroups)
        {
            var oneSymbolOrders = ordersGroup.ToList();

            while (oneSymbolOrders.Count != 0)
            {
                // Take is lazy but runs over the list object captured before the reassignment, so
                // each chunk keeps the orders that were taken.
                var toDeleteOrdersChunk = oneSymbolOrders.Take(10);
                oneSymbolOrders = oneSymbolOrders.Skip(10).ToList();
                var model = new BinanceCancelOrdersRestModel(toDeleteOrdersChunk.Select(a => a.ToBinanceFuturesOrder(Exchange)).ToList());
                var response = await PostCancelOrdersAsync(model, senderID);
                if (response.Code == HttpStatusCode.OK)
                {
                    OnOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(toDeleteOrdersChunk.ToList()));
                    continue;
                }

                TradingCore.Log(LoggingLevel.Error, $"Impossible delete orders: [{ordersGroup.Key.Name}]");
            }
        }
    }

    public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID)
    {
        var response = await PostCancelAllOrdersAsync(symbol, senderID);
        return response.Code == HttpStatusCode.OK;
    }
}

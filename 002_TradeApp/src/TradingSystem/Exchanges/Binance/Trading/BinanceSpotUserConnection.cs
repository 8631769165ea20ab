using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ProtoBuf;
using Serilog;
using System.Runtime.Serialization;
using System.Threading;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem;
using Braroro.Enums;
using Symbol = TradeApp.Models.TradingSystem.Symbol;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading
{
    internal partial class BinanceSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
    {
        private static readonly List<string> IgnoredErrors =
        [
            Errors.Binance.ISLATEST,
            Errors.Trading.ORDER_IS_ALREADY_CANCELLED,
            Errors.Trading.UNKNOWN_ORDER_SENT,
            Errors.Binance.SYSTEM_IS_BUSY,
            Errors.Binance.RATE_LIMIT_EXCEEDS,
            Errors.Binance.INTERVAL_ERROR,
            Errors.Trading.INVALID_WORKING_HEIGHT
        ];

        private readonly TimeSpan? _DEFAULT_EVENT_RESPONSE_TIMEOUT = TimeSpan.FromSeconds(20);

        private readonly string[] _urlPool =
        [
            "wss://ws-api.binance.com:443/ws-api/v3",
            "wss://ws-api.binance.com:9443/ws-api/v3",
        ];

        private readonly Lock _lock = new();

        #region События для инициализации
        private ExchangeWebSocket _userWebSocket;

        private WebSocketState _webSocketState;

        private BinanceRestService _binanceRestService;
        private bool _isRotten;

        private ConnectionStatus _status = ConnectionStatus.Disconnected;

        //защита от повторного исполнения свойства Owner.StatusChanged из-за отписывания слушателей в InitializeAccount
        private bool _isAccountInit;
        private bool _isFirstConnection;
        private bool _isBanned;
        
        private int _streamUrlIndex = -1;
        
        /// <summary>
        /// Сигнализация о том, что мы инициализируем аккаунт в процессе установления соединения, что не даст вызвать ConnectAsync повторно.
        /// </summary>
        private volatile bool _isUpdatingAssetsDuringStartup;

        private CancellationTokenSource _socketConnectCancellationTokenSource;

        private BinanceSignatureService _binanceSignatureService;

        private volatile bool _needUpdate;

        #endregion

        #region События торговой системы
        /// <summary>
        /// Поступление нового ордера.
        /// </summary>
        public event EventHandler<OrderPlacedEventArgs> OnOrderPlaced;

        /// <summary>
        /// Изменение статуса соединения.
        /// </summary>
        public event EventHandler<EventArgs> OnStatusChanged;

        /// <summary>
        /// Событие вызывается, когда ответ от сервера на размещение ордера 
        /// приходит с ошибкой.
        /// </summary>
        public event EventHandler<OrderIdInfo> OnOrderPlacedError;

        /// <summary>
        /// Обработчик события отмены ордера.
        /// </summary>
        public event EventHandler<OrderCancelledEventArgs> OnOrderCancelled;

        /// <summary>
        /// Обработчик события ошибки отмены ордера.
        /// </summary>
        public event EventHandler<OrderIdInfo> OnOrderCancelledError;

        /// <summary>
        /// Обработчик события отмены ордеров.
        /// </summary>
        public event EventHandler<OrdersCancelledEventArgs> OnOrdersCancelled;
        #endregion

        public SymbolType SymbolType => SymbolType.Spot;

        public ConnectionStatus Status
        {
            get => _status;
            private set
            {
                // Setting the same status again is a no-op. No bus message goes out and no event
                // is raised.
                if (value == _status) return;

                // Leaving Connected resets _isAccountInit. The other branches therefore run only
                // on a transition that does not start from Connected.
                if (_status == ConnectionStatus.Connected)
                    _isAccountInit = false;
                
                else if (_isAccountInit)
                {
                    // After the account was initialised, a drop to Disconnected stops any pending
                    // socket connect and clears this symbol type's account data.
                    if (value == ConnectionStatus.Disconnected)
                    {
                        lock (_lock) _socketConnectCancellationTokenSource?.Cancel();

                        Owner.Account.ClearAccount(SymbolType);
                    }
                    // The task is discarded on purpose so the setter never blocks. Failures inside
                    // StatusChangedAsync are not observed here.
                    if (value == ConnectionStatus.Connected) _ = StatusChangedAsync();
                }
                else if (value == ConnectionStatus.Connected)
                {
                    // Once connected without account init, the connect token source is no longer
                    // needed. It is cancelled, disposed and nulled under the lock, so Cancel in
                    // the other branch never runs on a disposed source.
                    lock (_lock)
                    {
                        _socketConnectCancellationTokenSource?.Cancel();
                        _socketConnectCancellationTokenSource?.Dispose();
                        _socketConnectCancellationTokenSource = null;
                    }
                }

                // The bus message goes out before _status is updated and before OnStatusChanged is
                // raised. Listeners reading Status from the bus handler still see the old value.
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value, GuidUtility.GenerateNotCryptoQualityGuid());

                _status = value;
                OnStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public TradeApp.Models.TradingSystem.SyncDateTime SyncDateTime { get; private set; }

        /// <summary>
        /// Измеряет задержку до сервера.
        /// </summary>
        public async Task<long?> PingAsync(bool isLoggable)
        {
            try
            {
                var time = Stopwatch.GetTimestamp();
                // Latency is measured in Stopwatch ticks around the ping request. A failed ping or
                // any exception gives null, never a throw.
                return await _binanceRestService.HttpGetPingAsync(isLoggable)
                    ? Stopwatch.GetElapsedTime(time).Ticks : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<SyncDateTime> GetServerTimeAsync(CancellationTokenSource cancellationTokenSource = null)
        {
            var time = (DateTime?)null;

            (cancellationTokenSource ?? new CancellationTokenSource(_DEFAULT_EVENT_RESPONSE_TIMEOUT.Value)).Token
                .Register(() => time = DateTime.Now);


            long? ping;
            DateTime serverTime;

            // The loop ends only when the registered token callback sets time. A successful sample
            // returns straight away. A failed ping repeats the loop with no delay until the token
            // fires, and then default is returned.
            while (time is null)
            {
                ping = await PingAsync(false);
                serverTime = await _binanceRestService.HttpGetServerTimeAsync(false);

                if (ping is null)
                    continue;

                // Moves the server time forward by half the round trip. For example, a ping of 80
                // ms sets the estimate 40 ms after the reported server time, on the assumption
                // that the request and the reply take about equal time.
                var now = serverTime + TimeSpan.FromTicks((long)ping / 2);

                // A null time makes this comparison false, so the first valid sample is always
                // taken. It only skips once the timeout callback has already set time.
                if (now >= time) continue;

                time = now;
                ping = (long)ping;
                
                return SyncDateTime = new (time.Value, ping.Value);
            }

            return default;
        }


        public string BaseURL => "https://api.binance.com";


        [IgnoreDataMember]
        public ExchangeType ExchangeType => Owner.Type;

        [IgnoreDataMember]
        public bool AccountCanTrade { get; private set; }

        public string DefaultUserStreamUrl
        {
            get
            {
                var index = BinanceLifecycle.StreamUrlIndex;
                // Only indexes 0 and 1 exist in _urlPool. Any other value falls back to the first
                // URL.
                if (index < 0 || index > 1) index = 0;
                return _urlPool[index];
            }
        }

        /// <summary>
        /// Указывает на то, что соединение устарело (К примеру, токен протух).
        /// В таком состоянии любое взаимодействие по аккаунту невозможно.
        /// </summary>
        [IgnoreDataMember]
        public bool IsRotten
        {
            get => _isRotten;
            set
            {
                if (_isRotten == value) return;
                _isRotten = value;
                
                // Rotten forces Reconnecting. Clearing it restores the socket's own status, or
                // Disconnected when no socket exists.
                LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
                Status = IsRotten ? ConnectionStatus.Reconnecting : _userWebSocket?.Status ?? ConnectionStatus.Disconnected;
            }
        }

        [IgnoreDataMember]
        public DateTime? BannedUntil { get; set; }

        /// <summary>
        /// Указывает на то, что соединение забанено.
        /// В таком состоянии коммутация (Установление подключения) запрещена.
        /// </summary>
        internal bool IsBanned
        {
            get => _isBanned;
            set
            {
                if (_isBanned == value)
                    return;

                _isBanned = value;

                // The ban is passed on to the market data provider of the same symbol type, so
                // both connections stay banned or unbanned together.
                Exchange.MarketDataProvider[SymbolType].IsBanned = value;

                ProgramCore.BusService.SendMessage(this, typeof(IBannedStatusListener), new BannedStatusMessage(_isBanned), 0L, null);

                LastConnectionIssue = value ? ConnectionIssueReason.ConnectionBanned : null;
            }
        }


        protected IExchangeUserConnection Owner { get; }
        protected HttpMessageHandler Handler { get; }
        [IgnoreDataMember]
        private IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

        public ConnectionIssueReason? LastConnectionIssue { get; private set; }

        public BinanceSpotUserConnection(IExchangeUserConnection owner, HttpMessageHandler handler = null)
        {
            Owner = owner;
            Handler = handler;
        }

        /// <summary>
        /// Инициализирует активы аккаунта.
        /// </summary>
        public async Task<bool> InitializeAccountAsync(CancellationTokenSource cancellationTokenSource = null)
        {
            // There are at most 30 attempts. Only a failed ping uses another one. Every other
            // failure or success returns at once, and an unexpected exception ends the loop.
            for (var attemptCount = 30; attemptCount > 0; attemptCount--)
            {
                //Приложение закрылось
                if (TradingCore.ClosingState) return false;

                try
                {
                    var time = await PingAsync(DefaultBinanceSettings.LoggingHTTPMessages);
                    if (time is null) continue;

                    if (_binanceRestService.Credentials.CurrentState is not { } state)
                    {
                        Log.Error(new InvalidOperationException(), "Account assets aren't initialized without Binance Account Info: binanceCredentials is null.");
                        Owner.Account.Assets = null;
                        return false;
                    }
                    Register();
                    // _needUpdate stays true if RequestAccountInfoAsync returns false or throws.
                    // It is reset only after a successful request.
                    _needUpdate = true;

                    if (!await RequestAccountInfoAsync(
                        _binanceRestService, cancellationTokenSource, state.Permissions,
                        Owner.Account, CurrentExchangeTokenManager.ExchangeToken, DefaultBinanceSettings.LoggingHTTPMessages
                    )) return false;

                    _needUpdate = false;

                    var assets = Owner.Account.Assets;
                        
                    // An empty account info response leaves assets null. That is treated as a
                    // failed initialisation, not as a zero balance.
                    if (assets is null)
                    {
                        Log.Error(new InvalidOperationException(), "Account assets aren't initialized without Binance Account Info: assets is null.");
                        Owner.Account.Assets = null;
                        return false;
                    }
                    
                    // The exchange-level account shares the same assets object as the owner's
                    // account.
                    Exchange.Account.Assets = assets;
                    Exchange.Account.IsUpdatedAssets = true;

                    Owner.Account.IsUpdatedAssets = true;
                    AccountCanTrade = true;

                    return true;
                }
                catch (HttpRequestException e)
                {
                    // A 429 and any other HTTP error end initialisation in the same way. The only
                    // difference is that the stack trace is printed.
                    if (e.StatusCode != System.Net.HttpStatusCode.TooManyRequests)
                    {
                        Log.Warning("BinanceSpotUserConnection.Error: {e}", e);
                        Console.WriteLine(e.StackTrace);
                        return false;
                    }

                    Log.Warning("BinanceSpotUserConnection.Error: {e}", e);
                    return false;
                }
                catch (Exception e)
                {
                    LogRecords.AddError(e);
                    Console.WriteLine(e.StackTrace);
                    break;
                }
            }

            return false;
        }

        public async Task<bool> InitializeSocketAsync(CancellationTokenSource cancellationTokenSource = null)
        {
            // The counter counts passes, not failures. Waiting out an active listen key or a null
            // socket uses one, and a failed reconnect uses one too.
            for (var attemptCount = 0; attemptCount < 30; attemptCount++)
            {
                try
                {
                    var lifecycle = BinanceLifecycle.CurrentExchangeTokenManager;
                    _streamUrlIndex = lifecycle?.AttemptsToConnectUserStream ?? -1;

                    InitializeSocketHandlers(out var initHandler, out var requestUpdateAccountHandler);

                    //Если уже есть подключение пользовательского сокета, ждем продолжительности жизни листенкей.
                    var listenKeyManger = lifecycle?.ListenKeyManager;

                    var listenKey = listenKeyManger?.ListenKey;
                    var cref = listenKeyManger?.LifecycleCancellationTokenSource;
                    // When a listen key and its lifetime source already exist, this waits for the
                    // provided lifetime and tries again. If that source is cancelled, Task.Delay
                    // throws and the catch ends the loop.
                    if (listenKey is not null && cref is not null)
                    {
                        await Task.Delay(listenKeyManger.ProvidedMilliseconds, cref.Token);
                        continue;
                    }

                    #region Инициализация сокета
                    _userWebSocket = new ExchangeWebSocket(
                        Owner.Exchange.MarketDataProvider[Owner.Exchange.Type, SymbolType.Spot],
                        ProgramCore.BusService, this, SendRequestEventHandler, CloseConnectionEventHandler,
                        CurrentExchangeTokenManager.ExchangeToken.Httproxy,
                        cancellationTokenSource, Handler
                    );
                    if (_userWebSocket is null) continue;
            
                    // A failed connect, a failed init handler or a failed account status request
                    // stops further attempts instead of retrying.
                    if (!await _binanceRestService.WebSocketConnectAsync(_userWebSocket)) break;
                    
                    _userWebSocket.OnClientMessageData += MessageHandler;
                    #endregion

                    if (!await initHandler) break;

                    #region задача "не зависло ли у нас соединение"
                    // The watchdog runs detached. If the socket is not marked Connected after 10
                    // seconds, it is flagged Drinking. It reads _userWebSocket at that later
                    // moment, so it may touch a socket created by a later pass.
                    new Task(async () =>
                    {
                        await Task.Delay(10000);
                        if (_webSocketState != WebSocketState.Connected)
                        {
                            Log.Warning("Status of User WS was set to Drinking while connecting.");
                            _userWebSocket.Status = ConnectionStatus.Drinking;
                        }
                    }).Start();
                    #endregion

                    if (!await RequestAccountStatus()) break;
            
                    if (await requestUpdateAccountHandler)
                    {
                        //Тут ждем момента, когда будет все собрано
                        await UpdateAccountStatusAsync();
                    }
    
                    // A connection that is still not confirmed is reconnected once. If that fails,
                    // the outer loop starts over with a new socket.
                    if (_webSocketState is not WebSocketState.Connected)
                    {
                        //Если не дождались подключения, переконнект
                        if (!await _userWebSocket.ReconnectAsync(true)) continue;
                    }
                    else _isFirstConnection = false;
            
                    return true;
                }
                catch (Exception e)
                {
                    LogRecords.AddError(e);
                    Console.WriteLine(e.StackTrace);
                    break;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Подключается и выставляет обработчики событий по обработке информации.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationTokenSource cancellationTokenSource = null)
        {
            var cancellationTokenSourceCopy = cancellationTokenSource;

            // The loop runs 30 times. A startup asset update uses one pass per second of waiting,
            // so a long update can use up every attempt and end with Disconnected.
            for (var repeatCount = 0; repeatCount < 30; repeatCount++)
            {
                // Ожидание окончания обновления данных после запуска аккаунта.
                if (_isUpdatingAssetsDuringStartup)
                {
                    await Task.Delay(1000);
                    continue;
                }

                try
                {
                    if (Status == ConnectionStatus.Connected)
                    {
                        Log.Warning("Account {AccountAddressName} connection is already connected to User Exchange Socket", Owner.Account.AddressName);
                        return Status == ConnectionStatus.Connected;
                    }

                    Status = ConnectionStatus.Connecting;

                    // A new linked source is made on each pass, so the Status setter can cancel
                    // the connect independently of the caller's token.
                    _socketConnectCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSourceCopy?.Token ?? default);

                    if (!await InitializeSocketAsync(_socketConnectCancellationTokenSource)) continue;

                    // This returns true only if the socket setup actually moved Status to
                    // Connected. A setup that succeeded without changing status returns false.
                    return Status == ConnectionStatus.Connected;
                }
                catch (Exception e)
                {
                    LogRecords.AddError(e);
                    Console.WriteLine(e.StackTrace);
                    break;
                }
            }
            
            // This is reached only when the attempts run out or an exception occurs. Either way
            // the status ends as Disconnected.
            Status = ConnectionStatus.Disconnected;
            return false;
        }

        /// <summary>
        /// Отключает вебсокет.
        /// </summary>
        public async Task DisconnectAsync()
        {
            try
            {
                if (_userWebSocket is not null)
                {
                    // The handler is detached and the socket disposed only after a clean
                    // disconnect. If DisconnectAsync throws, the socket field stays set.
                    await _userWebSocket.DisconnectAsync();

                    _userWebSocket.OnClientMessageData -= MessageHandler;
                    _userWebSocket.Dispose();
                    _userWebSocket = null;   
                }
            }
            catch (Exception e)
            {
                LogRecords.AddError(e);
            }
        }

        public async ValueTask DisposeAsync()
        {
            await DisconnectAsync();

            // Closing the user data stream is fire-and-forget. The key is cleared locally at once,
            // whatever the result.
            if (CurrentExchangeTokenManager.ExchangeToken.ListenKey is not null)
            {
                _ = _binanceRestService.HttpDeleteCloseUserDataStreamAsync(DefaultBinanceSettings.LoggingHTTPMessages);
                CurrentExchangeTokenManager.ExchangeToken.ListenKey = null;
            }

            //Отправлять сообщения уже нельзя, обработчики не созданы.
            ProgramCore.BusService.CancelAllSubscribers<INotificationListener>(this);

            _binanceSignatureService.Dispose();
        }

        /// <summary>
        /// Процесс торговли.
        /// </summary>
        public async Task PlaceNewOrderAsync(Order order, string senderID)
        {
            // Validation failures return without a retry. Only exceptions use up one of the 20
            // attempts, and after that the order is unlocked.
            for (var repeatCount = 20; repeatCount > 0; repeatCount--)
            {
                try
                {
                    if (order is null) return;
                    var acceptOrder = order.GetAcceptOrder();

                    // Order state is reset before the socket check, so even a rejected order
                    // leaves with ExchangeOrderId cleared and type New.
                    order.ExchangeOrderId = null;
                    order.BaseInformation.Type = OrderBaseType.New;

                    if (_userWebSocket?.Status is not ConnectionStatus.Connected)
                    {
                        Log.Warning("Trying to place new order when user ws is not connected.");
                        Owner.Account.UnlockOrders([order]);

                        OnOrderPlacedError?.Invoke(this, order.GenerateClientOrderID());
                        return;
                    }

                    var cr = (SocketOrderSettings)order.GeneralSettings;

                    // An unknown socket parameter type returns silently. The order is not unlocked
                    // and no error event is raised.
                    if (!Owner.Account.ContainsSocketSettingsKey(
                        cr.SocketOrderParameterType.Value,
                        out var socketOrderParameterValue
                    )) return;

                    if (Owner.Account.Assets is null)
                    {
                        Log.Warning("Account {AccountNumber} balance has not got yet", Owner.Account.AddressName);
                        await UpdateAssetsAsync();

                        // UpdateAssetsAsync here always returns true without loading anything, so
                        // assets that are still null end the placement silently.
                        if (Owner.Account.Assets is null) return;
                    }

                    if (!Owner.Account.IsOrderPossible(order))
                    {
                        Log.Warning("Account {AccountNumber} doesn't have enough assets to place order", Owner.Account.AddressName);
                        Owner.Account.UnlockOrders([order]);

                        OnOrderPlacedError?.Invoke(this, order.GenerateClientOrderID());
                        return;
                    }
 
                    if (MapperBinance.TypeMapping[order.BaseInformation.Type] is not { } orderType)
                    {
                        Log.Error(new InvalidOperationException(), "Unhandled order type. {OrderType}", order.Type);
                        Owner.Account.UnlockOrders([order]);

                        OnOrderPlacedError?.Invoke(this, order.GenerateClientOrderID());
                        return;
                    }

                    Owner.Account.IsPlacingOrder = true;

                    // The sender is queued only when the queue is empty, so at most one sender
                    // waits at any time.
                    if (Owner.Account.PlacingOrdersQueue.Count == 0)
                        Owner.Account.PlacingOrdersQueue.Enqueue(senderID);

                    var preloadedParameters = new Dictionary<string, string>()
                    {
                        ["symbol"] = order.Contract.ExchangeName,
                        ["side"] = MapperBinance.OrderOperationTypeMapping[order.BaseInformation.OperationType],
                        ["type"] = orderType
                    };

                    var id = acceptOrder.CommonOrderId?.ToString() ?? order.GetCommonOrderID();
                    preloadedParameters["newClientOrderId"] =
                        TradingCore.IsI3Player || ExchangeWebSocket.IsUsersOrderIdCorrect(id) ? id : GenerateClientOrderID().ToString();

                    if (acceptOrder.Price is not null)
                        preloadedParameters["price"] = acceptOrder.Price.Value.ToString(order.Contract.InnerData.PriceDecimalsFormat);

                    var clientOrderId = preloadedParameters["newClientOrderId"];

                    if (orderType is (OrderTypes.Limit or OrderTypes.LimitMaker))
                    {
                        preloadedParameters["quantity"] = PriceFormatter.FormatToInt(
                            acceptOrder.Quantity, order.Contract.InnerData.SizeDecimalsFormat
                        );
                    }
                    else if (orderType is OrderTypes.Market)
                    {
                        // Market orders send a whole-number quote amount that is never negative.
                        // For example, 12.9 becomes 12 and -3 becomes 0.
                        decimal quantity = decimal.Truncate(acceptOrder.Quantity);
                        preloadedParameters["quoteOrderQty"] = PriceFormatter.FormatToInt(
                            Extension.Max(0m, quantity),
                            order.Contract.InnerData.PriceDecimalsFormat
                        );
                    }
                    else
                    {
                        // Any type other than Limit, LimitMaker or Market is dropped from the
                        // account without a request.
                        acceptOrder.RemoveFromAccount();
                        return;
                    }

                    #region preloadedParameters

                    if (acceptOrder.WorkingType is { } workingTypeType
                        && MapperBinance.WorkingTypeMapping.TryGetValue(workingTypeType, out var workingType))
                    {
                        preloadedParameters["workingType"] = workingType ?? "";
                    }

                    if (acceptOrder.TimeInForce is { } timeInForceType)
                    {
                        preloadedParameters["timeInForce"] = acceptOrder.TimeInForce ?? "";
                    }

                    if (acceptOrder.StopCondition is not null)
                    {
                        // StopLimit orders take no stopPrice. For any order with a stop condition,
                        // the condition and the time in force are cleared after use.
                        if (order.BaseInformation.CommonOrderType is not CommonOrderTypes.StopLimit)
                            preloadedParameters.Add("stopPrice",
                                PriceFormatter.FormatToInt(acceptOrder.StopCondition.Value,
                                    order.Contract.InnerData.PriceDecimalsFormat));

                        order.BaseInformation.TimeInForce = "STOP_LIMIT";
                        acceptOrder.TimeInForce = null;
                        acceptOrder.StopCondition = null;
                    }

                    #endregion

                    var expectedOrder = await RequestPlaceOrderAsync(preloadedParameters);

                    if (expectedOrder is not null)
                    {
                        expectedOrder.ExchangeAccount = Owner.Account;

                        // If the user cancelled while the request was in flight, a cancel by
                        // client id follows straight away. Its result is not awaited.
                        if (order.BaseInformation.NewRequestState is NewRequestState.Canceled)
                        {
                            _ = _binanceRestService.HttpCancelOrderAsync(
                                new()
                                {
                                    { "symbol", order.Contract.ExchangeName },
                                    { "origClientOrderId", order.GenerateClientOrderID().ToString() }
                                }, DefaultBinanceSettings.LoggingHTTPMessages);
                        }
                    }
                    else
                    {
                        Log.Error(new InvalidOperationException(), @"Binance API error. Server returned no array of placed order.
                            Request: {PreloadedParameters}. Response: {JsonError}", preloadedParameters, GetLastErrorMessage());

                        Owner.Account.UnlockOrders([order]);

                        OnOrderPlacedError?.Invoke(this, clientOrderId);
                    }
                    return;
                }
                catch (Exception e)
                {
                    // A safety timeout marks the connection Drinking before the next retry.
                    if (e is SafetyTimeoutException)
                        Status = ConnectionStatus.Drinking;

                    LogRecords.AddError(e);
                    Console.WriteLine(e.StackTrace);
                }
            }

            Log.Error(new InvalidOperationException(), "Binance executor couldn't place order after 20 attempting. HTTP error.");
            Owner.Account.UnlockOrders([order]);
        }

        public bool IsSupportOrder(Order order) => true;

        /// <summary>
        /// Отменяет ордер.
        /// </summary>
        public async Task CancelOrderAsync(Order order, string senderID)
        {
            // Orders already in a final state are skipped, so they never reach the cancel request.
            if (order is null || order.BaseInformation.State is OrderState.Expired or OrderState.Filled or OrderState.Cancelled or OrderState.PartiallyCancelled) return;

            await CancelOrdersAsync([order], senderID);
        }

        /// <summary>
        /// Отменяет ордера.
        /// </summary>
        public async Task CancelOrdersAsync(List<Order> orders, string senderID)
        {
            for (var count = 0; count < 30; count++)
            {
                // Only the first order's symbol and id go into the request. The whole list is
                // locked as Cancelling anyway. Each failed send simply retries with no delay.
                if (_userWebSocket is null || !_userWebSocket.TrySendMessage(
                        JsonConvert.SerializeObject(new BinanceWebsocketAPIRequest()
                        {
                            id = GuidUtility.GenerateOrderID().ToString(),
                            method = "orderCancel",
                            @params = new Dictionary<string, string>()
                            {
                                { "symbol", orders.First().Contract.ExchangeName },
                                { "origClientOrderId", orders.First().GetCommonOrderID() },
                                { "apiKey", _binanceSignatureService.ApiKey },
                                { "timestamp", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString() },
                            }
                        }),
                        out var messageData)) continue;

                await Owner.Account.LockOrdersAsync(orders, OrderState.Cancelling, true);

                var idInfo = (CommonOrderIdInfo)messageData.CoreData;
                _ = Owner.Account.SenderOrdersQueue.UpdateOrInsertAsync(idInfo, [(ulong)idInfo.CommonOrderID.GetHashCode()], senderID);

                return;
            }

            //Если ордер уже закрыт или биржа не ответила, пусть ТС разбирается и сбрасывает
            OnOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs
            {
                Orders = orders,
                SenderID = senderID
            });
        }

        public async  Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID)
        {
            for (var count = 0; count < 30; count++)
            {
                try
                {
                    var requestParameters = new Dictionary<string, string>
                    {
                        { "symbol", symbol.ExchangeName },
                    };

                    var idInfo = new DefaultOrderIdInfo();
                    var hashIds = DefaultTradingOperationScope.GenerateScope(Owner.Account, idInfo, 3000, senderID);
                    _ = Owner.Account.SenderOrdersQueue.UpdateOrInsertAsync(idInfo, [(ulong)idInfo.GetHashCode()], senderID);

                    if (!await RequestCancelAllOrdersAsync(requestParameters)) continue;

                    // This waits 10 seconds for socket replies and then cancels the scope. It then
                    // waits on the semaphore until the response handler releases it.
                    await Task.Delay(10000);
                    Owner.Account.SenderOrdersQueue.Cancel(hashIds);
                    await idInfo.Semaphore.WaitAsync();

                    var newTask =() => OnOrdersCancelled?.Invoke(this,
                        new OrdersCancelledEventArgs { SenderID = senderID, Orders = [] });

                    // Listeners are notified when no reply came at all, or when the reply reports
                    // success. A reply reporting failure is not notified.
                    if (idInfo.IsResponseDataReceived)
                    {
                        if (idInfo.IsCancelAllSuccessful) newTask();
                    }
                    else newTask();

                    return true;
                }
                catch (Exception e)
                {
                    LogRecords.AddError(e);
                    Console.WriteLine(e.StackTrace);
                }
            }
            
            return false;
        }

        /// <summary>
        /// Перезапускает ордера в том случае, если они уже неактуальны.
        /// </summary>
        public async Task ModifyOrdersAsync(List<Order> modifiedOrders,
            List<Order> originalOrders, string senderID, Guid chainID)
        {
            for (var count = 0; count < 30; count++)
            {
                try
                {
                    // All originals are cancelled before any replacement is placed, so old and new
                    // orders are never both open. First throws when no original matches, which
                    // triggers a retry.
                    foreach (var mo in modifiedOrders)
                    {
                        await CancelOrderAsync(originalOrders.First(o => Equals(mo, o)), senderID);
                    }

                    foreach (var mo in modifiedOrders)
                    {
                        await PlaceNewOrderAsync(mo, senderID);
                    }
                    return;
                }
                catch (Exception e)
                {
                    LogRecords.AddError(e);
                    Console.WriteLine(e.StackTrace);
                }
            }

            // This is reached only after 30 failed passes. The orders are then placed as new
            // without cancelling the originals.
            Log.Warning("Binance sent null orders during modifying so the application is placing orders as new!!!");
            foreach (var mo in modifiedOrders)
                await PlaceNewOrderAsync(mo, senderID);
        }

        public Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource cancellationTokenSource = null)
        {
            return Task.FromResult(false);
        }

        public decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage) => null;

        public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
        {
            // Spot has no leverage, so buying power is simply the total balance of the quote
            // asset.
            return Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Spot)?.TotalBalance;
        }

        public Task<bool> LoadRiskTiersAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null)
        {
            return Task.FromResult(true);
        }

        public Task<bool> LoadCurrentLeverageAsync(Symbol symbol, CancellationTokenSource cancellationTokenSource = null)
        {
            return Task.FromResult(true);
        }

        public Task<bool> UpdateAssetsAsync()
        {
            return Task.FromResult(true);
        }

        public virtual async Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential, CancellationTokenSource cancellationToken)
        {
            // This uses a separate REST service built from the given credential, so checking it
            // never touches this connection's own session.
            var restService = new BinanceRestService(credential);
            try
            {
                if (await restService.HttpGetAccountInformationAsync(DefaultBinanceSettings.LoggingHTTPMessages) is null)
                    return new(false, Errors.Message.UNAVAILABLE_CREDENTIALS);
                return new(true);
            }
            catch (Exception e)
            {
                LogRecords.AddError(e);
                Console.WriteLine(e.StackTrace);
                return new(false, Errors.Message.UNAVAILABLE_CREDENTIALS);
            }
        }

        public async Task LoadTradesAsync(Symbol symbol)
        {
            try
            {
                // Only the last 1000 trades are requested. A null response skips mapping without
                // logging anything.
                if (await _binanceRestService.HttpGetTradeListAsync(new Dictionary<string, string>()
                {
                    { "symbol", symbol.ExchangeName },
                    { "limit", "1000" },
                }, DefaultBinanceSettings.LoggingHTTPMessages) is var tradeResponse && tradeResponse is null) return; 
                
                var preloadKey = new ComponentKey
                {
                    ExchangeName = null,
                    ExchangeType = ExchangeType.Binance,
                    SymbolType = symbol.InnerData.Type,
                    SymbolName = symbol.Parameters.Service[SymbolParameterNames.Symbol]
                };

                var separator = ExchangeCollectionSeparator.Create(preloadKey, Owner);
                var tradeIndicatorData =
                    HttpResponseMapperBinance.MapBinanceTradeIndicatorData(separator, tradeResponse);

                Exchange.AddPreloadingIndicatorData(tradeIndicatorData);
            }
            catch (Exception e)
            {
                LogRecords.AddError(e);
                Console.WriteLine(e.StackTrace);
            }
        }

        public string GenerateClientOrderID()
        {
            return "x-BROKER_ID-" + GuidUtility.GenerateOrderID();
        }

        public bool IsSupportType(SymbolType type) => type == SymbolType;
    }
}

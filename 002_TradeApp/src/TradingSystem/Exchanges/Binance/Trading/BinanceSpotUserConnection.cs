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

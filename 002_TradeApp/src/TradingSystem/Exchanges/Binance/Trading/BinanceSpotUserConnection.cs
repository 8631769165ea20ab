/*
 * Spot-market half of a user's Binance connection. It cancels orders and checks credentials with
 * signed REST calls through `_binanceRestService`, then reports the outcome through its events.
 * The `Status` setter ties together the account-initialisation flag, the pending socket-connect
 * token source and a bus broadcast. `IsRotten` and `IsBanned` both write `LastConnectionIssue`,
 * and `IsRotten` also drives `Status`. The leverage and risk-tier members return fixed answers
 * without contacting the exchange.
 */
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
using Braroro.Utils;
using System.Globalization;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using Symbol = TradeApp.Models.TradingSystem.Symbol;

namespace TradeApp.TradingSystem.Exchanges.Binance.Trading
{
    internal partial class BinanceSpotUserConnection : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
    {
        private readonly TimeSpan? _DEFAULT_EVENT_RESPONSE_TIMEOUT = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Two websocket API endpoints that differ only in port, 443 and 9443;
        /// `DefaultUserStreamUrl` picks one of them by index.
        /// </summary>
        private readonly string[] _urlPool =
        [
            BinanceConsts.Endpoint("wss://ws-api.binance.com:443/ws-api/v3"),
            BinanceConsts.Endpoint("wss://ws-api.binance.com:9443/ws-api/v3"),
        ];

        /// <summary>
        /// Guards `_socketConnectCancellationTokenSource` in the `Status` setter, so cancelling,
        /// disposing and clearing it happen as one step.
        /// </summary>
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
        
        /// <summary>
        /// Starts at -1, which is outside the index range of `_urlPool`.
        /// </summary>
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
            // The order of the branches matters: leaving `Connected` only clears `_isAccountInit`,
            // and the other branches are checked only when the current status is not `Connected`.
            private set
            {
                // An unchanged value returns early, so neither the bus message nor
                // `OnStatusChanged` fires twice for the same status.
                if (value == _status) return;

                if (_status == ConnectionStatus.Connected)
                    _isAccountInit = false;
                
                else if (_isAccountInit)
                {
                    if (value == ConnectionStatus.Disconnected)
                    {
                        lock (_lock) _socketConnectCancellationTokenSource?.Cancel();

                        Owner.Account.ClearAccount(SymbolType);
                    }
                    // A property setter cannot await, so the task runs on its own and any
                    // exception it throws is not observed here.
                    if (value == ConnectionStatus.Connected) _ = StatusChangedAsync();
                }
                else if (value == ConnectionStatus.Connected)
                {
                    // Without account initialisation, reaching `Connected` cancels, disposes and
                    // nulls the pending connect token source. The lock keeps another thread from
                    // using it halfway through.
                    lock (_lock)
                    {
                        _socketConnectCancellationTokenSource?.Cancel();
                        _socketConnectCancellationTokenSource?.Dispose();
                        _socketConnectCancellationTokenSource = null;
                    }
                }

                // The bus message goes out before `_status` is written, so a listener that reads
                // `Status` during the send still sees the old value.
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value, GuidUtility.GenerateNotCryptoQualityGuid());

                _status = value;
                OnStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Handed to each signed request in this file, together with the default receive window.
        /// </summary>
        public TradeApp.Models.TradingSystem.SyncDateTime SyncDateTime { get; private set; }

        /// <summary>
        /// Измеряет задержку до сервера.
        /// </summary>
        public Task<long?> PingAsync(bool isLoggable) => PingRESTServerAsync(isLoggable);


        public string BaseURL => BinanceConsts.DefaultSpotBaseUrl;


        [IgnoreDataMember]
        public ExchangeType ExchangeType => Owner.Type;

        [IgnoreDataMember]
        public bool AccountCanTrade { get; private set; }

        public string DefaultUserStreamUrl
        {
            get
            {
                // Any index other than 0 or 1, for example -1 or 2, falls back to 0, the port-443
                // URL.
                var index = BinanceLifecycle.StreamUrlIndex;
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
                // Returning on an unchanged value keeps `LastConnectionIssue` and `Status` from
                // being rewritten needlessly.
                if (_isRotten == value) return;
                _isRotten = value;
                
                LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;
                // Going rotten forces `Reconnecting`. Recovering takes the websocket's own status,
                // or `Disconnected` when there is no socket.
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

                // The ban is mirrored onto this exchange's market data provider for the same
                // symbol type, so both sides share one ban state.
                Exchange.MarketDataProvider[SymbolType].IsBanned = value;

                ProgramCore.BusService.SendMessage(this, typeof(IBannedStatusListener), new BannedStatusMessage(_isBanned), 0L, null);

                // Lifting the ban sets the issue reason to null, whatever reason was stored
                // before.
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

        public Task<bool> InitializeSocketAsync(CancellationTokenSource cancellationTokenSource = null) => WebSocketAsync(cancellationTokenSource);

        /// <summary>
        /// Every order is reported as supported on this connection.
        /// </summary>
        public bool IsSupportOrder(Order order) => true;

        /// <summary>
        /// Отменяет ордер.
        /// </summary>
        public async Task CancelOrderAsync(Order order, string senderID)
        {
            // Null, filled or cancelled orders return at once, with no request and no event.
            if (order is null || order.Status is OrderStatus.Filled or OrderStatus.Cancelled) return;

            // A missing or disposed REST service is logged, and the method returns without raising
            // `OnOrderCancelledError`.
            if (_binanceRestService?.IsDisposed ?? true)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Spot.CancelOrder");
                return;
            }

            // The order is cancelled by its client ID, so `order.ClientID` must match the ID that
            // was sent when the order was placed.
            var query = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["symbol"] = order.Symbol.Name,
                ["origClientOrderId"] = order.ClientID
            };

            try
            {
                // Each request gets its own 15-second limit. Whatever a timeout throws, unless it
                // is a `DefaultRestException`, lands in the general catch below.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var response = await _binanceRestService.SendSignedAsync<BinanceOrder>("/api/v3/order", HttpMethod.Delete, SyncDateTime,
                    BinanceRestService.DefaultRecvWindow, cts.Token, query).ConfigureAwait(false);
                // The success event carries the IDs returned by the exchange. The numeric order ID
                // is formatted with the invariant culture.
                OnOrderCancelled?.Invoke(this, new OrderCancelledEventArgs(response.OrderID.ToString(CultureInfo.InvariantCulture), response.ClientOrderID));
            }
            catch (DefaultRestException exception)
            {
                // The error event uses the IDs the order already holds, and fires before
                // `ProcessException` handles the failure together with the query.
                OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                exception.ProcessException(ExchangeType, SymbolType, this, senderID, order.Symbol, order, query);
            }
            catch (Exception exception)
            {
                // Any other failure raises the same error event and is logged with the order,
                // exchange, symbol type and account title.
                OnOrderCancelledError?.Invoke(this, new OrderIdInfo(order.ExchangeOrderID, order.ClientID));
                ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, new object[] { order, Owner.Type, SymbolType, Owner.Settings.Title }, exception);
            }
        }

        /// <summary>
        /// Отменяет ордера.
        /// </summary>
        public async Task CancelOrdersAsync(List<Order> orders, string senderID)
        {
            // The spot API cancels one order a request, so each order goes out on its own.
            foreach (var order in orders)
                await CancelOrderAsync(order, senderID).ConfigureAwait(false);
        }

        /// <summary>
        /// A single DELETE to `openOrders` cancels every open order on the symbol. It returns true
        /// only after the call succeeds and `OnOrdersCancelled` has been raised.
        /// </summary>
        public async Task<bool> CancelAllOrdersAsync(Symbol symbol, string senderID)
        {
            if (_binanceRestService?.IsDisposed ?? true)
            {
                ProgramCore.LogManager.Logging(AppNotification.RestServiceDisposed, "Binance.Spot.CancelAllOrders");
                return false;
            }

            var query = new Dictionary<string, object>(StringComparer.Ordinal) { ["symbol"] = symbol.Name };
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var cancelled = await _binanceRestService.SendSignedAsync<BinanceOrder[]>("/api/v3/openOrders", HttpMethod.Delete, SyncDateTime,
                    BinanceRestService.DefaultRecvWindow, cts.Token, query).ConfigureAwait(false);
                // Each order in the returned array becomes one `OrderCancelledEventArgs`, built
                // the same way as in `CancelOrderAsync`.
                OnOrdersCancelled?.Invoke(this, new OrdersCancelledEventArgs(symbol,
                    cancelled.Select(o => new OrderCancelledEventArgs(o.OrderID.ToString(CultureInfo.InvariantCulture), o.ClientOrderID))));
                return true;
            }
            catch (DefaultRestException exception)
            {
                // Unlike a single cancel, failures here raise no event. They are processed or
                // logged, and the method returns false.
                exception.ProcessException(ExchangeType, SymbolType, this, senderID, symbol, null, query);
            }
            catch (Exception exception)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeCancelOrderFailed, new object[] { symbol.Name, Owner.Type, SymbolType, Owner.Settings.Title }, exception);
            }

            return false;
        }

        /// <summary>
        /// Перезапускает ордера в том случае, если они уже неактуальны.
        /// </summary>
        public Task ModifyOrdersAsync(List<Order> modifiedOrders,
            List<Order> originalOrders, string senderID, Guid chainID) => ModifyOrders(modifiedOrders, originalOrders, senderID, chainID);

        /// <summary>
        /// Leverage cannot be changed on this connection, so the call always reports failure.
        /// </summary>
        public Task<bool> SetLeverageAsync(Symbol symbol, object leverage, CancellationTokenSource cancellationTokenSource = null)
        {
            return Task.FromResult(false);
        }

        public decimal? GetMaxPositionByLeverage(Symbol symbol, decimal targetLeverage) => null;

        /// <summary>
        /// Purchasing power is the quote asset's total spot balance, and `leverage` is ignored. For
        /// a symbol quoted in USDT with a 100 USDT total, the result is 100; if the asset is
        /// absent, the result is null.
        /// </summary>
        public decimal? GetMaxPurchasingPower(Symbol symbol, decimal? leverage)
        {
            return Owner.Account.GetAsset(symbol.QuoteAsset, AssetType.Spot)?.TotalBalance;
        }

        /// <summary>
        /// Reports success without doing any work, as do `LoadCurrentLeverageAsync` and
        /// `UpdateAssetsAsync` below.
        /// </summary>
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
            // A short-lived REST service built from the candidate credential, disposed by `using`.
            // Its last argument is true when a proxy or a custom handler is in use.
            using var restService = new BinanceRestService(HttpUtility.Create(Handler, Exchange.Proxy), credential.APIKey, SymbolType.Spot,
                new BinanceSignatureService(credential.APISecret), Exchange.Proxy != null || Handler != null);
            try
            {
                // The server's time is fetched first, so the signed account request is stamped
                // against exchange time rather than local time.
                var serverTime = await restService.SendPublicAsync<BinanceServerTime>("/api/v3/time", HttpMethod.Get, cancellationToken.Token).ConfigureAwait(false);
                // Only the acceptance of the key and signature matters here; the account data
                // returned is discarded.
                await restService.SendSignedAsync<BinanceSpotAccount>("/api/v3/account", HttpMethod.Get, new SyncDateTime(serverTime.ServerTime, DateTime.UtcNow, 0),
                    BinanceRestService.DefaultRecvWindow, cancellationToken.Token).ConfigureAwait(false);
                // A key the exchange takes goes on to the account server's check (its owner, and a
                // Binance Link connection's key type), as Bybit's and Bitget's connections do.
                return await ConnectionValidationAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (DefaultRestException e)
            {
                // A rejection from the exchange is translated by `ProcessRestConnectionException`,
                // while any other exception is logged and reported as `NoResponseReceived`.
                return ProcessRestConnectionException(e);
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(AppNotification.AppAuthNoResponse, e);
                return new CredentialValidationResult(ExchangeCredentialValidationStatus.NoResponseReceived, AppNotification.AppAuthNoResponse);
            }
        }

        public Task LoadTradesAsync(Symbol symbol) => LoadTradesFromRestApiAsync(symbol);

        public string GenerateClientOrderID()
        {
            // A fixed prefix followed by an ID from `GuidUtility`. `CancelOrderAsync` later finds
            // the order by this value through `origClientOrderId`.
            return "x-BROKER_ID-" + GuidUtility.GenerateOrderID();
        }

        /// <summary>
        /// Only `Spot` matches, because `SymbolType` is fixed to `Spot` on this connection.
        /// </summary>
        public bool IsSupportType(SymbolType type) => type == SymbolType;
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Net;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.Trading
{
    internal partial class OKXUserConnectionByType : IExchangeUserConnectionByType, IRestProvider, IAsyncDisposable, ISecureConnection, IBusSender
    {
        // The query of pending algo orders (ordType=conditional).
        private static Dictionary<string, object> algoPendingParameters;

        #region Поля 

        #region Связанные с интернетом (сетью)

        private readonly SemaphoreSlim connectionSemaphore = new SemaphoreSlim(1, 1);

        // Список типов подписок для приватного вебсокета
        private readonly List<string> userStreamChannels = new List<string>()
        {
            "account.",
            "positions.SWAP",
            "positions.FUTURES",
            "orders.SPOT",
            "orders.SWAP",
            "orders.FUTURES"
        };

        /// <summary>
        /// Algo-order channels go over the separate business websocket, not the private user
        /// stream.
        /// </summary>
        private readonly List<string> businessStreamChannels = new List<string>()
        {
            "orders-algo.SPOT",
            "orders-algo.SWAP",
            "orders-algo.FUTURES"
        };

        // Словарь сокетов и их статусов
        private readonly Dictionary<ExchangeWebSocket, WebSocketState> socketStates = new Dictionary<ExchangeWebSocket, WebSocketState>();

        /// <summary>
        /// Guards the ban fields that are read and written from several threads.
        /// </summary>
        private readonly Lock bansInfoLock = new Lock();

        /// <summary>
        /// Guards connectionCancellation, which is cancelled, disposed and replaced from the Status
        /// setter.
        /// </summary>
        private readonly Lock cancellationLock = new Lock();

        #endregion

        // Статус подключения к бирже
        private ConnectionStatus status = ConnectionStatus.Disconnected;

        // Для отслеживания смены статуса подключения
        private bool statusChangeTracked = false;

        // Флаг, который говорит, что у подключения есть проблемы
        private bool isRotten = false;

        // Признак того, что подключение уже было установлено ранее
        private bool wasConnected = false;

        // Системное время сервера биржи
        private DateTime serverTime = DateTime.MinValue;

        // Location zone for OKX REST api (Worldwide, EEA)
        private OKXLocationZone locationZone = OKXLocationZone.Worldwide;

        // Токен на отмену связанных с сетью действий при отмене подключения
        private CancellationTokenSource? connectionCancellation = null;

        // Statuses for OKX socket business streams 
        private volatile bool businessStreamReady = false; // stream business
        /// <summary>
        /// Volatile because both ready flags are set by socket callbacks and read on other threads.
        /// </summary>
        private volatile bool userStreamReady = false;// stream user

        // Бан по IP для REST API (признак того, что больше не следует посылать запросов на эту биржу)
        private bool isIpBanned = false;

        private PrivateSocketStatus privateSocketStatus = PrivateSocketStatus.Disconnected;// статус приватного Websocket

        /// <summary>
        /// Symbols whose leverage is polled, each with the number of open requests for it
        /// (LoadCurrentLeverageAsync), kept in a concurrent dictionary because requests come from
        /// several threads at once.
        /// </summary>
        private ConcurrentDictionary<Symbol, int> symbolOrderCounters = new ConcurrentDictionary<Symbol, int>();

        // Ставки комиссии для инструментов, у которых свои ставки комиссии; как правило это опционы
        private Dictionary<OKXInstrumentType, OKXFeeRate> instrumentFeeRates = new Dictionary<OKXInstrumentType, OKXFeeRate>();

        // Ресурс для проверки, прверяется ли WebSocket
        private CancellationTokenSource? socketCheckCancellation = null;

        // Проверяемый WebSocket, поток, отвечающий за WebSocket
        private Task? socketCheckTask = null;

        #endregion

        #region Конструктор 

        public OKXUserConnectionByType(IExchangeUserConnection owner, HttpMessageHandler? handler = null)
        {
            this.Owner = owner;
            this.Handler = handler;
        }
        #endregion

        #region События 
        // Событие, которое срабатывает, когда ордер был успешно размещен на бирже (на данный момент оно не проверяется при неудаче)
        public event EventHandler<OrderPlacedEventArgs>? OnOrderPlaced;
        // Событие, которое срабатывает при изменении статуса подключения
        public event EventHandler<EventArgs>? OnStatusChanged;
        // Событие, срабатывающее при неудачной попытке разместить ордер 
        public event EventHandler<OrderIdInfo>? OnOrderPlacedError;
        // Событие, срабатывающее при успешной отмены ордера
        public event EventHandler<OrderCancelledEventArgs>? OnOrderCancelled;
        // Событие, которое срабатывает при неудачной отмене ордера на бирже
        public event EventHandler<OrderIdInfo>? OnOrderCancelledError;
        // Событие, когда были отменены все ордера по заданному символу
        public event EventHandler<OrdersCancelledEventArgs>? OnOrdersCancelled;

        #endregion
        #region Свойства только для чтения 

        // Статут связи с биржей через этого пользователя
        public ConnectionStatus Status
        {
            get => status;
            protected set
            {
                // Setting the same status again is a no-op: no bus message, no cancellation and no
                // OnStatusChanged event.
                if (value == status) return;

                // The old status is checked before it is overwritten, so wasConnected becomes true
                // only when leaving Connected, and that transition and every later one take the
                // reconnect branch below.
                if (status == ConnectionStatus.Connected) wasConnected = true;
                if (wasConnected)
                {
                    // After an earlier connection, dropping to Disconnected cancels pending
                    // network work, clears both the Future and Spot balances, and lifts the IP ban
                    // so the next attempt may send REST requests again.
                    if (value == ConnectionStatus.Disconnected)
                    {
                        using (cancellationLock.EnterScope())
                        {
                            connectionCancellation?.Cancel();
                        }

                        this.Owner.Account.ClearAccount(SymbolType.Future);
                        this.Owner.Account.ClearAccount(SymbolType.Spot);

                        isIpBanned = false;
                    }

                    // Reaching Connected after an earlier connection does not store the status
                    // here; it starts ReconnectAsync without awaiting it and returns before the
                    // bus message and OnStatusChanged, so the stored status stays as it was.
                    if (value == ConnectionStatus.Connected)
                    {
                        _ = ReconnectAsync();
                        return;
                    }
                }
                else if (value == ConnectionStatus.Connected)
                {
                    // On the very first connection, any earlier cancellation source is cancelled,
                    // disposed and cleared under the lock so a stale token cannot cancel the new
                    // session's work.
                    using (cancellationLock.EnterScope())
                    {
                        connectionCancellation?.Cancel();
                        connectionCancellation?.Dispose();

                        connectionCancellation = null;
                    }
                }

                // The bus message is sent before the field is updated, so a receiver that reads
                // Status back still sees the previous value; the event below fires only after the
                // update.
                ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem, value, GuidUtility.GenerateNotCryptoQualityGuid());

                status = value;

                OnStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public ConnectionIssueReason? LastConnectionIssue { get; protected set; } = null;

        // Системное время сервера биржи
        public SyncDateTime SyncDateTime { get; private set; }

        // REST API BASE URL 
        public string BaseURL => OKXConsts.GetRestUrl(locationZone);

        /// <summary>
        /// Null means no REST ban is in effect.
        /// </summary>
        public DateTime? BannedUntil { get; set; } = null;

        // Тип биржи, нужен для сохранения, чтобы при восстановлении знать какую подключать внутренность
        [IgnoreDataMember]
        public ExchangeType ExchangeType => Owner.Type;

        [IgnoreDataMember]
        public bool AccountCanTrade { get; private set; } = false;

        [IgnoreDataMember]
        public bool IsRotten
        {
            get => isRotten;
            set
            {
                if (isRotten == value) return;

                isRotten = value;

                // The issue reason follows the flag: ConnectionLost while rotten, cleared when
                // healthy.
                LastConnectionIssue = IsRotten ? ConnectionIssueReason.ConnectionLost : null;

                // While rotten the status is forced to Reconnecting; once healthy it mirrors the
                // private socket, or Disconnected when there is no socket.
                Status = IsRotten
                    ? ConnectionStatus.Reconnecting
                    : SocketUserStream?.Status ?? ConnectionStatus.Disconnected;
            }
        }

        public SymbolType SymbolType => SymbolType.Unified;

        protected IExchangeUserConnection Owner { get; }

        protected HttpMessageHandler? Handler { get; }

        // Интерфейс REST сервиса, используемого в системе
        protected IRestService RestService { get; private set; } = null!;

        // Вебсокет приватного потока обновлений
        protected ExchangeWebSocket? SocketUserStream { get; set; }

        // Вебсокет публичного потока обновлений
        protected ExchangeWebSocket? SocketBusinessStream { get; set; }

        // Ссылка на интерфейс биржи
        [IgnoreDataMember]
        protected IExchange Exchange => TradingCore.ExchangeStorage[Owner.Type];

        /// <summary>
        /// Time the private stream may stay silent before it is treated as unresponsive.
        /// </summary>
        protected TimeSpan? SocketUserStreamResponseTimeout { get; } = TimeSpan.FromSeconds(20);

        #endregion

        #region Свойства для чтения/записи 

        // Класс-сервис для подписи ответов сервера для запроса на подключение по вебсокету для OKX
        private OKXSignatureService SignatureService { get; set; } = null!;

        #endregion

        #region Публичные методы 

        // Обновить активы
        public async Task<bool> UpdateAssetsAsync()
        {
            return true;
        }

        // Проверка поддержки ордера, вида торговли и типа входа 
        public bool IsSupportOrder(Order order)
        {
            return true;
        }

        // Изменить уже размещенные на бирже ордера (за один раз меняем up to 20 батлов)
        public Task ModifyOrdersAsync(List<Order> modifiedOrders, List<Order> originalOrders, string senderID, Guid chainID)
        {
            // counter always equals resultModifidedOrders.Count; it is kept separately only to
            // trigger the flush at 20.
            int counter = 0;
            var resultModifidedOrders = new List<Order>(20);
            var resultOriginalOrders = new List<Order>(20);

            for (int i = 0; i < modifiedOrders.Count; i++)
            {
                var order = modifiedOrders[i];

                // Stop orders, and market orders that carry a stop price, cannot go into a batch
                // and are modified one at a time. originalOrders must be index-aligned with
                // modifiedOrders and at least as long, or the indexing throws.
                bool isComplex = order.Type == OrderType.StopLimit
                    || order.Type == OrderType.StopMarket
                    || order.StopPrice != null && order.Type == OrderType.Market;

                // Conditional orders are skipped for batching and do not count toward the batch of
                // 20.
                if (isComplex)
                {
                    this.ModifyConditionalOrder(order, originalOrders[i]);
                    continue;
                }

                // Переводим ордера пачками, пока их число не достигло 20
                if (counter == 20)
                {
                    // The full batch is flushed just before the 21st order is added. Example: 45
                    // plain orders give batches of 20, 20 and 5.
                    this.SendModifyOrdersBatch(resultModifidedOrders, resultOriginalOrders, senderID, chainID);
                    counter = 0;
                    // New lists are created rather than cleared, so the batch already handed to
                    // SendModifyOrdersBatch is never changed afterwards.
                    resultModifidedOrders = new List<Order>(20);
                    resultOriginalOrders = new List<Order>(20);
                }

                resultModifidedOrders.Add(order);
                resultOriginalOrders.Add(originalOrders[i]);
                counter++;
            }

            // The remaining partial batch is sent here; with an empty input or only conditional
            // orders, nothing is sent.
            if (resultModifidedOrders.Count > 0)
            {
                this.SendModifyOrdersBatch(resultModifidedOrders, resultOriginalOrders, senderID, chainID);
            }

            // Sends are started without awaiting, so the returned task completes at once and says
            // nothing about the exchange's response.
            return Task.CompletedTask;
        }
        #endregion

        #region Защищенные методы 

        #endregion

        #region Приватные методы 

        #endregion

        #region Вспомогательные под-классы

        #endregion
    }
}

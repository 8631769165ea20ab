using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
namespace TradeApp.TradingSystem.Exchanges;
/// <summary>
/// Обёртка над WebSocket для биржевых подписок на инструменты
/// </summary>
internal sealed class ListingWebSocketWrapper : BaseWebSocketWrapper
{
    /// <summary>
    /// Делегат который предоставляет JSON-строку с параметрами авторизации (LOGIN).<br/>
    /// Если не поддерживается - null.
    /// </summary>
    private readonly Func<Task<string>>? getLoginRequest;
    /// <summary>
    /// Экземпляр класса аргументов для периодической подписки асинхронного WS-я,
    /// который используется для активации/деактивации таймера подписки
    /// </summary>
    private readonly PeriodicSocketSubscriptionArgs? periodicSubscription;
    /// <summary>
    /// Набор символов подписки сокета
    /// </summary>
    private readonly HashSet<int> subscribedSymbols = [];
    /// <summary>
    /// Объект для синхронизации
    /// </summary>
    private readonly Lock lockObject = new(); 
    public ListingWebSocketWrapper(Func<Task<string>>? getLoginRequest = null, PeriodicSocketSubscriptionArgs? periodicSubscription = null)
    {
        // May be null when login is not supported, as the field's summary states.
        this.getLoginRequest = getLoginRequest;
        this.periodicSubscription = periodicSubscription;
    }
    /// <summary>
    /// Количество символов в подписке
    /// </summary>
    internal int SubscriptionsCount {
        get {
            // Read under the lock so the count is not taken in the middle of an add or remove.
            using var _ = lockObject.EnterScope();
            return subscribedSymbols.Count;
        }
    }
    /// <summary>
    /// Возвращает список хэшей символов с активной подпиской сокета
    /// </summary>
    internal List<int> GetSubscriptionSymbolHash() {
        using var _ = lockObject.EnterScope();
        // Returns a copy taken under the lock, so callers can enumerate it while the set keeps
        // changing.
        return [.. subscribedSymbols];
    }
    /// <summary>
    /// Есть ли символ в массиве подписок?
    /// </summary>
    /// <param name="symbolHash">Хэш символа</param>
    internal bool Contains(int symbolHash) {
        using var _ = lockObject.EnterScope();
        return subscribedSymbols.Contains(symbolHash);
    }
    /// <summary>
    /// Добавляет символ в подписку сокета.<br/>
    /// Если символ уже был в подписке - вернёт true
    /// </summary>
    /// <param name="symbolHash">Хэш символа</param>
    internal bool IsSubscribed(int symbolHash) {
        // Checks and adds under one lock, so if two callers race on the same hash, only one gets
        // false and goes on to send a subscribe request.
        using var _ = lockObject.EnterScope();
        if (subscribedSymbols.Contains(symbolHash)) return true;
        subscribedSymbols.Add(symbolHash);
        return false;
    }
    /// <summary>
    /// Высылает экземпляр JSON-пакета с запросом о подписке на инструмент
    /// </summary>
    /// <param name="subscribeRequest">Сформированный запрос подписки на инструмент</param>
    internal void Subscribe(ISocketRequest subscribeRequest)
        => WebSocket?.Subscribe(subscribeRequest);
    /// <summary>
    /// Высылает экземпляры JSON-пакетов с запросами о подписке на инструмент
    /// </summary>
    /// <param name="subscribeRequests">Сформированные запросы подписки на инструмент</param>
    internal void Subscribe(IEnumerable<ISocketRequest> subscribeRequests) {
        // Each request goes through the single-request overload, so requests are dropped without
        // notice while WebSocket is null.
        foreach (var request in subscribeRequests)
            Subscribe(request);
    }
    /// <summary>
    /// Удаляет символ из WebSocket подписки.<br/>
    /// Символа не существует - вернёт false
    /// </summary>
    /// <param name="symbolHash">Хэш символа</param>
    internal bool IsUnsubscribed(int symbolHash) {
        // Checks and removes under one lock, so if two callers race on the same hash, only one
        // gets true and goes on to send an unsubscribe request.
        using var _ = lockObject.EnterScope();
        if (!subscribedSymbols.Contains(symbolHash)) return false;
        subscribedSymbols.Remove(symbolHash);
        return true;        
    }
    /// <summary>
    /// Высылает экземпляр JSON-пакета о запросе удаления подписки на инструмент из сокета
    /// </summary>
    /// <param name="unsubscribeRequest">Запрос отмены подписки</param>
    internal void Unsubscribe(ISocketRequest unsubscribeRequest)
        => WebSocket?.Unsubscribe(unsubscribeRequest);
    /// <summary>
    /// Высылает экземпляр JSON-пакета о запросе удаления подписки на инструмент из сокета
    /// </summary>
    /// <param name="subscribeRequests">Набор запросов отмены подписки</param>
    internal void Unsubscribe(IEnumerable<ISocketRequest> subscribeRequests) {
        // Same as subscribing: requests are dropped without notice while WebSocket is null.
        foreach (var request in subscribeRequests)
            Unsubscribe(request);
    }
    /// <summary>
    /// Подключает сокет к бирже
    /// </summary>
    /// <param name="endPoint">Ссылка на конец WebSocket-я</param>
    /// <param name="subscriptionRequests">Запросы на подписку инструментов</param>
    /// <param name="symbolsHashes">Хэши активных символов</param>
    /// <param name="proxy">Экземпляр проикси подключения</param>
    /// <param name="action">Делегат обработки сообщений</param>
    /// <param name="sendDelayMs">Задержка отправки запросов</param>
    /// <param name="headers">Заголовки для WS-ов</param>
    internal void Connect(string endPoint, IEnumerable<ISocketRequest> subscriptionRequests,
        IEnumerable<int> symbolsHashes, ExchangeProxy proxy, ExchangeWebSocket.OnMessageReceivedEventHandler action,
        int sendDelayMs = 0, IDictionary<string, string>? headers = null) => Connect([endPoint], subscriptionRequests,
            symbolsHashes, proxy, action, sendDelayMs, headers);
    /// <summary>
    /// Подключает сокет к бирже
    /// </summary>
    /// <param name="endPoints">Набор ссылок (primary, primary-failover, failover)</param>
    /// <param name="subscriptionRequests">Запросы на подписку инструментов</param>
    /// <param name="symbolsHashes">Хэши активных символов</param>
    /// <param name="proxy">Экземпляр проикси подключения</param>
    /// <param name="action">Делегат обработки сообщений</param>
    /// <param name="sendDelayMs">Задержка отправки запросов</param>
    /// <param name="headers">Заголовки для WS-ов</param>
    internal void Connect(List<string> endPoints, IEnumerable<ISocketRequest> subscriptionRequests,
        IEnumerable<int> symbolsHashes, ExchangeProxy proxy, ExchangeWebSocket.OnMessageReceivedEventHandler action,
        int sendDelayMs = 0, IDictionary<string, string>? headers = null) {
        // Only the synchronous steps are covered. An empty endPoints list throws on the first
        // element and is only logged. Exceptions from the fire-and-forget connect task are not
        // caught here.
        try {
            // Формирование вебсокета
            InitializeWebsocket(null, proxy, endPoints[0], sendDelayMs, headers);
            // If no socket was built, nothing is attached and the subscription set stays
            // unchanged.
            if (WebSocket == null)
                return;
            // Login and periodic renewal arguments go to the socket before any request is queued
            // or the connection starts. A null periodicSubscription is passed through as is.
            WebSocket.AttachSubscriptionArgs(getLoginRequest, periodicSubscription);
            // Called only for its side effect of adding each hash to the set; the return value is
            // ignored. Repeated hashes collapse to one entry. The set is filled before the
            // requests are queued.
            foreach (var symbolHash in symbolsHashes) IsSubscribed(symbolHash);
            Subscribe(subscriptionRequests);
            // Прикрепление действия обработки событий
            MessageReceivedAction = action;
            // The handler is attached before the connect task starts, so messages from the first
            // connection reach it.
            WebSocket.OnMessageReceived += action;
            // Подключение к биржевому сокету
            _ = ConnectWebsocketAsync(endPoints).AsTask();
        } catch (Exception ex) { 
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
        }
    }
    /// <summary>
    /// Отключается от биржевого WebSocket-а
    /// </summary>
    internal void Disconnect()
        => _ = DisconnectWebsocketAsync().AsTask();
}

using System.Globalization;
using System.Net.Http;
using System.Text;
using EnumsNET;
using SpanJson;
using TradeApp.Core.Configuration.Contexts;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges.Binance;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;
using RestFuturesOrderBook = TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures.BinanceFuturesOrderBook;

namespace TradeApp.TradingSystem.Exchanges.Binance.MarketData;

/// <summary>
/// Implements IMarketDataProvider for futures symbols. The four collections of websocket wrappers
/// are read and changed only under lockObject, and all REST work goes through _restService.
/// </summary>
internal sealed class BinanceFutureMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// Подключения по общим рынкам
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> websockets = [];

    /// <summary>
    /// Подключения по планам.
    /// </summary>
    private readonly Dictionary<int, CombinedWebSocketWrapper> combinedSocketsByPublic = [];

    /// <summary>
    /// Per-symbol combined sockets for endpoints other than "/public", keyed by
    /// symbol.GetHashCode(); the dictionary above holds the "/public" ones, so one symbol can own
    /// one socket in each.
    /// </summary>
    private readonly Dictionary<int, CombinedWebSocketWrapper> combinedSocketsByMarket = [];

    /// <summary>
    /// One listing socket per pre-trading symbol, created by SubscribeListing and removed by
    /// UnsubscribeListing or by DisconnectAsync.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> listingSockets = [];
    /// <summary>
    /// Guards websockets, both combined dictionaries and listingSockets; methods that need to await
    /// copy what they need inside the lock and await outside it.
    /// </summary>
    private readonly Lock lockObject = new();

    /// <summary>
    /// Optional handler passed to HttpUtility.Create; when it is set, or a proxy is in use, the
    /// REST service is told a custom handler was used.
    /// </summary>
    private readonly HttpMessageHandler? httpMessageHandler;

    /// <summary>
    /// Passed as the reconnect attempt count to every ListingWebSocketWrapper.Connect call.
    /// </summary>
    private readonly int listingMaxReconnectAttempts = 100;
    /// <summary>
    /// Replaced by ConnectAsync and disposed by DisconnectAsync; while it is null or disposed,
    /// every request method returns null, an empty object or an empty collection instead of calling
    /// out.
    /// </summary>
    private BinanceRestService? _restService;
    private ConnectionStatus status = ConnectionStatus.Disconnected;
    private bool isBanned;
    /// <summary>
    /// Set after the first successful symbol load in ConnectAsync, so later reconnects skip that
    /// initial load step.
    /// </summary>
    private bool isAutoRestart;

    /// <summary>
    /// Source and task of the ping loop started by SetSendPing; CancelSendPingAsync cancels and
    /// clears both.
    /// </summary>
    private CancellationTokenSource? sendPingCancellationtokenSource;
    private Task? sendPingTask;

    public MarketDataProviderType Type { get; }
    public IExchange Exchange { get; private set; }
    /// <summary>
    /// Stream entries per watchlist batch; with funding enabled each symbol uses two entries, so a
    /// full batch opened by SubscribeWatchlist holds 25 symbols.
    /// </summary>
    public int MaxSymbolSubscribedCount => 50;
    public ExchangeCredential? Credential { get; set; }
    public bool KlinesHasCloseState => true;
    public bool CacheSavingEnabled => true;
    public bool HasCombinedDepth => false;
    public string DefaultAsset => "USDT";

    /// <inheritdoc />
    public ServerTimeSyncer TimeSyncer { get; } = new();

    /// <summary>
    /// All transitions made in this class go through this setter; the backing field starts as
    /// Disconnected.
    /// </summary>
    public ConnectionStatus Status
    {
        get => status;
        private set
        {
            if (value == status)
            {
                return;
            }

            status = value;

            // Вызов события только при фактическом изменении состояния
            OnStatusChanged?.Invoke(this, status);
        }
    }

    /// <summary>
    /// Collapses the detailed status into three UI states; transient states map to InProgress, and
    /// any value not listed here throws.
    /// </summary>
    public ExchangeStatus ShortStatus => Status switch
    {
        ConnectionStatus.None => ExchangeStatus.Disconnected,
        ConnectionStatus.Disconnected => ExchangeStatus.Disconnected,
        ConnectionStatus.Disposed => ExchangeStatus.Disconnected,
        ConnectionStatus.Connected => ExchangeStatus.Connected,
        ConnectionStatus.Connecting => ExchangeStatus.InProgress,
        ConnectionStatus.Disconnecting => ExchangeStatus.InProgress,
        ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
        _ => throw new InvalidOperationException($"Unsupported connection status: {Status}")
    };

    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;
    /// <summary>
    /// The exchange proxy is applied to market data only when the exchange's proxy type is All;
    /// otherwise null is passed to HttpUtility.Create and to the socket wrappers.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;

    /// <summary>
    /// Looks up the exchange's provider for another symbol type; KlineIntervalEquals(SymbolType,
    /// ...) delegates through it.
    /// </summary>
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];
    /// <summary>
    /// Set by ProcessDefaultRestException on error code -1003 and cleared by each successful REST
    /// response; RequestKlines, its retry loop and RequestOrderBookSnapshot check it before calling
    /// out.
    /// </summary>
    public bool IsBanned
    {
        get => isBanned;
        set
        {
            if (isBanned == value)
            {
                return;
            }

            isBanned = value;
        }
    }
    public int StartDayTimeframe(Symbol symbol) => 0;
    public long StartWeekTimeframe(Symbol symbol) => 345_600L;
    /// <summary>
    /// Maximum klines per REST request; RequestKlines multiplies it by the interval length to size
    /// each chunk.
    /// </summary>
    public int KlinesCountLimit(KlineIntervalType interval) => 1000;

    public event EventHandler? OnConnect;

    public event EventHandler? OnDisconnect;

    public event EventHandler<ConnectionStatus>? OnStatusChanged;

    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;

    #region Connection
    /// <summary>
    /// Only stores its arguments; nothing is created or connected until ConnectAsync.
    /// </summary>
    public BinanceFutureMarketDataProvider(MarketDataProviderType type, IExchange exchange, ExchangeCredential? credential, HttpMessageHandler? handler = null)
    {
        this.Type = type;
        Exchange = exchange;
        Credential = credential;
        httpMessageHandler = handler;
    }
    /// <summary>
    /// Returns false without doing anything when already Connected or Disabled; any other state
    /// moves to Connecting, and each early failure below (REST service, server time, first symbol
    /// load) drops back to Disconnected and returns false.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        switch (Status)
        {
            // Если статус уже подключен или отключен - то ничинаем проверку и полдучения данных
            case ConnectionStatus.Connected:
            case ConnectionStatus.Disabled:
                return false;
            default:
                Status = ConnectionStatus.Connecting;
            break;
        }

        #region Получение рест сервиса
        // The previous service is disposed and a new one built on every connect, so the current
        // Credential and Proxy values are picked up each time.
        try
        {
            _restService?.Dispose();
            _restService = CreateRestService();
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType.Future, null, null, null, null, null, out _);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.MarketDataProviderConnectionError, [Type, SymbolType.Future], ex);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        #endregion

        #region Проверка сервера биржи
        // A null server time means the endpoint failed or the service is unusable, so the connect
        // is abandoned; a successful call also feeds TimeSyncer when the round trip is short
        // enough.
        var serverTime = await GetServerTimeAsync().ConfigureAwait(false);
        if (serverTime == null)
        {
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        #endregion

        #region Получение начальной информации
        // Symbols are loaded here only on the first connect, and only when SymbolsManager does not
        // report them as already loaded over gRPC; a failed load aborts the connect.
        if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !this.isAutoRestart)
        {
            var success = await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false);
            if (!success)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }
            this.isAutoRestart = true;
        }
        #endregion

        // Status must be Connected before SubscribeListing runs, because that method refuses to
        // subscribe in any other state; this call also raises OnConnect.
        RaiseConnected();
        await SetSendPing().ConfigureAwait(false);

        // Подписка на события листинга
        this.SubscribeListing(this.Storage.GetSymbols(SymbolType.Future, TradeStatus.PreTrading, true));

        // Полдучения данных по всем символам
        if (TradingCore.SymbolsManager.State == ConnectionStatus.Connected)
        {
            // If the symbols manager is already connected the provider is done; otherwise the
            // manager is asked to load symbols again, this time without the caller's cancellation
            // source, and that result is returned.
            return true;
        }

        return await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds an unauthenticated service when there is no credential, and otherwise a signed one
    /// from the API key and a BinanceSignatureService over the secret.
    /// </summary>
    private BinanceRestService CreateRestService()
    {
        try
        {
            var client = HttpUtility.Create(httpMessageHandler, Proxy);

            // Tells the service whether a proxy or an injected handler was used to build the
            // client.
            var useCustomHandler = Proxy != null || httpMessageHandler != null;
            // Получение данных
            return Credential == null
                ? new BinanceRestService(client, SymbolType.Future, useCustomHandler)
                : new BinanceRestService(
                    client,
                    Credential.APIKey,
                    SymbolType.Future,
                    new BinanceSignatureService(Credential.APISecret),
                    useCustomHandler);

        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Starts a background loop that, every 20 seconds until cancelled, reports a test connect to
    /// the ping handler and requests server time, so TimeSyncer keeps receiving offset samples.
    /// </summary>
    private async Task SetSendPing()
    {
        // A loop still running from an earlier connect is cancelled before a new source and task
        // replace the fields.
        if (sendPingTask?.IsCompleted == false)
        {
            await CancelSendPingAsync().ConfigureAwait(false);
        }

        sendPingCancellationtokenSource = new CancellationTokenSource();
        var ct = sendPingCancellationtokenSource.Token;

        sendPingTask = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                TradingCore.TradingSystem.PingHandler.SendTestConnect(Exchange.Type, this.Type, SymbolType.Future);

                try
                {
                    // The result is not used here; GetServerTimeAsync records the offset sample
                    // itself.
                    var serverTime = await GetServerTimeAsync().ConfigureAwait(false);
                    // Cancellation during the delay throws TaskCanceledException, which ends the
                    // loop; a cancel that arrives while the request is in flight is seen at the
                    // next loop check.
                    await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException) { break; }
            }
        });
    }

    /// <summary>
    /// Cancels and disposes the ping token source, then waits at most one second for the loop
    /// before dropping the task reference.
    /// </summary>
    private async Task CancelSendPingAsync()
    {
        if (sendPingCancellationtokenSource != null && !sendPingCancellationtokenSource.IsCancellationRequested)
        {
            await sendPingCancellationtokenSource.CancelAsync().ConfigureAwait(false);
            sendPingCancellationtokenSource?.Dispose();
            sendPingCancellationtokenSource = null;
        }

        if (sendPingTask != null)
        {
            // A loop still busy after one second is not waited for any further; the reference is
            // cleared anyway.
            await Task.WhenAny(sendPingTask, Task.Delay(1000)).ConfigureAwait(false);
            //ignore any exception from the task
            sendPingTask = null;
        }
    }

    /// <summary>
    /// Steps run in order: stop the ping loop, close and dispose every socket, clear the wrapper
    /// collections, then dispose the REST service, after which the REST methods return empty
    /// results until the next ConnectAsync.
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        // Only a Disconnected provider is skipped; Connecting, Connected and every other state are
        // torn down.
        if (Status == ConnectionStatus.Disconnected)
        {
            return false;
        }

        Status = ConnectionStatus.Disconnecting;

        try
        {
            // The ping loop is stopped first, so it does not issue server time requests against a
            // REST service that is about to be disposed.
            await CancelSendPingAsync().ConfigureAwait(false);

            // Отписка от всего
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // Очистка кэшей
            lock (lockObject)
            {
                combinedSocketsByPublic.Clear();
                combinedSocketsByMarket.Clear();
                websockets.Clear();
                listingSockets.Clear();
            }

            // Освобождение ресурсов
            _restService?.Dispose();
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, [SymbolType.Future, Type], ex);
            // On failure OnDisconnect is not raised and Status stays Disconnecting.
            return false;
        }

        RaiseDisconnected();

        return true;
    }

    /// <summary>
    /// Copies every wrapper under the lock, because awaiting is not allowed inside a lock
    /// statement, then disconnects and disposes them all in parallel. The collections themselves
    /// are left for DisconnectAsync to clear.
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        // Копируем списки для безопасной итерации
        List<BaseWebSocketWrapper> combinedSocketsToDisconnect;
        List<BaseWebSocketWrapper> socketsToDisconnect;
        lock (lockObject)
        {
            combinedSocketsToDisconnect =
            [
                ..combinedSocketsByPublic.Values,
                ..combinedSocketsByMarket.Values,
            ];
            socketsToDisconnect =
            [
                ..websockets,
                ..listingSockets,
            ];
        }

        // Отключаемся от всех вебсокетов без обработки отписок
        await Task.WhenAll([
            ..combinedSocketsToDisconnect.Select(x => DisposeSocketAsync(x, true)),
            ..socketsToDisconnect.Select(x => DisposeSocketAsync(x, false))
        ]).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Only combined wrappers get the StatusChanged handler attached, in IncludeSymbolHandler, so
    /// only they need it detached; each socket is disconnected before it is disposed.
    /// </summary>
    private async Task DisposeSocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        if (unsubscribeStatusChanged)
        {
            webSocket.StatusChanged -= this.CombinedWebsocketsOnStatusChanged;
        }

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    /// <summary>
    /// Disposal is just a disconnect; when the provider is already Disconnected it does nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await this.DisconnectAsync().ConfigureAwait(false);
    }
    #endregion

    /// <summary>
    /// Nothing is persisted for this provider; both database hooks are empty.
    /// </summary>
    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
    }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
    }

    /// <summary>
    /// Delegates to the provider registered for the given symbol type, which may be a different
    /// instance.
    /// </summary>
    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
        => this[type].KlineIntervalEquals(klineInterval, timeFrame);

    /// <summary>
    /// Futures intervals match only when they are identical.
    /// </summary>
    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
        => klineInterval == timeFrame;

    /// <summary>
    /// Removes every stored symbol whose ServerHashCode matches one in removeList; entries of
    /// removeList that are not in storage have no effect.
    /// </summary>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        foreach (var symbol in Storage.GetSymbols(false))
        {
            if (removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode)))
            {
                Storage.Remove(symbol);
            }
        }
    }

    public OrderBook CreateOrderBook(Symbol symbol) => new BinanceFuturesOrderBook(symbol);

    /// <summary>
    /// Обработка добавления новых символов
    /// </summary>
    /// <param name="addList"></param>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        // The first pass counts futures so the array can be allocated at its exact size;
        // non-future entries are skipped in both passes, and an input with no futures leaves
        // storage untouched.
        int futuresCount = 0;
        // Получсение количества фьючерсных пар
        for (var i = 0; i < addList.Count; i++)
        {
            if (addList[i].Type != SymbolType.Future)
            {
                continue;
            }
            futuresCount++;
        }

        if (futuresCount == 0)
        {
            return;
        }

        var symbols = new Symbol[futuresCount];

        // Заполнение массива фьючерсных пар
        var j = 0;
        for (var i = 0; i < addList.Count; i++)
        {
            var item = addList[i];
            if (item.Type != SymbolType.Future)
            {
                continue;
            }

            // Each incoming futures symbol is copied into a new Symbol for this exchange and bound
            // to this provider with Initialize before storage sees it.
            var value = new Symbol(item.Name, Exchange.Type, item.Type);
            item.Map(value);
            value.Initialize(this);
            symbols[j++] = value;
        }
        // All copies go into storage in one call, using the caller's insert mode.
        Storage.AddRange(symbols, SymbolType.Future, insertMode);
    }

    #region WebSocket Methods
    /// <summary>
    /// Подписка на агрегированную информацию о монете.
    /// </summary>
    /// <param name="symbols"></param>
    /// <param name="includeFundingRate"></param>
    /// <param name="includeMarkPrice"></param>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        // Subscriptions are refused and logged unless the provider is Connected.
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Tickers, Type, SymbolType.Future], null);
            return;
        }

        // Получение полной информации по фьючерсу для анализа
        // Нужны:
        // Лучшие цена бид/аск в книге ордеров - на основе которого рассчитывается спрэд
        // Текущая цена - для определения Movers
        // Ставка финансирования - для отображения фандинга
        // Движение цены за 24 часа - для определения убалса монеты, на которую внимание обратить возможно или нет
        // Торговый оборот - для определения ликвидности монеты

        var useFundingRate = includeFundingRate || includeMarkPrice;
        // ownerIndexes and addedParams stay parallel: the hash code at each position belongs to
        // the stream name at the same position, one pair for the ticker and, with funding, a
        // second pair.
        var ownerIndexes = new List<int>(
            useFundingRate
                ? 2 * MaxSymbolSubscribedCount
                : MaxSymbolSubscribedCount);

        var addedParams = new List<string>(
            useFundingRate
                ? 2 * MaxSymbolSubscribedCount
                : MaxSymbolSubscribedCount);

        // используем только тиковую информацию для оптимизации параметров
        var endpointUrl = BinanceMarketDataProviderHelper.GetEndpointBySubscription(SubscriptionType.Tickers, false);
        // All watchlist sockets share one base URL built from the ticker endpoint, even when they
        // also carry funding streams.
        var baseUrl = BinanceMarketDataProviderHelper.FormatSubscriptionEndPointUrl(BinanceConsts.SocketFuturesUrl + endpointUrl);
        var tickerStreamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(
            new SubscriptionParams(SubscriptionType.Tickers), false);

        // Funding streams are keyed with GetSubscriptionHashCode, so they get a key separate from
        // the plain symbol hash used for tickers.
        var fundingStreamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(
            new SubscriptionParams(SubscriptionType.FundingRate), false);

        lock (lockObject)
        {
            // Добавляем символы в подписку 
            foreach (var value in symbols)
            {
                var symbolHashCode = value.GetHashCode();
                var fundingHashCode = GetSubscriptionHashCode(value, SubscriptionType.FundingRate);
                // A wrapper that already holds either hash receives the symbol's missing streams
                // in one SUBSCRIBE; nothing is sent when the wrapper reports both as subscribed.
                var wrapper = this.websockets.Find(x =>
                    x.Contains(symbolHashCode) ||
                    (useFundingRate && x.Contains(fundingHashCode)));
                if (wrapper != null)
                {
                    var subscriptions = new List<string>(2);

                    if (!wrapper.IsSubscribed(symbolHashCode))
                    {
                        subscriptions.Add(value.Name.ToLower(CultureInfo.InvariantCulture) + tickerStreamName);
                    }

                    if (useFundingRate && !wrapper.IsSubscribed(fundingHashCode))
                    {
                        subscriptions.Add(value.Name.ToLower(CultureInfo.InvariantCulture) + fundingStreamName);
                    }

                    if (subscriptions.Count > 0)
                    {
                        // Подписываемся на выбранные параметры
                        wrapper.Subscribe(CreateSocketRequest("SUBSCRIBE", subscriptions.ToArray()));
                    }

                    continue;
                }

                // Otherwise the symbol joins the pending batch.
                ownerIndexes.Add(symbolHashCode);
                addedParams.Add(value.Name.ToLower(CultureInfo.InvariantCulture) + tickerStreamName);

                if (useFundingRate)
                {
                    ownerIndexes.Add(fundingHashCode);
                    addedParams.Add(value.Name.ToLower(CultureInfo.InvariantCulture) + fundingStreamName);
                }

                // Если количество достигло максимума - то подключаемся
                if (ownerIndexes.Count < MaxSymbolSubscribedCount)
                {
                    continue;
                }

                // Example: without funding the 50th symbol fills the batch; with funding each
                // symbol adds two entries, so the 25th one does. The full batch opens a new socket
                // with its own SUBSCRIBE, and the lists are reset for the next batch.
                var request = CreateSocketRequest("SUBSCRIBE", addedParams.ToArray());
                wrapper = new WatchlistWebSocketWrapper();
                this.websockets.Add(wrapper);
                wrapper.Connect(baseUrl, [request], ownerIndexes, this.Proxy, this.OnWebsocketWatchListMessage);
                ownerIndexes.Clear();
                addedParams.Clear();
            }

            // A partial batch left after the loop, such as 10 symbols out of 60, goes to
            // SubscribeToWatchList instead of always opening a new socket.
            if (ownerIndexes.Count > 0)
            {
                SubscribeToWatchList(baseUrl, addedParams, ownerIndexes);
            }
        }

        // Runs inside the caller's lock. It reuses a connected wrapper whose SubscriptionsCount
        // plus the new entries stays at or under MaxSymbolSubscribedCount, for example 40 plus 10,
        // and otherwise opens a new socket for the leftovers.
        void SubscribeToWatchList(string url, List<string> addedParams, List<int> ownerIndexes)
        {
            var listRequest = CreateSocketRequest("SUBSCRIBE", addedParams.ToArray());

            // Получение вебсокета - и его обновление
            var wrapper = this.websockets.Find(x => x.WebSocket is { Status: ConnectionStatus.Connected }
                                                        && !(x.SubscriptionsCount + ownerIndexes.Count > MaxSymbolSubscribedCount));
            if (wrapper == null)
            {
                wrapper = new WatchlistWebSocketWrapper();
                this.websockets.Add(wrapper);
                wrapper.Connect(url, [listRequest], ownerIndexes, this.Proxy, this.OnWebsocketWatchListMessage);
            }
            else
            {
                wrapper.Subscribe(listRequest);
            }
        }
    }

    /// <summary>
    /// Collects the ticker and funding stream names to drop for each wrapper, sends one UNSUBSCRIBE
    /// per wrapper, and disposes any wrapper left with no subscriptions.
    /// </summary>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        lock (lockObject)
        {
            var streamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(
                new SubscriptionParams(SubscriptionType.Tickers), false);
            var fundingStreamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(
                new SubscriptionParams(SubscriptionType.FundingRate), false);

            var useFundingRate = includeFundingRate || includeMarkPrice;
            var lookup = new Dictionary<WatchlistWebSocketWrapper, List<string>>(this.websockets.Count);
            foreach (var ticker in symbols)
            {
                var symbolHashCode = ticker.GetHashCode();
                var fundingHashCode = GetSubscriptionHashCode(ticker, SubscriptionType.FundingRate);
                foreach (var wrapper in websockets)
                {
                    // A stream is dropped only when the wrapper contains its hash and
                    // IsUnsubscribed accepts it; a wrapper matching neither stream is skipped for
                    // this symbol.
                    var contains = wrapper.Contains(symbolHashCode) && wrapper.IsUnsubscribed(symbolHashCode);
                    var containsFunding = useFundingRate && wrapper.Contains(fundingHashCode) && wrapper.IsUnsubscribed(fundingHashCode);
                    if (!contains && !containsFunding)
                    {
                        continue;
                    }

                    if (!lookup.TryGetValue(wrapper, out var list))
                    {
                        list = new List<string>(2 * MaxSymbolSubscribedCount);
                        lookup.Add(wrapper, list);
                    }

                    if (contains)
                    {
                        list.Add(ticker.Name.ToLower(CultureInfo.InvariantCulture) + streamName);
                    }

                    if (containsFunding)
                    {
                        list.Add(ticker.Name.ToLower(CultureInfo.InvariantCulture) + fundingStreamName);
                    }
                }
            }

            foreach (var (key, value) in lookup)
            {
                var request = CreateSocketRequest("UNSUBSCRIBE", value.ToArray());
                key.Unsubscribe(request);

                if (key.SubscriptionsCount != 0)
                {
                    continue;
                }

                // An emptied wrapper is disconnected, removed from websockets and disposed; the
                // loop walks lookup, so removing from websockets does not disturb the enumeration.
                key.Disconnect();
                websockets.Remove(key);
                key.Dispose();
            }
        }
    }

    /// <summary>
    /// Получение данных по монете
    /// </summary>
    /// <param name="symbol">Монета</param>
    /// <param name="subscriptionParams">Списка параметров для запроса</param>
    public Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // orderBookOnly starts true when the request includes the order book flag, and is turned
        // off when this symbol's public socket already carries the order book.
        var orderBookOnly = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);
        if (orderBookOnly)
        {
            lock (this.lockObject)
            {
                if (this.combinedSocketsByPublic.TryGetValue(symbol.GetHashCode(), out var existingSocket)
                    && existingSocket.Contains(SubscriptionType.OrderBook))
                {
                    orderBookOnly = false;
                }
            }
        }

        // The handler closure captures symbol, so every frame from this symbol's combined sockets
        // reaches it without a storage lookup.
        var isSuccess = this.IncludeSymbolHandler(
            symbol,
            subscriptionParams,
            (socket, data, receivedAtMs) => this.OnWebsocketCombinedDataMessage(data, symbol, receivedAtMs));
        // StartProcess runs when this call newly adds the order book stream or when the book is
        // not processing yet; a running book that already had its stream is left as is.
        if (orderBookOnly || !symbol.OrderBook.IsProcessing)
        {
            symbol.OrderBook.StartProcess();
        }

        return Task.FromResult(isSuccess);
    }

    /// <summary>
    /// Отписка от обновлений монеты
    /// </summary>
    /// <param name="symbol">Монета</param>
    /// <param name="subscriptionParams">Параметры запроса</param>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // Streams are removed first, then BaseRootMarketDataProvider.StopOrderbook is called under
        // the lock with the public combined sockets and the requested types.
        var result = this.ExcludeSymbolHandler(symbol, subscriptionParams);

        lock (this.lockObject)
        {
            BaseRootMarketDataProvider.StopOrderbook(this.combinedSocketsByPublic.Values, symbol, subscriptionParams.Type);
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Opens one raw-stream socket per pre-trading symbol to wait for its first trade; symbols
    /// whose wrapper already reports them subscribed are skipped.
    /// </summary>
    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Trades, Type, SymbolType.Future], null);
            return;
        }

        // The experimental DOM setting, read once per call, decides which trade stream name and
        // endpoint are used.
        var experimentalDom = TradingCore.ExchangeStorage.GetDOMConfig(Exchange.Type).IsExperimentalDom;
        var streamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Trades), experimentalDom);
        lock (lockObject)
        {
            foreach (var value in symbols)
            {
                var endpointUrl = BinanceMarketDataProviderHelper.GetEndpointBySubscription(SubscriptionType.Trades, experimentalDom);
                // The raw endpoint URL already names the symbol's stream, and a SUBSCRIBE request
                // for the same stream is still sent on connect.
                var url = BinanceMarketDataProviderHelper.FormatRawEndPointUrl(BinanceConsts.SocketFuturesUrl + endpointUrl, value.Name.ToLower(CultureInfo.InvariantCulture), streamName);
                var symbolHashCode = value.GetHashCode();
                var wrapper = this.listingSockets.Find(x => x.Contains(symbolHashCode));
                if (wrapper != null && wrapper.IsSubscribed(symbolHashCode))
                {
                    continue;
                }

                var @params = new WatchlistSocketSubscriptionArgs(symbolHashCode, value.Name.ToLower(CultureInfo.InvariantCulture) + streamName);
                var subListRequest = this.CreateSocketRequest("SUBSCRIBE", @params.Args);
                // The new wrapper is added to listingSockets before it connects, so
                // UnsubscribeListing or a later call can find it.
                wrapper = new ListingWebSocketWrapper();
                listingSockets.Add(wrapper);

                wrapper.Connect(
                    url,
                    [subListRequest],
                    [symbolHashCode],
                    this.Proxy,
                    OnTradeListingDataMessage,
                    this.listingMaxReconnectAttempts);
            }
        }
    }

    /// <summary>
    /// Called from OnTradeListingDataMessage after the first trade. It sends UNSUBSCRIBE, then
    /// disconnects, removes and disposes the symbol's listing socket; nothing happens when no
    /// wrapper contains the symbol or IsUnsubscribed refuses it.
    /// </summary>
    public void UnsubscribeListing(Symbol symbol)
    {
        lock (lockObject)
        {
            var experimentalDom = TradingCore.ExchangeStorage.GetDOMConfig(Exchange.Type).IsExperimentalDom;
            var streamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Trades), experimentalDom);
            var symbolHashCode = symbol.GetHashCode();
            var wrapper = this.listingSockets.Find(item => item.Contains(symbolHashCode));
            if (wrapper == null || !wrapper.IsUnsubscribed(symbolHashCode))
            {
                return;
            }

            var request = CreateSocketRequest("UNSUBSCRIBE", symbol.Name.ToLower(CultureInfo.InvariantCulture) + streamName);
            wrapper.Unsubscribe(request);
            wrapper.Disconnect();
            listingSockets.Remove(wrapper);
            wrapper.Dispose();
        }
    }
    #endregion
    /// <summary>
    /// Получение снепшота OrderBook через REST API для символа.
    /// </summary>
    /// <param name="symbol">Символ, например BTCUSDT.</param>
    /// <returns>true, если снепшот получен и применён.</returns>
    public async Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        // No REST call is made while banned.
        if (this.IsBanned)
        {
            return false;
        }

        var snapshot = await this.GetOrderBookSnapshotAsync(symbol).ConfigureAwait(false);
        if (snapshot == null)
        {
            return false;
        }

        // The snapshot is applied with OnForceOrderBookUpdate before StartProcess, so it is in
        // place when processing begins.
        var update = BinanceOrderBookMapper.ToOrderBookUpdate(snapshot, symbol);
        symbol.OnForceOrderBookUpdate(update);
        symbol.OrderBook.StartProcess();

        return true;
    }

    /// <summary>
    /// Both overloads refresh every symbol that has a public combined socket; the argument is not
    /// used.
    /// </summary>
    public async Task<bool> ResubscribeOrderBookAsync(SymbolType type)
        => await this.RequestOrderBookSnapshotsAsync().ConfigureAwait(false);

    public async Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
        => await this.RequestOrderBookSnapshotsAsync().ConfigureAwait(false);

    /// <summary>
    /// Starts a snapshot request for each symbol with a public combined socket without awaiting it,
    /// then returns true at once; hash codes no longer found in storage are skipped.
    /// </summary>
    private Task<bool> RequestOrderBookSnapshotsAsync()
    {
        lock (this.lockObject)
        {
            foreach (var symbolHashCode in this.combinedSocketsByPublic.Keys)
            {
                var symbol = this.Exchange.SymbolStorage[symbolHashCode];

                // ReSharper disable once MethodHasAsyncOverload
                symbol?.RequestOrderbookSnapshot()
                    .ConfigureAwait(false);
            }

            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Lists one DomDepthInfo per BinanceDomDepthType value, built from its integer value.
    /// </summary>
    public List<DomDepthInfo> GetDomDepthInfos(SymbolType type)
    {
        var infos = new List<DomDepthInfo>();
        var values = Enum.GetValues<BinanceDomDepthType>();
        foreach (var value in values)
        {
            infos.Add(new DomDepthInfo((int)value));
        }

        return infos;
    }

    /// <summary>
    /// Uses the same enum order as GetDomDepthInfos, so the description at an index belongs to the
    /// depth info at that index.
    /// </summary>
    public List<string> GetDomDepthDescriptions(SymbolType type)
    {
        var descriptions = new List<string>();
        var values = Enum.GetValues<BinanceDomDepthType>();

        foreach (var value in values)
        {
            descriptions.Add(value.GetDescription());
        }

        return descriptions;
    }

    /// <summary>
    /// Reads the depth setting from the Binance DOM config for the symbol's type; the settings
    /// object is cast to DOMExchangeBySymbolTypeConfig, which throws if it is any other type.
    /// </summary>
    public DomDepthInfo GetDomDepthInfo(Symbol symbol)
    {
        return ((DOMExchangeBySymbolTypeConfig)TradingCore.ExchangeStorage.GetDOMConfig(ExchangeType.Binance).GetSymbolTypeSettings(symbol))
            .DepthUpdateInfo;
    }

    /// <summary>
    /// Splits the range into chunks of at most KlinesCountLimit candles and requests them all in
    /// parallel, retrying failed chunks. It optionally streams each chunk to asyncUpdateKlines and
    /// returns the merged klines of every chunk that arrived.
    /// </summary>
    public async Task<KlineData> RequestKlines(
        Symbol symbol,
        KlineIntervalType intervalType,
        long start,
        long end,
        CancellationToken? cancellationToken,
        Action<Kline[], bool>? asyncUpdateKlines)
    {
        // The interval's integer value is treated as seconds below (multiplied by 1000 for
        // milliseconds); values under 60 are not requested and yield empty data.
        if ((int)intervalType < 60)
        {
            return new KlineData();
        }

        // Klines are fetched only for symbols in Trading or CloseOnly status, and never while
        // banned.
        if (this.IsBanned || (symbol.Status != TradeStatus.Trading && symbol.Status != TradeStatus.CloseOnly))
        {
            return new KlineData();
        }

        var token = cancellationToken ?? CancellationToken.None;
        token.ThrowIfCancellationRequested();

        // Example: a value of 60 gives periodInMs 60,000 and periodOfOneRequest 60,000,000; a
        // range of 150,000,000 ms gives 2.5, rounded up to three requests.
        var periodInMs = (int)intervalType * 1000L;
        var periodOfOneRequest = periodInMs * this.KlinesCountLimit(intervalType);
        var requestCount = (int)Math.Ceiling((decimal)(end - start) / periodOfOneRequest);

        // An end at or before start gives zero or fewer requests and empty data.
        if (requestCount <= 0)
        {
            return new KlineData();
        }

        // Continuations run asynchronously, so completing a source from a worker does not run the
        // awaiting loop on that worker's thread.
        var taskSources = new TaskCompletionSource<BinanceKlineData?>[requestCount];
        for (var i = 0; i < requestCount; i++)
        {
            taskSources[i] = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        var resultRaw = new BinanceKlineData();
        // Retry limit for each failed chunk.
        const int requestsCount = 10;
        var values = new BinanceKlineData?[requestCount];

        // Параллельный запуск запросов по всем частям периода
        for (var i = 0; i < requestCount; i++)
        {
            var index = i;
            var chunkStart = start + periodOfOneRequest * index;
            var chunkEnd = Math.Min(end, chunkStart + periodOfOneRequest);
            // Continuing the example: chunks 0 and 1 span 60,000,000 ms with limit 1,000 + 1 =
            // 1,001, and chunk 2 runs to end, 30,000,000 ms, with limit 501.
            var limit = (int)((chunkEnd - chunkStart) / periodInMs) + 1;

            // Each chunk runs on the thread pool and always completes its source. It yields data
            // on success and null on any failure or on a cancellation the caller did not request;
            // it is marked canceled only when the caller's token fired.
            _ = Task.Run(async () =>
            {
                try
                {
                    var data = await this.RequestKlinesPartAsync(symbol, intervalType, chunkStart, chunkEnd, limit, token).ConfigureAwait(false);
                    taskSources[index].TrySetResult(data);
                }
                catch (OperationCanceledException)
                {
                    if (!token.IsCancellationRequested)
                    {
                        taskSources[index].TrySetResult(null);
                    }
                    else
                    {
                        taskSources[index].TrySetCanceled(token);
                    }
                }
                catch
                {
                    taskSources[index].TrySetResult(null);
                }
            });
        }

        try
        {
            try
            {
                // Chunks are awaited from last to first, so asyncUpdateKlines receives the latest
                // time range first.
                for (var i = requestCount - 1; i >= 0; i--)
                {
                    token.ThrowIfCancellationRequested();

                    var klineData0 = await taskSources[i].Task.ConfigureAwait(false);

                    if (klineData0 == null)
                    {
                        // A null chunk is retried here directly, up to 10 times with delays of
                        // 100, 200 … 1,000 ms (5.5 s in total), stopping on success or once the
                        // ban flag is set. An InvalidSymbolStatusException from a retry ends the
                        // whole call with empty data.
                        var retryCount = 0;
                        while (retryCount < requestsCount && !this.IsBanned)
                        {
                            token.ThrowIfCancellationRequested();
                            retryCount++;
                            await Task.Delay(100 * retryCount, token).ConfigureAwait(false); // Задержка перед повторной попыткой

                            var chunkStart = start + periodOfOneRequest * i;
                            var chunkEnd = Math.Min(end, chunkStart + periodOfOneRequest);
                            var limit = (int)((chunkEnd - chunkStart) / periodInMs) + 1;

                            klineData0 = await this.RequestKlinesPartAsync(symbol, intervalType, chunkStart, chunkEnd, limit, token).ConfigureAwait(false);
                            if (klineData0 != null)
                            {
                                break;
                            }
                        }
                    }

                    // A chunk that still has no data is left out; the other chunks are kept.
                    if (klineData0?.KlineData == null)
                    {
                        continue;
                    }

                    values[i] = klineData0;
                    // Each chunk's klines are copied into a separate container before mapping, so
                    // the callback receives only that chunk, and it is always passed false.
                    if (asyncUpdateKlines != null)
                    {
                        var tempKlineData = new BinanceKlineData();
                        tempKlineData.KlineData.AddRange(klineData0.KlineData);
                        var klineData = BinanceKlineMapper.ToKlines(tempKlineData);
                        klineData.IntervalType = intervalType;

                        asyncUpdateKlines.Invoke(klineData.Klines.ToArray(), false);
                    }
                }
            }
            catch (InvalidSymbolStatusException)
            {
                return new KlineData();
            }
            catch (OperationCanceledException)
            {
                return new KlineData();
            }
            catch (Exception ex)
            {
                // Any other error is logged, and the method goes on to return whatever chunks
                // arrived.
                LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, ex);
            }
        }
        finally
        {
            // Chunks are merged in index order, oldest first, whatever order they were awaited in.
            for (var i = 0; i < requestCount; i++)
            {
                var item = values[i];
                if (item == null)
                {
                    continue;
                }

                resultRaw.KlineData.AddRange(item.KlineData);
            }
        }

        var result = BinanceKlineMapper.ToKlines(resultRaw);
        result.IntervalType = intervalType;
        return result;
    }

    /// <summary>
    /// Requests one chunk from /fapi/v1/klines with a 15 second timeout linked to the caller's
    /// token. It returns null on disposal, caller cancellation, timeout and most errors, and throws
    /// InvalidSymbolStatusException only for error code -1122.
    /// </summary>
    private async Task<BinanceKlineData?> RequestKlinesPartAsync(
        Symbol symbol,
        KlineIntervalType intervalType,
        long start,
        long end,
        int limit,
        CancellationToken cancellationToken)
    {
        if (this._restService?.IsDisposed ?? true)
        {
            return null;
        }

        Dictionary<string, object>? parameters = null;

        try
        {
            // limit is never sent below 1.
            parameters = new(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "interval", BinanceEnumConverters.ConvertToKlineIntervalType(intervalType).GetEnumMemberValue() },
                { "limit", Math.Max(1, limit) }
            };

            // A zero start or end is treated as not given and left out of the query.
            if (start != 0)
            {
                parameters.Add("startTime", start);
            }

            if (end != 0)
            {
                parameters.Add("endTime", end);
            }

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                timeoutCts.Token);

            var response = await this._restService
                .SendPublicAsync<BinanceKlineData>("/fapi/v1/klines", HttpMethod.Get, linkedCts.Token, parameters)
                .ConfigureAwait(false);

            // A successful response lifts the ban flag.
            this.IsBanned = false;

            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (DefaultRestException ex)
        {
            // Error code -1122 becomes InvalidSymbolStatusException so RequestKlines can stop the
            // whole load; other REST errors go through the ban-aware handler.
            if (ex.ApiException is { Code: -1122 })
            {
                throw new InvalidSymbolStatusException();
            }

            this.ProcessDefaultRestException(ex);
            return null;
        }
        catch (Exception ex)
        {
            // A timeout from timeoutCts is not the caller's cancellation, so it ends up here and
            // is logged.
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, [intervalType, this.Type, SymbolType.Future, "MarketData"], ex);
        }

        return null;
    }

    /// <summary>
    /// Returns an empty BinanceFuturesOpenInterestData rather than null when the service is
    /// unavailable and on every failure path.
    /// </summary>
    public async Task<BinanceFuturesOpenInterestData> RequestOpenInterestAsync(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (this._restService?.IsDisposed ?? true)
        {
            return new BinanceFuturesOpenInterestData();
        }

        Dictionary<string, object>? parameters = null;

        try
        {
            parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "symbol", symbol.Name }
            };

            // As in the kline request, the caller's token, if any, is linked with a 15 second
            // timeout.
            var callerToken = cancellationToken ?? CancellationToken.None;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                callerToken,
                timeoutCts.Token);

            var response = await this._restService.SendPublicAsync<BinanceFuturesOpenInterestData>(
                    "/fapi/v1/openInterest",
                    HttpMethod.Get,
                    linkedCts.Token,
                    parameters)
                .ConfigureAwait(false);

            this.IsBanned = false;

            return response;
        }
        catch (DefaultRestException ex)
        {
            this.ProcessDefaultRestException(ex);
            return new BinanceFuturesOpenInterestData();
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, [Type, "MarketData", symbol.Type], ex);
        }

        return new BinanceFuturesOpenInterestData();
    }

    /// <summary>
    /// Получение полного снепшота OrderBook через REST API для символа Futures.
    /// </summary>
    /// <param name="symbol">Символ (например, BTCUSDT).</param>
    /// <returns>Объект BinanceFuturesOrderBook при успехе; null при ошибке.</returns>
    private async Task<RestFuturesOrderBook?> GetOrderBookSnapshotAsync(Symbol symbol)
    {
        if (this._restService?.IsDisposed ?? true)
        {
            return null;
        }

        Dictionary<string, object>? parameters = null;

        try
        {
            var domInfo = this.GetDomDepthInfo(symbol);
            // A depth type of 0 requests 500 levels; any other depth type requests 1,000.
            var limit = domInfo.DepthType == 0 ? 500 : 1000;
            parameters = new(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "limit", limit }
            };

            // Only the 15 second timeout applies here, because this method takes no caller token.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await this._restService.SendPublicAsync<RestFuturesOrderBook>(
                    "/fapi/v1/depth",
                    HttpMethod.Get,
                    timeoutCts.Token,
                    parameters)
                .ConfigureAwait(false);

            this.IsBanned = false;

            return response;
        }
        catch (DefaultRestException ex)
        {
            // Обработка ошибок API Binance через встроенные в проект инструменты.
            this.ProcessDefaultRestException(ex);
            return null;
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadOrderBookFailed, [Type, SymbolType.Future, "MarketData"], ex);
        }

        return null;
    }

    /// <summary>
    /// Получение Ticks по символу
    /// </summary>
    /// <param name="symbol">Монета</param>
    /// <param name="cancellationToken">Токен для отмены запроса</param> 
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (_restService?.IsDisposed ?? true)
        {
            return [];
        }

        Dictionary<string, object>? parameters = null;

        try
        {
            parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "symbol", symbol.Name },
                { "limit", 1000 }
            };

            // Добавляем таймаут на отмену по внутреннему таймеру
            var callerToken = cancellationToken ?? CancellationToken.None;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15)); // Таймаут 15 секунд

            // Связываем внешний токен и таймаут
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                callerToken,
                timeoutCts.Token);

            // Выполнение запроса с таймаутом
            var response = await this._restService.SendPublicAsync<BinanceFuturesTrade[]>("/fapi/v1/aggTrades", HttpMethod.Get, linkedCts.Token, parameters)
                .ConfigureAwait(false);

            this.IsBanned = false;
            // Up to 1,000 aggregated trades are mapped to Ticks in the order received.
            var result = new Tick[response.Length];
            for (int i = 0; i < response.Length; i++)
            {
                result[i] = BinanceTradeMapper.ToTick(response[i], symbol);
            }

            return result;
        }
        catch (DefaultRestException ex)
        {
            // Обработка ошибок API Binance через встроенные в проект инструменты.
            this.ProcessDefaultRestException(ex);
            return [];
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, [Type, "MarketData", symbol.Type], ex);
        }

        return [];
    }

    #region Contracts
    /// <summary>
    /// Асинхронное получение информации по символам.
    /// </summary>
    /// <returns>Список символов.</returns>
    public async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // The field is read once into a local, so the rest of the call keeps using the same
        // instance even if ConnectAsync replaces the field meanwhile.
        BinanceRestService? restService = _restService;
        if (restService?.IsDisposed ?? true)
        {
            return [];
        }

        try
        {
            // A fresh source is created, linked to the caller's when one is given, so the 120
            // second limit set next never cancels the caller's own source.
            using var cancellationTokenSource0 = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            cancellationTokenSource0.CancelAfter(TimeSpan.FromSeconds(120));
            var data = await restService.SendPublicAsync<BinanceFuturesExchangeInfo>("/fapi/v1/exchangeInfo", HttpMethod.Get,
                cancellationTokenSource0.Token).ConfigureAwait(false);

            // Every mapped symbol is bound to this provider before it is returned.
            var symbols = BinanceSymbolMapper.ToSymbols(data, Exchange);

            symbols.ForEach(item => item.Initialize(this));

            return symbols;
        }
        catch (DefaultRestException ex)
        {
            // Restricted-location errors are handled by the helper, and other REST errors go
            // through ProcessException; both are logged, and any failure yields an empty list.
            if (!BinanceMarketDataProviderHelper.ProcessRestrictedLocationException(this.Exchange, ex))
            {
                ex.ProcessException(Exchange.Type, SymbolType.Future, null, null, null, null, null, out _);
            }

            LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType.Future, "MarketData"], ex);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, [Type, SymbolType.Future, "MarketData"], ex);
        }

        return [];
    }

    /// <summary>
    /// Асинхронное получение серверного времени.
    /// </summary>
    /// <returns>Временная метка сервера в миллисекундах или null при ошибке.</returns>
    public async Task<long?> GetServerTimeAsync()
    {
        if (this._restService?.IsDisposed ?? true)
        {
            return null;
        }

        // The sample with the shortest round trip is kept, because its midpoint estimate carries
        // the least uncertainty.
        long minDelay = long.MaxValue;
        long bestOffset = 0;
        long? bestServerTime = null;

        // Делаем до 3 попыток: Binance иногда отвечает быстро, но данные выровнены не идеально.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(50).ConfigureAwait(false); // небольшая пауза между запросами
            }

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            try
            {
                var requestStart = TradingCore.GetFastUnixTimeMs();

                var serverTimeResponse = await this._restService.SendPublicAsync<BinanceServerTime>(
                        "/fapi/v1/time",
                        HttpMethod.Get,
                        timeoutCts.Token)
                    .ConfigureAwait(false);

                var requestEnd = TradingCore.GetFastUnixTimeMs();
                var delay = requestEnd - requestStart;

                // A negative round trip can only come from the local clock moving backwards during
                // the call, so that sample is discarded.
                if (delay < 0)
                {
                    continue;
                }

                var estimatedServerTimeUtc = new DateTimeOffset(serverTimeResponse.ServerTime).ToUnixTimeMilliseconds();
                // The server time is compared with the local midpoint of the request. Example:
                // start 1,000,000 and end 1,000,080 give delay 80 and midpoint 1,000,040; a server
                // time of 1,000,540 gives offset 500, and since 80 is at most 100, no further
                // attempt is made.
                var offset = estimatedServerTimeUtc - (requestStart + delay / 2);

                if (delay < minDelay)
                {
                    minDelay = delay;
                    bestOffset = offset;
                    bestServerTime = estimatedServerTimeUtc;
                }

                // Если задержка маленькая — погрешность минимальна, можно не делать дополнительных запросов.
                if (minDelay <= 100)
                {
                    break;
                }
            }
            catch (DefaultRestException ex)
            {
                if (!BinanceMarketDataProviderHelper.ProcessRestrictedLocationException(this.Exchange, ex))
                {
                    ex.ProcessException(Exchange.Type, SymbolType.Future, null, null, null, null, null, out _);
                }

                // Any REST error ends the measurement with null, even if an earlier attempt had
                // already produced a sample.
                return null;
            }
            catch (Exception ex)
            {
                LogManager.Logging(AppNotification.ExchangeServerTimeFailed, [Exchange.Type, SymbolType.Future, "Market"], ex);
                return null;
            }
        }

        // When every attempt was discarded for a negative round trip, there is no sample and null
        // is returned.
        if (!bestServerTime.HasValue)
        {
            return null;
        }

        // Если задержка слишком велика, не сохраняем смещение (оно слишком шумное).
        if (minDelay > 500)
        {
            return bestServerTime;
        }

        // TimeSyncer.OffsetMs is later read by OnFundingRateMessage and
        // OnWebsocketOrderbookMessage.
        this.TimeSyncer.AddSample(minDelay, bestOffset);

        return bestServerTime;
    }
    #endregion

    /// <summary>
    /// Метод вызова события подключения
    /// </summary>
    private void RaiseConnected()
    {
        // Status is set before OnConnect is raised, so handlers already see Connected.
        Status = ConnectionStatus.Connected;
        OnConnect?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Метод вызова события отключения
    /// </summary>
    private void RaiseDisconnected()
    {
        // Status is set before OnDisconnect is raised, so handlers already see Disconnected.
        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Combines the symbol hash with the subscription type, so a symbol's funding stream gets its
    /// own key inside the same wrapper.
    /// </summary>
    private static int GetSubscriptionHashCode(Symbol symbol, SubscriptionType type)
        => HashCode.Combine(symbol.GetHashCode(), type);

    /// <summary>
    /// Each request gets a random integer id from a new Random instance; params lets callers pass
    /// either one stream name or an array of them.
    /// </summary>
    private BinanceSocketRequest CreateSocketRequest(string method, params object[] args)
    {
        var random = new Random();
        return new BinanceSocketRequest(method, args, random.Next());
    }

    /// <summary>
    /// Forwards combined socket status changes as OnSocketStatusChanged, with the wrapper as
    /// sender.
    /// </summary>
    private void CombinedWebsocketsOnStatusChanged(object? sender, ConnectionStatus connectionStatus)
    {
        OnSocketStatusChanged?.Invoke(sender, connectionStatus);
    }

    /// <summary>
    /// Error code -1003 sets the ban flag and is passed to ProcessException only when the flag goes
    /// from false to true, so repeats while banned are silent; every other code is always passed to
    /// ProcessException.
    /// </summary>
    private void ProcessDefaultRestException(DefaultRestException ex)
    {
        if (ex.ApiException?.Code == -1003)
        {
            if (this.IsBanned)
            {
                return;
            }

            ex.ProcessException(Exchange.Type, SymbolType.Future, null, null, null, null, null, out _);
            this.IsBanned = true;
            return;
        }

        ex.ProcessException(Exchange.Type, SymbolType.Future, null, null, null, null, null, out _);
    }

    #region DefaultMessageEvents
    /// <summary>
    /// Handles watchlist frames. Frames starting with SubscriptionMessage are dropped, the stream
    /// name then picks ticker or funding handling, and frames for symbols not in storage are
    /// ignored.
    /// </summary>
    private void OnWebsocketWatchListMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        if (data.Slice(0, BinanceConsts.SubscriptionMessage.Length).SequenceEqual(BinanceConsts.SubscriptionMessage))
        {
            return;
        }

        var url = BinanceMarketDataProviderHelper.ExtractStreamValue(data);

        // Suffix matching is done on the raw stream bytes, so the name is never decoded to a
        // string.
        if (url.EndsWith(BinanceConsts.TickerUrlBytes))
        {
            var binanceSocketAggregatedMessage = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketAggregatedMessage<BinanceTickerMessage>>(data);
            var message = binanceSocketAggregatedMessage.Data;

            if (message == null)
            {
                return;
            }

            var ticker = BinanceTradeMapper.ToTicker(message, this.Exchange, SymbolType.Future);

            if (ticker == null)
            {
                return;
            }

            // Ticker frames are matched to a stored symbol by name and futures type.
            var symbol = this.Storage[message.Symbol, SymbolType.Future];
            if (symbol == null)
            {
                return;
            }

            symbol.OnTickersUpdate(ticker.Value);
        }
        else if (url.EndsWith(BinanceConsts.FundingRateUrlBytes))
        {
            var binanceSocketAggregatedMessage = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketAggregatedMessage<BinanceFundingRateMessage>>(data);
            var message = binanceSocketAggregatedMessage.Data;

            if (message == null)
            {
                return;
            }

            // Funding frames look the symbol up through Exchange.SymbolStorage, which is the same
            // storage Storage returns.
            var symbol = this.Exchange.SymbolStorage[message.Symbol, SymbolType.Future];
            if (symbol == null)
            {
                return;
            }

            this.OnFundingRateMessage(message, symbol);
        }
    }

    /// <summary>
    /// Entry point for every combined socket of one symbol; the stream suffix selects the handler,
    /// and unknown suffixes are ignored.
    /// </summary>
    private void OnWebsocketCombinedDataMessage(ReadOnlySpan<byte> data, Symbol symbol, long receivedAtMs)
    {
        try
        {
            var url = BinanceMarketDataProviderHelper.ExtractStreamValue(data);

            if (url.EndsWith(BinanceConsts.OrderBookUrlBytes) || url.EndsWith(BinanceConsts.ExperimentalOrderBookUrlBytes))
            {
                this.OnWebsocketOrderbookMessage(data, symbol, receivedAtMs);
            }
            else if (url.EndsWith(BinanceConsts.TradeUrlBytes) || url.EndsWith(BinanceConsts.ExperimentalTradeUrlBytes))
            {
                OnWebsocketTradeMessage(data, symbol);
            }
            else if (url.EndsWith(BinanceConsts.TickerUrlBytes) || url.EndsWith(BinanceConsts.BookTickerUrlBytes))
            {
                OnWebsocketTickerMessage(data, this.Exchange, symbol);
            }
            else if (url.EndsWith(BinanceConsts.FundingRateUrlBytes))
            {
                this.OnWebsocketFundingRateMessage(data, symbol);
            }
        }
        catch (Exception ex)
        {
            // Any parse or handler error is logged together with the frame decoded as UTF-8 text,
            // and the frame is dropped instead of being rethrown.
            LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), ex);
        }
    }

    /// <summary>
    /// Trade frames become ticks; a tick with price 0 is dropped before it reaches the symbol.
    /// </summary>
    private static void OnWebsocketTradeMessage(ReadOnlySpan<byte> data, Symbol symbol)
    {
        var binanceSocketAggregatedMessage = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketAggregatedMessage<BinanceTradeMessage>>(data);
        var message = binanceSocketAggregatedMessage.Data;

        if (message == null)
        {
            return;
        }

        var tick = BinanceTradeMapper.ToTick(message, symbol);

        if (tick.Price == 0)
        {
            return;
        }

        symbol.OnTickUpdate(tick);
    }

    private void OnWebsocketFundingRateMessage(ReadOnlySpan<byte> data, Symbol symbol)
    {
        var binanceSocketAggregatedMessage = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketAggregatedMessage<BinanceFundingRateMessage>>(data);
        var message = binanceSocketAggregatedMessage.Data;

        if (message == null)
        {
            return;
        }

        this.OnFundingRateMessage(message, symbol);
    }

    /// <summary>
    /// Shared by watchlist and combined funding frames. Example: NextFundingTime 10,000,500 with
    /// OffsetMs 500 gives a local funding time of 10,000,000.
    /// </summary>
    private void OnFundingRateMessage(BinanceFundingRateMessage message, Symbol? symbol)
    {
        // The next funding time is converted to the local clock by subtracting the measured server
        // offset.
        symbol?.OnFundingInfoUpdate(message.FundingRate, message.NextFundingTime - this.TimeSyncer.OffsetMs);

        // A mark price of zero or less is not forwarded; a positive one is converted with
        // GetLongPrice first.
        if (message.MarkPrice > 0)
        {
            symbol?.OnMarkPriceUpdate(symbol.GetLongPrice(message.MarkPrice));
        }
    }

    /// <summary>
    /// Same ticker mapping as in the watchlist handler, but the symbol comes from the socket's
    /// closure instead of a storage lookup.
    /// </summary>
    private static void OnWebsocketTickerMessage(ReadOnlySpan<byte> data, IExchange exchange, Symbol symbol)
    {
        var binanceSocketAggregatedMessage = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketAggregatedMessage<BinanceTickerMessage>>(data);
        var message = binanceSocketAggregatedMessage.Data;

        if (message == null)
        {
            return;
        }

        var ticker = BinanceTradeMapper.ToTicker(message, exchange, SymbolType.Future);

        if (ticker == null)
        {
            return;
        }

        symbol.OnTickersUpdate(ticker.Value);
    }

    /// <summary>
    /// Applies the depth update to the symbol. When market data ping display is enabled, it also
    /// measures latency as local receive time plus server offset minus the event timestamp.
    /// </summary>
    private void OnWebsocketOrderbookMessage(ReadOnlySpan<byte> data, Symbol symbol, long receivedAtMs)
    {
        var binanceSocketAggregatedMessage = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketAggregatedMessage<BinanceFuturesOrderBookMessage>>(data);
        var message = binanceSocketAggregatedMessage.Data;
        // A missing payload or a null mapping ends handling; message is non-null below because
        // update is set only when message is.
        var update = message != null ? BinanceOrderBookMapper.ToOrderBookUpdate(message, symbol) : null;

        if (update == null)
        {
            return;
        }

        symbol.OnOrderBookUpdate(update);

        if (ConfigManager.DOM.ShowMarketDataPing)
        {
            // Example: received at 10,000 with offset 500 and an event timestamp of 10,300 gives
            // 200 ms; zero or negative results are not recorded.
            var latencyMs = receivedAtMs + this.TimeSyncer.OffsetMs - message!.Timestamp;

            // Записываем семпл для фоновой медианы
            if (latencyMs > 0)
            {
                PingHandler.AddMarketSample(symbol, latencyMs);

                // Once warmed up, the UI ping is refreshed at most every 300 ms.
                if (symbol.IsPingWarmedUp)
                {
                    // После прогрева обновляем каждые 300мс
                    if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
                    {
                        TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                        symbol.LastPingUIUpdate = receivedAtMs;
                    }
                }
                else if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
                {
                    // Первое обновление заполняет медиану,
                    // второе - показывает пользователю уже заполненную медиану
                    if (symbol.LastPingUIUpdate == 0)
                    {
                        // Warm-up: the first sample at least 5,000 ms past a LastPingUIUpdate of 0
                        // only records its time, and the next one 5,000 ms later marks the symbol
                        // warmed up; after that the 300 ms rule applies.
                        symbol.LastPingUIUpdate = receivedAtMs;
                    }
                    else
                    {
                        symbol.IsPingWarmedUp = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Получение сообщения из прослушивателя данных листинга
    /// </summary>
    /// <param name="socket"></param>
    /// <param name="data"></param>
    private void OnTradeListingDataMessage(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        // Every listing frame is logged as text before any filtering.
        LogManager.Logging(AppNotification.BinanceWebsocketMessage, Encoding.UTF8.GetString(data), null);

        if (data.Slice(0, BinanceConsts.SubscriptionMessage.Length).SequenceEqual(BinanceConsts.SubscriptionMessage))
        {
            return;
        }

        var tradeMessage = JsonSerializer.Generic.Utf8.Deserialize<BinanceTradeMessage>(data);

        if (tradeMessage == null)
        {
            return;
        }

        var symbol = this.Storage[tradeMessage.Symbol, SymbolType.Future];

        if (symbol == null)
        {
            return;
        }


        // The first trade means the symbol is now trading, so its listing socket is closed first.
        this.UnsubscribeListing(symbol);

        // A copy with status Trading is written back in Modify mode instead of changing the stored
        // symbol in place.
        var tradingSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
        symbol.Map(tradingSymbol);
        tradingSymbol.Status = TradeStatus.Trading;

        this.Storage.AddRange([tradingSymbol], SymbolType.Future, SymbolsStorageInsertMode.Modify);
    }
    #endregion

    #region ExchangeSubscriptions

    /// <summary>
    /// Метод обработки подключений
    /// </summary>
    /// <param name="symbol">Монета</param>
    /// <param name="subscriptionParams">Полная информация о подписываемых событиях</param>
    /// <param name="handler">Метод-обработчик ответов на подписки</param>
    private bool IncludeSymbolHandler(
        Symbol symbol,
        SubscriptionParams subscriptionParams,
        ExchangeWebSocket.OnMessageReceivedEventHandler handler)
    {
        // Only a Connected provider subscribes; otherwise the attempt is logged, nothing is
        // created and false is returned.
        if (this.Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, [subscriptionParams.Type, this.Type, SymbolType.Future], null);
            return false;
        }

        lock (this.lockObject)
        {
            var symbolHashCode = symbol.GetHashCode();
            // Each flag in the requested type is handled as its own stream, so one call can touch
            // both the public and the market dictionary.
            var singleEvents = EnumExtension.GetUniqueFlags(subscriptionParams.Type);

            CombinedWebSocketWrapper? wrapper = null;
            var useExperimentalDom = TradingCore.ExchangeStorage.GetDOMConfig(this.Exchange.Type)
                .IsExperimentalDom;

            foreach (var se in singleEvents)
            {
                // A per-request IsExperimentalDom value overrides the exchange's DOM setting.
                var endpointUrl = BinanceMarketDataProviderHelper.GetEndpointBySubscription(se, subscriptionParams.IsExperimentalDom ?? useExperimentalDom);
                var isSubscribed = false;

                // The endpoint string picks the dictionary: exactly "/public" uses
                // combinedSocketsByPublic, and anything else uses combinedSocketsByMarket.
                var combinedSocketLookup = endpointUrl.Equals("/public", StringComparison.Ordinal) ? this.combinedSocketsByPublic : this.combinedSocketsByMarket;
                if (!combinedSocketLookup.TryGetValue(symbolHashCode, out wrapper))
                {
                    // A missing wrapper is created, hooked to status forwarding and stored at
                    // once; isSubscribed marks it as new, so the request below connects it instead
                    // of subscribing.
                    wrapper = new CombinedWebSocketWrapper(symbolHashCode);

                    wrapper.StatusChanged += this.CombinedWebsocketsOnStatusChanged;
                    isSubscribed = true;
                    combinedSocketLookup.TryAdd(symbolHashCode, wrapper);
                }

                // Streams the wrapper already reports as subscribed are skipped.
                if (wrapper.IsSubscribed(se))
                {
                    continue;
                }

                {
                    var streamName =
                        BinanceMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(se), subscriptionParams.IsExperimentalDom
                            ?? useExperimentalDom);
                    var request = CreateSocketRequest("SUBSCRIBE", symbol.Name.ToLower(CultureInfo.InvariantCulture) + streamName);
                    if (isSubscribed)
                    {
                        wrapper.Connect(BinanceMarketDataProviderHelper.FormatSubscriptionEndPointUrl(BinanceConsts.SocketFuturesUrl + endpointUrl),
                            [request],
                            this.Proxy,
                            handler);
                    }
                    else
                    {
                        wrapper.Subscribe([request]);
                    }
                }
            }
        }

        // True only means the provider was connected; it does not confirm that any stream was
        // subscribed.
        return true;
    }

    /// <summary>
    /// Метод обработки отключений
    /// </summary>
    /// <param name="symbol">Монета</param>
    /// <param name="subscriptionParams">Полная информация о подписываемых событиях</param>
    private bool ExcludeSymbolHandler(
        Symbol symbol,
        SubscriptionParams subscriptionParams)
    {
        // Mirrors IncludeSymbolHandler flag by flag: a missing wrapper is logged and skipped, and
        // a stream that IsUnsubscribed does not accept is left unchanged.
        lock (this.lockObject)
        {
            var symbolHashCode = symbol.GetHashCode();
            var singleEvents = EnumExtension.GetUniqueFlags(subscriptionParams.Type);
            var useExperimentalDom =
                TradingCore.ExchangeStorage.GetDOMConfig(this.Exchange.Type).IsExperimentalDom;

            foreach (var se in singleEvents)
            {
                var endpointUrl = BinanceMarketDataProviderHelper.GetEndpointBySubscription(se, subscriptionParams.IsExperimentalDom ?? useExperimentalDom);

                var combinedSocketLookup = endpointUrl.Equals("/public", StringComparison.Ordinal) ? this.combinedSocketsByPublic : this.combinedSocketsByMarket;
                if (!combinedSocketLookup.TryGetValue(symbolHashCode, out var wrapper))
                {
                    LogManager.Logging(AppNotification.SubscriptionNotExist, [symbol, se], null);
                    continue;
                }

                if (!wrapper.IsUnsubscribed(se))
                {
                    continue;
                }

                {
                    var streamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(se), subscriptionParams.IsExperimentalDom ?? useExperimentalDom);
                    var request = CreateSocketRequest("UNSUBSCRIBE", symbol.Name.ToLower(CultureInfo.InvariantCulture) + streamName);
                    wrapper.Unsubscribe(request);

                    // The wrapper stays open while it still carries other streams for this symbol.
                    if (wrapper.HasSubscription)
                    {
                        continue;
                    }

                    // Once its last stream is gone, the status handler is detached before the
                    // wrapper is disconnected, disposed and removed from its dictionary.
                    wrapper.StatusChanged -= this.CombinedWebsocketsOnStatusChanged;
                    wrapper.Disconnect();
                    wrapper.Dispose();
                    combinedSocketLookup.Remove(symbolHashCode);
                }
            }
        }

        // Always true, even when no stream was found.
        return true;
    }
    #endregion
}

/*
 * Connects to Kraken's spot market over REST and WebSocket and turns the exchange's data into
 * symbol, order-book, trade and ticker updates. ConnectAsync builds the REST client, probes server
 * time, loads symbols once and then starts a background loop that polls server time every 20
 * seconds to feed TimeSyncer. Socket work goes into three kinds of wrapper: one combined socket
 * per symbol for order book and other channels, shared ticker sockets for watchlists, and shared
 * trade sockets that watch pre-trading symbols until their first trade. Incoming frames are routed
 * by reading the channel, method and type fields from the raw bytes before any full
 * deserialization. The three socket lists are only changed under _socketManagementLock, and
 * DisconnectAsync stops the loop, closes every socket and then disposes the REST client.
 */
using EnumsNET;
using SpanJson;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kraken;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.TradingSystem.Exchanges.Kraken.MarketData;

/// <summary>
/// Market-data provider for spot symbols only, with SymbolType fixed to Spot. Its REST client
/// exists only between ConnectAsync and DisconnectAsync, so the REST methods return empty or null
/// results when that client is missing or disposed.
/// </summary>
[SuppressMessage("ReSharper", "UnusedParameter.Local")]
internal sealed class KrakenSpotMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null) : IMarketDataProvider
{
    private static SymbolType SymbolType => SymbolType.Spot;
    /// <summary>
    /// Shared ticker sockets for watchlists, each holding up to MaxSymbolSubscribedCount symbols
    /// and keyed by symbol hash.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _watchlistSockets = [];
    /// <summary>
    /// One socket per symbol, found by OwnerHash equal to symbol.GetHashCode(). Only these sockets
    /// have HandleSocketStatusChanged attached.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _combinedSockets = [];
    /// <summary>
    /// Trade-channel sockets that watch pre-trading symbols. ProcessListing promotes a symbol and
    /// drops its subscription once its first live trade arrives.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> _listingSockets = [];
    /// <summary>
    /// Guards all three socket lists. The code never awaits inside its scope, so any socket work
    /// that needs an await runs on a copy taken under the lock.
    /// </summary>
    private readonly Lock _socketManagementLock = new();
    private readonly HttpMessageHandler? _handler = handler;
    /// <summary>
    /// Passed to Connect for the shared watchlist and listing sockets. The per-symbol combined
    /// sockets pass 0 instead.
    /// </summary>
    private readonly int _messagesInBatch = 100;
    private KrakenRestService? _restService;
    private ConnectionStatus _connectionStatus = ConnectionStatus.Disconnected;
    private CancellationTokenSource? _connectionLoopTokenSource;
    private Task? _connectionLoopTask;
    /// <summary>
    /// Set after the first successful symbol load, so that reconnecting does not request the symbol
    /// list again.
    /// </summary>
    private bool _symbolsRequested;
    public event EventHandler? OnConnect;
    public event EventHandler? OnDisconnect;
    public event EventHandler<ConnectionStatus>? OnStatusChanged;
    /// <summary>
    /// Forwards status changes of combined sockets only, since only those sockets subscribe
    /// HandleSocketStatusChanged.
    /// </summary>
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged;
    public IExchange Exchange { get; private set; } = exchange;

    /// <summary>
    /// The exchange proxy applies to market data only when the exchange routes all traffic through
    /// it. Any other proxy type gives direct connections here.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;

    public ServerTimeSyncer TimeSyncer { get; } = new();
    public ExchangeCredential? Credential { get; set; } = null;
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;
    public bool KlinesHasCloseState => false;
    public bool CacheSavingEnabled => true;
    public bool HasCombinedDepth => false;
    public string DefaultAsset => "USD";

    /// <summary>
    /// The setter raises OnStatusChanged only when the value really changes. Setting the same
    /// status twice raises no second event.
    /// </summary>
    public ConnectionStatus Status
    {
        get => _connectionStatus;
        private set
        {
            if (value == _connectionStatus)
                return;

            _connectionStatus = value;
            OnStatusChanged?.Invoke(this, _connectionStatus);
        }
    }

    /// <summary>
    /// Reduces the detailed status to three states. A status that is not listed, Disabled included,
    /// throws InvalidOperationException.
    /// </summary>
    public ExchangeStatus ShortStatus
    {
        get
        {
            return Status switch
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
        }
    }

    public MarketDataProviderType Type { get => type; }
    /// <summary>
    /// Upper bound on the symbols held by one watchlist or listing socket, and the size of each
    /// subscription batch.
    /// </summary>
    public int MaxSymbolSubscribedCount => 100;
    public bool IsBanned { get; set; } = false;

    /// <summary>
    /// Returns the exchange's provider for another symbol type. The SymbolType overload of
    /// KlineIntervalEquals uses it to delegate.
    /// </summary>
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    public int StartDayTimeframe(Symbol symbol) => 0;
    public long StartWeekTimeframe(Symbol symbol) => 345600;

    /// <summary>
    /// The same limit of 720 applies to every interval.
    /// </summary>
    public int KlinesCountLimit(KlineIntervalType interval) => 720;

    /// <summary>
    /// Returns false at once when the provider is already connected or disabled, and leaves Status
    /// unchanged in that case.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
            return false;

        Status = ConnectionStatus.Connecting;

        try
        {
            // Each connect attempt starts with a fresh REST client, and any client from a previous
            // session is disposed first.
            _restService?.Dispose();
            _restService = CreateRestService();

            // Server time doubles as a reachability probe, because GetServerTimeAsync returns null
            // on any REST failure or when there is no client.
            var token = await GetServerTimeAsync().ConfigureAwait(false);

            if (token == null)
            {
                Status = ConnectionStatus.Disconnected;

                return false;
            }

            // Symbols are fetched here only if they were not already loaded from gRPC and not
            // already requested by this instance. A failed fetch aborts the connect.
            if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_symbolsRequested)
            {
                var symbolsResult = await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false);

                if (!symbolsResult)
                {
                    Status = ConnectionStatus.Disconnected;

                    return false;
                }

                _symbolsRequested = true;
            }

            // Status must be Connected before SubscribeListing runs, because that method refuses
            // to subscribe in any other state.
            Status = ConnectionStatus.Connected;

            await StartConnectionLoopAsync().ConfigureAwait(false);
            OnConnect?.Invoke(this, EventArgs.Empty);

            // Symbols still in PreTrading are watched on the trade channel, and ProcessListing
            // flips them to Trading on their first trade.
            SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading));

            // Succeeds at once when the symbols manager already reports Connected. Otherwise the
            // result depends on one more symbol request.
            return TradingCore.SymbolsManager.State == ConnectionStatus.Connected || await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType);
            Status = ConnectionStatus.Disconnected;

            return false;
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: exception);
            Status = ConnectionStatus.Disconnected;

            return false;
        }
    }

    /// <summary>
    /// The status handler is detached before the socket is disconnected, so the socket's own
    /// disconnect is not forwarded through OnSocketStatusChanged. The wrapper is disposed
    /// afterwards.
    /// </summary>
    private async Task UnsubscribeCurrentSocket(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        if (unsubscribeStatusChanged)
            webSocket.StatusChanged -= HandleSocketStatusChanged;

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);

        webSocket.Dispose();
    }

    /// <summary>
    /// Used for combined sockets, the only ones that had HandleSocketStatusChanged attached in
    /// SubscribeAsync.
    /// </summary>
    private Task UnsubscribeAndDisconnectSocket(BaseWebSocketWrapper socket) => UnsubscribeCurrentSocket(socket, true);
    /// <summary>
    /// Used for listing sockets, which never had the status handler attached, so there is nothing
    /// to detach.
    /// </summary>
    private Task UnsubscribeAndDisconnectOnlySocket(BaseWebSocketWrapper socket) => UnsubscribeCurrentSocket(socket, false);
    private Task DisconnectSocket(BaseWebSocketWrapper socket) => UnsubscribeCurrentSocket(socket, false);

    /// <summary>
    /// Only an already Disconnected provider returns false early. If any step throws, the method
    /// logs, returns false and leaves Status at Disconnecting.
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        if (Status is ConnectionStatus.Disconnected)
            return false;

        Status = ConnectionStatus.Disconnecting;

        try
        {
            // The polling loop stops first so that it cannot call the REST client after the client
            // is disposed below.
            await StopConnectionLoopAsync().ConfigureAwait(false);
            await UnsubscribeAllAsync().ConfigureAwait(false);

            using (_socketManagementLock.EnterScope())
            {
                // The lists are cleared under the lock only after UnsubscribeAllAsync has
                // disconnected and disposed every socket they held.
                _combinedSockets.Clear();
                _watchlistSockets.Clear();
                _listingSockets.Clear();
            }

            _restService?.Dispose();
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, SymbolType, Type, exception: exception);

            return false;
        }

        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);

        return true;
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);
    void IMarketDataProvider.SaveToDB(ExchangeDBContext context) { }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context) { }

    /// <summary>
    /// The lists are copied under the lock and the sockets are closed outside it, because the
    /// disconnects are awaited. Sockets stay in the lists (DisconnectAsync clears them) and the
    /// method returns false in every case.
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        List<BaseWebSocketWrapper> combinedSockets;
        List<BaseWebSocketWrapper> watchlistSockets;
        List<BaseWebSocketWrapper> listingSockets;

        using (_socketManagementLock.EnterScope())
        {
            combinedSockets = new List<BaseWebSocketWrapper>(_combinedSockets);
            watchlistSockets = new List<BaseWebSocketWrapper>(_watchlistSockets);
            listingSockets = new List<BaseWebSocketWrapper>(_listingSockets);
        }

        await Task.WhenAll([
            ..combinedSockets.Select(UnsubscribeAndDisconnectSocket),
            ..watchlistSockets.Select(DisconnectSocket),
            ..listingSockets.Select(UnsubscribeAndDisconnectOnlySocket)
        ]).ConfigureAwait(false);

        return false;
    }

    /// <summary>
    /// Any loop still running is stopped first, so only one polling loop exists at a time. Its
    /// token source and task are stored for StopConnectionLoopAsync.
    /// </summary>
    private async Task StartConnectionLoopAsync()
    {
        if (_connectionLoopTask != null && !_connectionLoopTask.IsCompleted)
            await StopConnectionLoopAsync().ConfigureAwait(false);

        _connectionLoopTokenSource = new CancellationTokenSource();
        var token = _connectionLoopTokenSource.Token;
        _connectionLoopTask = Task.Run(async () => {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancellation during the 20-second wait throws TaskCanceledException and ends
                    // the loop. GetServerTimeAsync catches its own errors, so a failed poll does
                    // not stop the loop, and each successful poll can add a TimeSyncer sample.
                    await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
                    await GetServerTimeAsync().ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Cancels the loop and then waits at most 1 second for it to finish. After that the task is
    /// dropped whether or not it completed.
    /// </summary>
    private async Task StopConnectionLoopAsync()
    {
        if (_connectionLoopTokenSource != null && !_connectionLoopTokenSource.IsCancellationRequested)
        {
            await _connectionLoopTokenSource.CancelAsync().ConfigureAwait(false);
            _connectionLoopTokenSource?.Dispose();
            _connectionLoopTokenSource = null;
        }

        if (_connectionLoopTask != null)
        {
            _ = await Task.WhenAny(_connectionLoopTask, Task.Delay(1000)).ConfigureAwait(false);
            _connectionLoopTask = null;
        }
    }

    /// <summary>
    /// Builds the serialized ping request that every socket created here sends periodically to keep
    /// its connection alive.
    /// </summary>
    private static PeriodicSocketSubscriptionArgs CreateSocketPingPongConfiguration() =>
        new(JsonSerializer.Generic.Utf16.Serialize(new KrakenSpotSocketRequest("ping", null!)), 5);

    private KrakenSpotSocketRequest CreateSocketRequest(string method, Dictionary<string, object> args) => new(method, args);

    /// <summary>
    /// Handles messages already routed as book messages by ProcessSocketData. A snapshot restarts
    /// the symbol's book and is applied through the forced path, and each other message is applied
    /// as a delta. Items for unknown symbols are skipped. A null mapped update ends handling of the
    /// whole message, so any later items in it are not applied.
    /// </summary>
    private void ProcessOrderBook(ReadOnlySpan<byte> data, long timestamp)
    {
        var message = JsonSerializer.Generic.Utf8.Deserialize<KrakenSpotSocketMessage<KrakenSpotOrderBookMessage[]>>(data);

        if (message == null)
        {
            LogManager.Logging(AppNotification.BadSocketMessage, "KrakenSpotOrderbookMessage", Encoding.UTF8.GetString(data));

            return;
        }

        if (message.Data == null)
            return;

        var isSnapshot = message.Type == KrakenSocketMessageType.snapshot;
        foreach (var item in message.Data)
        {
            var symbol = Exchange.SymbolStorage[item.Symbol, SymbolType];

            if (symbol != null)
            {
                var orderBookUpdate = KrakenOrderBookMapper.ToOrderBookUpdate(item, symbol);

                if (orderBookUpdate == null)
                    return;

                // Kraken's book messages carry no sequence: each is numbered by the time it came in,
                // as a DOM takes an update without an id for no data.
                orderBookUpdate.LastUpdateId = timestamp;

                if (isSnapshot)
                {
                    // The book is reset before the snapshot is forced in, so levels left from
                    // earlier deltas do not mix with the new full state.
                    symbol.OrderBook.RestartProcess(false);
                    orderBookUpdate.IsSnapshot = true;
                    symbol.OnForceOrderBookUpdate(orderBookUpdate);
                }
                else
                    symbol.OnOrderBookUpdate(orderBookUpdate);
            }
        }

        return;
    }

    /// <summary>
    /// The type field is read from the raw bytes before deserializing. Snapshot messages, which
    /// carry recent past trades, are dropped early, so only live trades become ticks.
    /// </summary>
    private void ProcessTrades(ReadOnlySpan<byte> data)
    {
        if (MemoryExtensions.StartsWith(KrakenMarketDataProviderHelper.ExtractTypeValue(data), KrakenConsts.SnapshotActionBytes))
            return;

        var message = JsonSerializer.Generic.Utf8.Deserialize<KrakenSpotSocketMessage<KrakenSpotTradeMessage[]>>(data);

        if (message == null)
        {
            LogManager.Logging(AppNotification.BadSocketMessage, "KrakenSpotTradeMessage", Encoding.UTF8.GetString(data));

            return;
        }

        var items = message.Data;
        if (items == null || items.Length == 0)
            return;

        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            var symbol = Exchange.SymbolStorage[item.Symbol, SymbolType];

            // A trade for a symbol that is not in storage is logged, and the next item is handled.
            if (symbol == null)
            {
                LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, Exchange.Type, message.Data.FirstOrDefault());

                continue;
            }

            var tick = KrakenTradeMapper.ToTick(item, symbol);
            symbol.OnTickUpdate(tick);
        }
    }

    /// <summary>
    /// Maps each ticker item to the matching stored symbol, and silently skips symbols that are not
    /// in storage.
    /// </summary>
    private void ProcessTicker(ReadOnlySpan<byte> data)
    {
        var message = JsonSerializer.Generic.Utf8.Deserialize<KrakenSpotSocketMessage<KrakenSpotTickerMessage[]>>(data);

        if (message == null)
        {
            LogManager.Logging(AppNotification.BadSocketMessage, "KrakenSpotTickerMessage", Encoding.UTF8.GetString(data));

            return;
        }

        if (message.Data == null)
            return;

        foreach (var item in message.Data)
        {
            var symbol = Exchange.SymbolStorage[item.Symbol, SymbolType];

            if (symbol != null)
            {
                var ticker = KrakenTradeMapper.ToTicker(item, symbol);
                symbol.OnTickersUpdate(ticker);
            }
        }
    }

    /// <summary>
    /// Routing works on raw bytes. It drops messages with an empty channel, heartbeats, and
    /// subscribe or unsubscribe acknowledgements, then sends the message on by channel prefix to
    /// the book, trade or ticker handler. Other channels are ignored. Any exception is logged with
    /// the raw text so that one bad frame does not reach the socket's receive callback.
    /// </summary>
    private void ProcessSocketData(ReadOnlySpan<byte> data, long timestamp)
    {
        try
        {
            var channelValue = KrakenMarketDataProviderHelper.ExtractChannelValue(data);

            if (channelValue.IsEmpty || MemoryExtensions.StartsWith(channelValue, KrakenConsts.HeartbeatChannelNameBytes))
                return;

            var methodValue = KrakenMarketDataProviderHelper.ExtractMethodValue(data);

            if (!methodValue.IsEmpty
                && (MemoryExtensions.StartsWith(methodValue, KrakenConsts.SubscribeMethodBytes) || MemoryExtensions.StartsWith(methodValue, KrakenConsts.UnsubscribeMethodBytes)))
                return;

            if (MemoryExtensions.StartsWith(channelValue, KrakenConsts.OrderbookNameBytes))
                ProcessOrderBook(data, timestamp);
            else if (MemoryExtensions.StartsWith(channelValue, KrakenConsts.TradeNameBytes))
                ProcessTrades(data);
            else if (MemoryExtensions.StartsWith(channelValue, KrakenConsts.TickerNameBytes))
                ProcessTicker(data);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), exception);
        }
    }

    /// <summary>
    /// Receives trade messages for pre-trading symbols and treats the first live trade as the sign
    /// that trading has started. Unlike ProcessSocketData, it drops any message that has a method
    /// value, not only subscribe and unsubscribe replies.
    /// </summary>
    private void ProcessListing(ReadOnlySpan<byte> data)
    {
        try
        {
            // Heartbeats and the replies to subscribe and unsubscribe carry no trade: they are
            // dropped as ProcessMessage drops them.
            var channelValue = KrakenMarketDataProviderHelper.ExtractChannelValue(data);
            if (channelValue == ReadOnlySpan<byte>.Empty || MemoryExtensions.StartsWith(channelValue, KrakenConsts.HeartbeatChannelNameBytes)
                || !KrakenMarketDataProviderHelper.ExtractMethodValue(data).IsEmpty)
                return;

            if (MemoryExtensions.StartsWith(KrakenMarketDataProviderHelper.ExtractTypeValue(data), KrakenConsts.SnapshotActionBytes))
                return;

            var message = JsonSerializer.Generic.Utf8.Deserialize<KrakenSpotSocketMessage<KrakenSpotTradeMessage[]>>(data);

            if (message == null || message.Data.Length == 0)
            {
                LogManager.Logging(AppNotification.BadSocketMessage, "KrakenSpotTradeMessage", Encoding.UTF8.GetString(data));

                return;
            }

            // Only the first item's symbol is promoted, since one trade is enough to show that its
            // pair is open.
            var symbol = Exchange.SymbolStorage[message.Data[0].Symbol, SymbolType];

            if (symbol != null)
            {
                // The listing subscription is removed before the symbol is replaced, so later
                // trades for it no longer reach this handler.
                UnsubscribeListing(symbol);

                // A new Symbol gets the old one's data through Map and the Trading status. It is
                // stored in Modify mode, which replaces the stored entry instead of changing the
                // existing object in place.
                var tradingSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(tradingSymbol);
                tradingSymbol.Status = TradeStatus.Trading;
                Storage.AddRange([tradingSymbol], SymbolType, SymbolsStorageInsertMode.Modify);
            }
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), exception);
        }
    }

    /// <summary>
    /// Subscribes ticker updates for symbols that no watchlist socket already covers, and does
    /// nothing unless connected. The includeFundingRate and includeMarkPrice flags are not used.
    /// All socket-list changes happen under the lock.
    /// </summary>
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type, SymbolType);

            return;
        }

        var subscriptionsBatch = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);

        using (_socketManagementLock.EnterScope())
        {
            for (var i = 0; i < symbols.Length; ++i)
            {
                var symbol = symbols[i];
                var symbolServerHash = symbol.GetHashCode();
                var anyWebSocket = _watchlistSockets.Find(x => x.Contains(symbolServerHash));

                // A symbol is skipped when some socket contains its hash and IsSubscribed reports
                // true for it. Every other symbol is added to the pending batch.
                if (anyWebSocket == null || !anyWebSocket.IsSubscribed(symbolServerHash))
                {
                    var subscriptionItem = new WatchlistSocketSubscriptionArgs(symbolServerHash, symbol);
                    subscriptionsBatch.Add(subscriptionItem);

                    // Each full batch gets its own new socket. For example, 250 new symbols fill
                    // two sockets of 100 each, and 50 stay pending for the step below.
                    if (subscriptionsBatch.Count == MaxSymbolSubscribedCount)
                    {
                        var args = KrakenMarketDataProviderHelper.GetSpotSubscriptionArgs(subscriptionsBatch.Select(x => (Symbol)x.Args), SubscriptionType.Tickers);
                        var request = CreateSocketRequest("subscribe", args);

                        anyWebSocket = new WatchlistWebSocketWrapper(null, CreateSocketPingPongConfiguration());
                        _watchlistSockets.Add(anyWebSocket);

                        anyWebSocket.Connect(
                            KrakenConsts.SpotsMarketDataStreamUrl, [request], subscriptionsBatch.Select(static x => x.SymbolHash),
                            Proxy, (socket, buffer, timestamp) => ProcessSocketData(buffer, timestamp), _messagesInBatch
                        );

                        subscriptionsBatch.Clear();
                    }
                }
            }

            // The remainder goes to a socket that is connected or connecting and still has room.
            // With 50 pending, that means a socket holding at most 50 symbols. If no socket
            // qualifies, a new one is opened.
            if (subscriptionsBatch.Count > 0)
            {
                var args = KrakenMarketDataProviderHelper.GetSpotSubscriptionArgs(subscriptionsBatch.Select(x => (Symbol)x.Args), SubscriptionType.Tickers);
                var request = CreateSocketRequest("subscribe", args);

                var anyWebSocket = _watchlistSockets.Find(x => x.WebSocket != null && (x.WebSocket.Status == ConnectionStatus.Connected || x.WebSocket.Status == ConnectionStatus.Connecting) && x.SubscriptionsCount + subscriptionsBatch.Count <= this.MaxSymbolSubscribedCount);
                if (anyWebSocket == null)
                {
                    anyWebSocket = new WatchlistWebSocketWrapper(null, CreateSocketPingPongConfiguration());
                    _watchlistSockets.Add(anyWebSocket);

                    anyWebSocket.Connect(
                        KrakenConsts.SpotsMarketDataStreamUrl,
                        [request],
                        subscriptionsBatch.Select(static x => x.SymbolHash),
                        Proxy,
                        (socket, buffer, timestamp) => ProcessSocketData(buffer, timestamp),
                        _messagesInBatch
                        );
                }
                else
                {
                    foreach (var item in subscriptionsBatch)
                    {
                        // The result is discarded, so only the effect of IsSubscribed on the
                        // wrapper for each pending hash matters before the shared subscribe
                        // request is sent.
                        var _ = anyWebSocket.IsSubscribed(item.SymbolHash);
                    }

                    anyWebSocket.Subscribe(request);
                }
            }
        }
    }

    /// <summary>
    /// Groups symbols by the first watchlist socket that contains them and sends one unsubscribe
    /// request per socket. A socket left with no subscriptions is disconnected, removed and
    /// disposed.
    /// </summary>
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        using (_socketManagementLock.EnterScope())
        {
            var batches = new Dictionary<WatchlistWebSocketWrapper, List<Symbol>>(_watchlistSockets.Count);

            foreach (var symbol in symbols)
            {
                var symbolServerHash = symbol.GetHashCode();

                foreach (var ws in _watchlistSockets)
                {
                    if (ws.Contains(symbolServerHash))
                    {
                        // If the wrapper does not accept the unsubscription, the symbol is left
                        // out of every batch.
                        if (!ws.IsUnsubscribed(symbolServerHash))
                            break;

                        if (!batches.TryGetValue(ws, out var batch))
                        {
                            batch = new List<Symbol>(MaxSymbolSubscribedCount);
                            batches.Add(ws, batch);
                        }

                        batch.Add(symbol);

                        break;
                    }
                }
            }

            foreach (var batch in batches)
            {
                var args = KrakenMarketDataProviderHelper.GetSpotSubscriptionArgs(batch.Value, SubscriptionType.Tickers);
                var request = CreateSocketRequest("unsubscribe", args);
                batch.Key.Unsubscribe(request);

                if (batch.Key.SubscriptionsCount == 0)
                {
                    batch.Key.Disconnect();
                    _watchlistSockets.Remove(batch.Key);
                    batch.Key.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Subscribes every channel flag in subscriptionParams on the symbol's combined socket and then
    /// makes sure its order book is processing. An order-book request does not count as new when
    /// the symbol's socket already carries that channel.
    /// </summary>
    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var subscribeOrderbook = FlagEnums.HasAnyFlags(subscriptionParams.Type, SubscriptionType.OrderBook);

        if (subscribeOrderbook)
        {
            using (_socketManagementLock.EnterScope())
            {
                foreach (var socket in _combinedSockets)
                    if (socket.OwnerHash == symbol.GetHashCode() && socket.Contains(SubscriptionType.OrderBook))
                    {
                        subscribeOrderbook = false;

                        break;
                    }
            }
        }

        var result = await SubscribeAsync(symbol, subscriptionParams, ProcessSocketData).ConfigureAwait(false);

        // Processing also starts whenever the book is idle, even if the order book was not
        // requested in this call.
        if (subscribeOrderbook || !symbol.OrderBook.IsProcessing)
            symbol.OrderBook.StartProcess();

        return result;
    }

    /// <summary>
    /// Runs synchronously. It returns false only when the symbol has no combined socket, and it
    /// stops the symbol's order book for the given types under the lock.
    /// </summary>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        var exist = UnsubscribeAsync(symbol, subscriptionParams);

        using (_socketManagementLock.EnterScope())
        {
            BaseRootMarketDataProvider.StopOrderbook(_combinedSockets, symbol, subscriptionParams.Type);
        }

        return Task.FromResult(exist);
    }

    /// <summary>
    /// Same batching rules as SubscribeWatchlist, except that it subscribes the trade channel on
    /// listing sockets and sends messages to ProcessListing.
    /// </summary>
    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type, SymbolType);

            return;
        }

        var subscriptionsBatch = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);

        using (_socketManagementLock.EnterScope())
        {
            for (var i = 0; i < symbols.Count; ++i)
            {
                var symbol = symbols[i];
                var symbolServerHash = symbol.GetHashCode();
                var anyWebSocket = _listingSockets.Find(x => x.Contains(symbolServerHash));

                if (anyWebSocket == null || !anyWebSocket.IsSubscribed(symbolServerHash))
                {
                    var subscriptionItem = new WatchlistSocketSubscriptionArgs(symbolServerHash, symbol);
                    subscriptionsBatch.Add(subscriptionItem);

                    if (subscriptionsBatch.Count == MaxSymbolSubscribedCount)
                    {
                        var args = KrakenMarketDataProviderHelper.GetSpotSubscriptionArgs(subscriptionsBatch.Select(x => (Symbol)x.Args), SubscriptionType.Trades);
                        var request = CreateSocketRequest("subscribe", args);

                        anyWebSocket = new ListingWebSocketWrapper(null, CreateSocketPingPongConfiguration());
                        _listingSockets.Add(anyWebSocket);

                        anyWebSocket.Connect(
                            KrakenConsts.SpotsMarketDataStreamUrl,
                            [request],
                            subscriptionsBatch.Select(static x => x.SymbolHash),
                            Proxy,
                            (socket, buffer, timestamp) => ProcessListing(buffer),
                            _messagesInBatch
                            );

                        subscriptionsBatch.Clear();
                    }
                }
            }

            if (subscriptionsBatch.Count > 0)
            {
                var args = KrakenMarketDataProviderHelper.GetSpotSubscriptionArgs(subscriptionsBatch.Select(x => (Symbol)x.Args), SubscriptionType.Trades);
                var request = CreateSocketRequest("subscribe", args);

                var anyWebSocket = _listingSockets.Find(x => x.WebSocket != null && (x.WebSocket.Status == ConnectionStatus.Connected || x.WebSocket.Status == ConnectionStatus.Connecting) && x.SubscriptionsCount + subscriptionsBatch.Count <= this.MaxSymbolSubscribedCount);
                if (anyWebSocket == null)
                {
                    anyWebSocket = new ListingWebSocketWrapper(null, CreateSocketPingPongConfiguration());
                    _listingSockets.Add(anyWebSocket);

                    anyWebSocket.Connect(
                        KrakenConsts.SpotsMarketDataStreamUrl,
                        [request],
                        subscriptionsBatch.Select(static x => x.SymbolHash),
                        Proxy,
                        (socket, buffer, timestamp) => ProcessListing(buffer),
                        _messagesInBatch
                        );
                }
                else
                {
                    foreach (var item in subscriptionsBatch)
                    {
                        var _ = anyWebSocket.IsSubscribed(item.SymbolHash);
                    }

                    anyWebSocket.Subscribe(request);
                }
            }
        }
    }
    /// <summary>
    /// Removes one symbol from the first listing socket that contains it. A socket left empty is
    /// disconnected, removed from the list and disposed.
    /// </summary>
    public void UnsubscribeListing(Symbol symbol)
    {
        using (_socketManagementLock.EnterScope())
        {
            var batches = new Dictionary<ListingWebSocketWrapper, List<Symbol>>(_listingSockets.Count);

            var symbolServerHash = symbol.GetHashCode();

            foreach (var ws in _listingSockets)
            {
                if (ws.Contains(symbolServerHash))
                {
                    if (!ws.IsUnsubscribed(symbolServerHash))
                        break;

                    if (!batches.TryGetValue(ws, out var batch))
                    {
                        batch = new List<Symbol>(MaxSymbolSubscribedCount);
                        batches.Add(ws, batch);
                    }

                    batch.Add(symbol);

                    break;
                }
            }

            foreach (var batch in batches)
            {
                var args = KrakenMarketDataProviderHelper.GetSpotSubscriptionArgs(batch.Value, SubscriptionType.Trades);
                var request = CreateSocketRequest("unsubscribe", args);
                batch.Key.Unsubscribe(request);

                if (batch.Key.SubscriptionsCount == 0)
                {
                    batch.Key.Disconnect();
                    _listingSockets.Remove(batch.Key);
                    batch.Key.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Kraken gives no separate snapshot request here, so the order-book channel on the symbol's
    /// combined socket is unsubscribed and subscribed again with the same arguments. The fresh
    /// snapshot then reaches ProcessOrderBook's snapshot path. Returns false and logs when the
    /// symbol has no order-book socket.
    /// </summary>
    public Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        CombinedWebSocketWrapper? anyWebSocket;
        using (_socketManagementLock.EnterScope())
        {
            anyWebSocket = BaseRootMarketDataProvider.GetSocketBySubscription(_combinedSockets, symbol.GetHashCode(), new SubscriptionParams(SubscriptionType.OrderBook));

            if (anyWebSocket == null)
            {
                LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, SubscriptionType.OrderBook);

                return Task.FromResult(false);
            }

            var args = KrakenMarketDataProviderHelper.GetSpotSubscriptionArgs(symbol, SubscriptionType.OrderBook);
            var unsubscribeRequest = CreateSocketRequest("unsubscribe", args);
            var subscribeRequest = CreateSocketRequest("subscribe", args);

            return Task.FromResult(anyWebSocket.ReSubscribe(unsubscribeRequest, subscribeRequest));
        }
    }

    /// <summary>
    /// Neither overload resubscribes anything, and both report false.
    /// </summary>
    public Task<bool> ResubscribeOrderBookAsync(SymbolType type) => Task.FromResult(false);
    public Task<bool> ResubscribeOrderBookAsync(Symbol symbol) => Task.FromResult(false);

    /// <summary>
    /// This provider offers no DOM depth choices, so all three queries return null.
    /// </summary>
    public List<DomDepthInfo>? GetDomDepthInfos(SymbolType type) => null;
    public List<string>? GetDomDepthDescriptions(SymbolType type) => null;
    public DomDepthInfo? GetDomDepthInfo(Symbol symbol) => null;

    /// <summary>
    /// Loads one page of klines and retries up to 10 times while LoadKlinesPageAsync returns null.
    /// The waits grow as 100, 200, … 1000 ms, which adds up to 5.5 s when every attempt fails. An
    /// empty array counts as success and stops the retries. Cancellation and errors return a
    /// KlineData with only IntervalType set.
    /// </summary>
    public async Task<KlineData?> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        // When banned at entry, even IntervalType is left unset in the result.
        if (IsBanned)
            return new KlineData();

        cancellationToken?.ThrowIfCancellationRequested();

        const int attemptsLimit = 10;
        var attempt = 0;
        Kline[]? data = null;

        try
        {
            while (attempt < attemptsLimit && !IsBanned)
            {
                cancellationToken?.ThrowIfCancellationRequested();
                data = await LoadKlinesPageAsync(symbol, intervalType, start, end, cancellationToken).ConfigureAwait(false);

                if (data != null)
                    break;

                attempt++;
                await Task.Delay(100 * attempt, cancellationToken ?? CancellationToken.None).ConfigureAwait(false);
            }

            if (data != null)
            {
                // The callback runs once with the whole page, with false passed as its flag.
                asyncUpdateKlines?.Invoke(data, false);

                return new KlineData { Klines = [.. data], IntervalType = intervalType };
            }

            return new KlineData { IntervalType = intervalType };
        }
        catch (OperationCanceledException)
        {
            return new KlineData { IntervalType = intervalType };
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, exception);

            return new KlineData { IntervalType = intervalType };
        }
    }

    /// <summary>
    /// Returns null when a retry makes sense: no client, a rate-limit error, a timeout or
    /// cancellation, or a failure. Returns an empty array when the exchange simply sent no candles.
    /// The caller's token is linked with its own 15-second limit.
    /// </summary>
    private async Task<Kline[]?> LoadKlinesPageAsync(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken = null)
    {
        if (_restService?.IsDisposed ?? true)
            return null;

        var krakenInterval = KrakenEnumConverters.ConvertToKrakenKlineIntervalType(intervalType);
        var args = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "pair", symbol.Name },
            { "interval", (int)krakenInterval },
        };

        // start and end are in milliseconds, while Kraken's since is in seconds. For example,
        // start = 60_000 sends since = 60.
        if (start != 0)
            args.Add("since", start / 1000);

        var token = cancellationToken ?? CancellationToken.None;

        using var localCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token, localCts.Token);

        try
        {
            var response = await _restService.SendPublicAsync<KrakenSpotRestResponse<KrakenSpotKlines>>(
                "/public/OHLC",
                HttpMethod.Get,
                linkedCts.Token,
                args
            ).ConfigureAwait(false);

            // A successful response clears the ban flag, so RequestKlines can retry again.
            IsBanned = false;

            if (response.Result?.Klines == null || response.Result.Klines.Count == 0)
            {
                var errors = response.Error;

                for (var i = 0; i < errors.Length; i++)
                {
                    if (!errors[i].Contains("Too many requests", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // On a rate-limit error it waits 1 second and returns null, so RequestKlines
                    // makes another attempt.
                    await Task.Delay(1000).ConfigureAwait(false);

                    return null;
                }

                return [];
            }

            var klines = response.Result.Klines;
            var kLines = new List<Kline>(klines.Count);

            foreach (var kline in klines)
            {
                var typedKline = KrakenKlineMapper.ToKline(kline, intervalType);

                // The filter keeps StartTime in [start, end), and a bound of 0 means no limit on
                // that side. With start 60_000 and end 180_000, candles starting at 60_000 and
                // 120_000 are kept and one at 180_000 is dropped.
                if (start != 0 && typedKline.StartTime < start)
                    continue;

                if (end != 0 && typedKline.StartTime >= end)
                    continue;

                kLines.Add(typedKline);
            }

            return [.. kLines];
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType, out _);

            return null;
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType, "MarketData", exception: exception);

            return null;
        }
    }

    /// <summary>
    /// Returns the server time in milliseconds, or null when there is no client or the request
    /// fails. Each call can also add a clock-offset sample to TimeSyncer.
    /// </summary>
    public async Task<long?> GetServerTimeAsync()
    {
        if (_restService?.IsDisposed ?? true)
            return null;

        using var localCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var startedAt = TradingCore.GetFastUnixTimeMs();

        try
        {
            var response = await _restService.SendPublicAsync<KrakenSpotRestResponse<KrakenServerTime>>(
                "/public/Time",
                HttpMethod.Get,
                localCts.Token
            ).ConfigureAwait(false);

            var completedAt = TradingCore.GetFastUnixTimeMs();

            // Kraken's time is read as whole seconds and scaled to milliseconds.
            var serverTimestampMs = response.Result!.ServerTime * 1000L;
            var roundTripMs = completedAt - startedAt;

            // A negative round trip means the local clock went backwards during the call, so no
            // sample is taken.
            if (roundTripMs < 0)
                return serverTimestampMs;

            // The server time is compared with the midpoint of the request. For example, started
            // 5_000, completed 5_300 and server 5_000 ms give a round trip of 300, a midpoint of
            // 5_150 and an offset of -150.
            var midTimestampMs = startedAt + roundTripMs / 2;
            var offsetMs = serverTimestampMs - midTimestampMs;

            // Round trips over 500 ms are too uncertain to use, so only the faster ones become
            // samples.
            if (roundTripMs <= 500)
                TimeSyncer.AddSample(roundTripMs, offsetMs);

            return serverTimestampMs;
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType, out _);

            return null;
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Exchange.Type, SymbolType, "Market", exception: exception);

            return null;
        }
    }

    public OrderBook CreateOrderBook(Symbol symbol) => new KrakenSpotOrderBook(symbol, 1000);

    /// <summary>
    /// Loads all spot pairs, waiting at most 120 seconds and also stopping if the caller cancels.
    /// Pairs the mapper returns as null are skipped, and each kept symbol is initialized with this
    /// provider. Any failure gives an empty list.
    /// </summary>
    public async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (_restService?.IsDisposed ?? true)
            return [];

        try
        {
            using var localCts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);

            localCts.CancelAfter(TimeSpan.FromSeconds(120));

            var response = await _restService.SendPublicAsync<KrakenSpotRestResponse<Dictionary<string, KrakenSpotSymbol>>>(
                "/public/AssetPairs",
                HttpMethod.Get,
                localCts.Token
            ).ConfigureAwait(false);

            var symbols = new List<Symbol>();

            if (response?.Result == null)
                return symbols;

            foreach (var pair in response.Result)
            {
                var symbol = KrakenSymbolMapper.ToSymbol(pair.Value, Exchange, pair.Key);

                if (symbol != null)
                {
                    symbols.Add(symbol);
                    symbol.Initialize(this);
                }
            }

            return symbols;
        }
        catch (DefaultRestException exception)
        {
            LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: exception);

            exception.ProcessException(Exchange.Type, SymbolType);
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, "MarketData", exception: exception);
        }

        return [];
    }

    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame) => this[type].KlineIntervalEquals(klineInterval, timeFrame);

    /// <summary>
    /// A two-hour timeframe is served from one-hour klines, so (OneHour, TwoHours) counts as equal.
    /// Apart from that, only identical intervals match.
    /// </summary>
    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        if (timeFrame == KlineIntervalType.TwoHours && klineInterval == KlineIntervalType.OneHour)
            return true;

        return klineInterval == timeFrame;
    }

    /// <summary>
    /// Fetches recent trades for one symbol with a 15-second limit linked to the caller's token,
    /// and maps each one to a Tick. Every failure path returns an empty array.
    /// </summary>
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        if (_restService?.IsDisposed ?? true)
            return [];

        try
        {
            var args = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
            {
                { "pair", symbol.Name }
            };

            var token = cancellationToken ?? CancellationToken.None;
            using var localCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token, localCts.Token);

            var response = await _restService.SendPublicAsync<KrakenSpotRestResponse<KrakenSpotTrades>>(
                    "/public/Trades",
                    HttpMethod.Get,
                    linkedCts.Token,
                    args
                ).ConfigureAwait(false);

            IsBanned = false;

            if (response.Result?.Trades == null)
                return [];

            var trades = new Tick[response.Result.Trades.Count];

            for (var i = 0; i < response.Result.Trades.Count; i++)
                trades[i] = KrakenTradeMapper.ToTick(response.Result.Trades[i], symbol);

            return trades;
        }
        catch (OperationCanceledException)
        {
            return [];
        }
        catch (DefaultRestException exception)
        {
            exception.ProcessException(Exchange.Type, SymbolType, out _);

            return [];
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type, exception: exception);
        }

        return [];
    }

    /// <summary>
    /// Removes each stored symbol whose ServerHashCode matches an entry in removeList. Entries that
    /// match nothing are ignored.
    /// </summary>
    public void RemoveSymbols(List<Symbol> removeList)
    {
        var symbols = Storage.GetSymbols(false);

        for (var i = 0; i < symbols.Length; i++)
        {
            var symbol = symbols[i];

            if (removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode)))
                Storage.Remove(symbol);
        }
    }

    /// <summary>
    /// Adds only spot symbols. Each one is copied into a new Symbol bound to this exchange and
    /// provider. They are counted first so the array is exactly sized: 3 inputs with 2 spot give an
    /// array of 2. If none are spot, storage is not touched.
    /// </summary>
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        var marketDataProviderOnlySymbolCount = 0;

        foreach (var symbol in addList)
        {
            if (symbol.Type == SymbolType)
                ++marketDataProviderOnlySymbolCount;
        }

        if (marketDataProviderOnlySymbolCount == 0)
            return;

        var marketDataProviderOnlySymbols = new Symbol[marketDataProviderOnlySymbolCount];
        var typedSymbolIndex = 0;

        for (var i = 0; i < addList.Count; ++i)
        {
            var symbol = addList[i];

            if (symbol.Type != SymbolType)
                continue;

            var marketDataProviderOnlySymbol = new Symbol(symbol.Name, Exchange.Type, symbol.Type);
            symbol.Map(marketDataProviderOnlySymbol);
            marketDataProviderOnlySymbol.Initialize(this);
            marketDataProviderOnlySymbols[typedSymbolIndex++] = marketDataProviderOnlySymbol;
        }

        Storage.AddRange(marketDataProviderOnlySymbols, SymbolType, insertMode);
    }

    /// <summary>
    /// Finds or creates the symbol's combined socket and subscribes each flag of the request as its
    /// own channel. A new socket gets the status handler and connects with the channels. An
    /// existing socket only gets channels it does not already report as subscribed. Returns true
    /// whenever the provider is connected, even when no channel was added.
    /// </summary>
    private Task<bool> SubscribeAsync(Symbol symbol, SubscriptionParams subscriptionParams, ExchangeWebSocket.OnMessageReceivedEventHandler? messageReceivedHandler)
    {
        if (Status != ConnectionStatus.Connected)
        {
            LogManager.Logging(AppNotification.SubscriptionNotPossible, subscriptionParams.Type, Type, SymbolType);

            return Task.FromResult(false);
        }

        var exist = false;
        CombinedWebSocketWrapper? anyWebSocket;
        var channels = new List<ISocketRequest>();

        using (_socketManagementLock.EnterScope())
        {
            var symbolServerHash = symbol.GetHashCode();
            anyWebSocket = _combinedSockets.Find(item => item.OwnerHash == symbolServerHash);

            if (anyWebSocket == null)
            {
                anyWebSocket = new CombinedWebSocketWrapper(symbolServerHash, null, CreateSocketPingPongConfiguration());
                anyWebSocket.StatusChanged += HandleSocketStatusChanged;
                // exist is set only when the socket is created here, which chooses Connect over
                // Subscribe below.
                exist = true;
                _combinedSockets.Add(anyWebSocket);
            }

            var spotSubsArgs = subscriptionParams.Type.GetFlags();

            foreach (var spotSubs in spotSubsArgs)
                if (!anyWebSocket.IsSubscribed(spotSubs))
                {
                    var args = KrakenMarketDataProviderHelper.GetSpotSubscriptionArgs(symbol, spotSubs);
                    channels.Add(new KrakenSpotSocketRequest("subscribe", args));
                }

            if (exist)
                anyWebSocket.Connect(KrakenConsts.SpotsMarketDataStreamUrl, channels, Proxy, messageReceivedHandler, 0);
            else
                anyWebSocket.Subscribe(channels);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Unsubscribes each requested flag that the socket accepts. Once the socket has no
    /// subscription left, it is detached, disconnected, disposed and removed. Returns false only
    /// when the symbol has no combined socket.
    /// </summary>
    private bool UnsubscribeAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        using (_socketManagementLock.EnterScope())
        {
            var symbolServerHash = symbol.GetHashCode();
            var anyWebSocket = _combinedSockets.Find(item => item.OwnerHash == symbolServerHash);

            if (anyWebSocket == null)
            {
                LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, subscriptionParams.Type);

                return false;
            }

            var spotSubsArgs = subscriptionParams.Type.GetFlags();

            foreach (var spotSubs in spotSubsArgs)
                if (anyWebSocket.IsUnsubscribed(spotSubs))
                {
                    var args = KrakenMarketDataProviderHelper.GetSpotSubscriptionArgs(symbol, spotSubs);
                    var request = new KrakenSpotSocketRequest("unsubscribe", args);
                    anyWebSocket.Unsubscribe(request);
                }

            if (!anyWebSocket.HasSubscription)
            {
                anyWebSocket.StatusChanged -= HandleSocketStatusChanged;
                anyWebSocket.Disconnect();
                anyWebSocket.Dispose();
                _combinedSockets.Remove(anyWebSocket);
            }
        }

        return true;
    }

    /// <summary>
    /// Passes the reporting socket wrapper on as the sender.
    /// </summary>
    private void HandleSocketStatusChanged(object? sender, ConnectionStatus e) => OnSocketStatusChanged?.Invoke(sender, e);

    /// <summary>
    /// Day candles are capped at 300, week and month at 100, and every other interval at
    /// KlinesCountLimit, which is 720.
    /// </summary>
    private int MapMaxKlinesByInterval(KlineIntervalType intervalType) => intervalType switch
    {
        KlineIntervalType.OneDay => 300,
        KlineIntervalType.OneWeek or KlineIntervalType.OneMonth => 100,
        _ => KlinesCountLimit(intervalType)
    };

    private KrakenRestService CreateRestService()
    {
        try
        {
            // The last argument is true when a proxy or a custom handler is supplied.
            return new KrakenRestService(HttpUtility.Create(_handler, Proxy), KrakenConsts.DefaultSpotRESTUrl, Proxy != null || _handler != null);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Matches the socket message delegate's signature so it can be passed as a method group in
    /// SubscribeToCombinedUpdateAsync. The socket argument is ignored.
    /// </summary>
    private void ProcessSocketData(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs) => ProcessSocketData(data, receivedAtMs);
}

/*
 * Streams spot market data for Binance Alpha symbols over websockets and fetches order books,
 * klines, trades, tickers and the symbol list over REST. ConnectAsync builds the REST client,
 * loads symbols, marks the provider Connected and then opens listing sockets; each subscribe path
 * refuses to run unless Status is Connected, so that order matters. Three wrapper lists
 * (per-symbol combined sockets, shared watchlist sockets and per-symbol listing sockets) and the
 * per-symbol trade state are all guarded by _syncRoot. Socket frames are routed by stream suffix
 * into handlers that push updates onto the symbol. One REST error code sets a shared IsBanned flag
 * that gates snapshot and kline requests until a timed reset clears it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.RateLimiting;
using Avalonia.Threading;
using EnumsNET;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Extensions;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Enums;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket.Spot;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;
using TradingSymbol = TradeApp.Models.TradingSystem.Symbol;
using RestSpotOrderBook = TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot.BinanceAlphaSpotOrderBook;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha.MarketData;

internal sealed class BinanceAlphaSpotMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
    /// <summary>
    /// Shared ticker sockets, each carrying many symbols' streams and capped at
    /// MaxSymbolSubscribedCount subscriptions; only changed under _syncRoot.
    /// </summary>
    private readonly List<WatchlistWebSocketWrapper> _watchlistWrappers = [];
    /// <summary>
    /// One combined socket per symbol, found by OwnerHash equal to the symbol's hash code; only
    /// these wrappers have StatusChanged hooked to OnWebSocketStatusChanged.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> _combinedWrappers = [];
    /// <summary>
    /// One socket per pre-trading symbol, watching its trade stream until the first trade arrives
    /// and ProcessListingMessage closes it.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> _listingWrappers = [];
    /// <summary>
    /// Last accepted trade price and side per symbol, fed into the next socket trade's ToTick;
    /// written from socket callbacks and cleared in UnsubscribeCombined, always under _syncRoot.
    /// </summary>
    private readonly Dictionary<TradingSymbol, BinanceAlphaTickState> _tradeVisibilityStates = [];
    /// <summary>
    /// Guards the three wrapper lists and _tradeVisibilityStates; it is never held across an await,
    /// so async teardown snapshots the lists first.
    /// </summary>
    private readonly Lock _syncRoot = new();
    
    /// <summary>
    /// Its presence only switches on the override flag passed to the REST service in
    /// CreateRestClient.
    /// </summary>
    private readonly HttpMessageHandler? _httpMessageHandler;
    /// <summary>
    /// Reconnect delay handed to listing sockets only.
    /// </summary>
    private readonly int _reconnectTimeout = 100;
    
    /// <summary>
    /// Rebuilt on every ConnectAsync and disposed on disconnect; REST methods return empty results
    /// while it is null or disposed.
    /// </summary>
    private BinanceAlphaRestService? _restSocialClient;
    
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    private bool _isBanned;
    /// <summary>
    /// Generation counter for ban resets: each scheduled reset remembers the value it took and
    /// clears IsBanned only if no later increment happened.
    /// </summary>
    private int _attemptIdSeed;
    /// <summary>
    /// Set after the first successful symbol load so later reconnects skip reloading.
    /// </summary>
    private bool _isSymbolLoaded;

    private EventHandler? _onConnect;
    private EventHandler? _onDisconnect;
    private EventHandler<ConnectionStatus>? _onStatusChanged;
    private EventHandler<ConnectionStatus>? _onSocketStatusChanged;

    private readonly ServerTimeSyncer _timeSyncer = new();
    private IExchange _exchange;
    private ExchangeCredential? _credential;
    private readonly MarketDataProviderType type;

    public BinanceAlphaSpotMarketDataProvider(MarketDataProviderType type, IExchange exchange,
        HttpMessageHandler? handler = null)
    {
        this.type = type;
        Exchange = exchange;
        Credential = null;
        _httpMessageHandler = handler;
    }

    public event EventHandler? OnConnect
    {
        add => _onConnect += value;
        remove => _onConnect -= value;
    }

    public event EventHandler? OnDisconnect
    {
        add => _onDisconnect += value;
        remove => _onDisconnect -= value;
    }

    public event EventHandler<ConnectionStatus>? OnStatusChanged
    {
        add => _onStatusChanged += value;
        remove => _onStatusChanged -= value;
    }

    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged
    {
        add => _onSocketStatusChanged += value;
        remove => _onSocketStatusChanged -= value;
    }

    public ServerTimeSyncer TimeSyncer => _timeSyncer;

    public IExchange Exchange
    {
        get => _exchange;
        private set => _exchange = value;
    }

    /// <summary>
    /// A proxy applies to this provider only when the exchange routes all traffic through it;
    /// otherwise REST and sockets connect directly.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;

    public ExchangeCredential? Credential
    {
        get => _credential;
        set => _credential = value;
    }

    public bool KlinesHasCloseState => true;
    public bool CacheSavingEnabled => true;
    public bool HasCombinedDepth => false;
    public string DefaultAsset => "USDT";

    public ConnectionStatus Status
    {
        get => _status;
        // Raises OnStatusChanged only on an actual change, so repeated assignments of the same
        // status are silent.
        private set
        {
            if (value == _status)
                return;

            _status = value;
            _onStatusChanged?.Invoke(this, _status);
        }
    }

    /// <summary>
    /// Collapses the detailed status into three states; any value without an arm here falls to the
    /// throwing default.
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
    public MarketDataProviderType Type => type;
    /// <summary>
    /// Per-socket cap for watchlist wrappers; SubscribeWatchlist also batches its SUBSCRIBE
    /// requests at a sixth of it, 50 streams.
    /// </summary>
    public int MaxSymbolSubscribedCount => 300;

    public bool IsBanned
    {
        get => _isBanned;
        set
        {
            if (_isBanned == value)
                return;

            _isBanned = value;
        }
    }

    /// <summary>
    /// Resolves the provider for another symbol type through the exchange, which may be a different
    /// instance from this one.
    /// </summary>
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    public int StartDayTimeframe(TradingSymbol symbol) => 0;
    public long StartWeekTimeframe(TradingSymbol symbol) => 345600;
    public int KlinesCountLimit(KlineIntervalType interval) => 1500;

    /// <summary>
    /// Returns false without side effects when already Connected or Disabled. Otherwise it
    /// recreates the REST client, loads symbols if neither gRPC nor an earlier connect did,
    /// switches to Connected, then opens listing sockets. SubscribeListing logs and returns unless
    /// Status is Connected, so OnSocketConnected must run before it. Client-creation or symbol-load
    /// failure resets Status to Disconnected and returns false.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
            return false;

        Status = ConnectionStatus.Connecting;

        try
        {
            // Each connect starts from a fresh client, so proxy settings read in CreateRestClient
            // are current.
            _restSocialClient?.Dispose();
            _restSocialClient = CreateRestClient();
        }
        catch (DefaultRestException ex)
        {
            ex.ProcessException(Exchange.Type, SymbolType.Spot, null, null, null, null, null, out _);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError,
                new object[] { Type, SymbolType.Spot }, ex);
            Status = ConnectionStatus.Disconnected;
            return false;
        }

        if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_isSymbolLoaded)
        {
            if (!await TradingCore.SymbolsManager
                    .GetSymbolsByExchangesAsync(this, cancellationTokenSource)
                    .ConfigureAwait(false))
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            _isSymbolLoaded = true;
        }

        OnSocketConnected();

        // Every pre-trading spot symbol gets a listing socket so its first trade can flip it to
        // Trading.
        SubscribeListing(Storage.GetSymbols(SymbolType.Spot, TradeStatus.PreTrading, true));

        // A further load is attempted while the symbols manager is not yet Connected; its failure
        // returns false with Status left Connected.
        if (TradingCore.SymbolsManager.State != ConnectionStatus.Connected)
            if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false))
                return false;

        return true;
    }

    /// <summary>
    /// Tears down every socket, then the REST client, then raises OnDisconnect. Returns false at
    /// once when already Disconnected; if teardown throws, the error is logged, false is returned
    /// and Status stays Disconnecting.
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        if (Status == ConnectionStatus.Disconnected)
            return false;

        Status = ConnectionStatus.Disconnecting;

        try
        {
            // Wrappers are closed and disposed before the lists are cleared, so none is dropped
            // from the lists while still open.
            await UnsubscribeAllAsync().ConfigureAwait(false);

            lock (_syncRoot)
            {
                _combinedWrappers.Clear();
                _watchlistWrappers.Clear();
                _listingWrappers.Clear();
            }

            _restSocialClient?.Dispose();
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError,
                new object[] { SymbolType.Spot, Type }, ex);
            return false;
        }

        OnSocketDisconnected();
        return true;
    }

    /// <summary>
    /// Copies the three lists under the lock and disconnects the copies outside it, because await
    /// is not allowed inside a lock statement. All wrappers close in parallel through Task.WhenAll,
    /// and an exception from any of them surfaces when it is awaited. The lists themselves are not
    /// changed here; DisconnectAsync clears them.
    /// </summary>
    public async Task<bool> UnsubscribeAllAsync()
    {
        List<BaseWebSocketWrapper> combinedWrappers;
        List<BaseWebSocketWrapper> watchlistWrappers;
        List<BaseWebSocketWrapper> listingWrappers;

        lock (_syncRoot)
        {
            combinedWrappers = new List<BaseWebSocketWrapper>(_combinedWrappers);
            watchlistWrappers = new List<BaseWebSocketWrapper>(_watchlistWrappers);
            listingWrappers = new List<BaseWebSocketWrapper>(_listingWrappers);
        }

        await Task.WhenAll(combinedWrappers.Select(DisconnectCombinedWrapperAsync)
                .Concat(watchlistWrappers.Select(DisconnectWatchlistWrapperAsync))
                .Concat(listingWrappers.Select(DisconnectListingWrapperAsync))
                .ToList())
            .ConfigureAwait(false);

        return false;
    }

    /// <summary>
    /// Disposal is a full disconnect and does nothing when Status is already Disconnected.
    /// </summary>
    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);

    /// <summary>
    /// Unhooks the status forwarder when asked, closes the socket, then disposes the wrapper.
    /// </summary>
    private async Task DisconnectWrapperAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        if (unsubscribeStatusChanged)
            webSocket.StatusChanged -= OnWebSocketStatusChanged;

        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    /// <summary>
    /// Only combined wrappers subscribed to StatusChanged in SubscribeCombined, so only they unhook
    /// here.
    /// </summary>
    private Task DisconnectCombinedWrapperAsync(BaseWebSocketWrapper webSocket) => DisconnectWrapperAsync(webSocket, true);
    private Task DisconnectWatchlistWrapperAsync(BaseWebSocketWrapper webSocket) => DisconnectWrapperAsync(webSocket, false);
    private Task DisconnectListingWrapperAsync(BaseWebSocketWrapper webSocket) => DisconnectWrapperAsync(webSocket, false);

    /// <summary>
    /// Removes each stored symbol whose ServerHashCode matches any entry in removeList; matching is
    /// by server hash, not by reference.
    /// </summary>
    public void RemoveSymbols(List<TradingSymbol> removeList)
    {
        var symbols = Storage.GetSymbols(false);
        foreach (var symbol in symbols)
        {
            if (removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode)))
                Storage.Remove(symbol);
        }
    }

    public OrderBook CreateOrderBook(TradingSymbol symbol) => new BinanceAlphaSpotOrderBook(symbol);

    /// <summary>
    /// Two passes: the first counts spot symbols whose name does not contain ALPHA_417, the second
    /// fills an array of exactly that size. Each kept symbol is copied into a new instance for this
    /// exchange and bound to this provider before one AddRange call. Example: 5 inputs, 3 of them
    /// spot and 1 of those containing that text, give an array of 2. When none qualify, storage is
    /// left untouched.
    /// </summary>
    public void AddSymbols(List<TradingSymbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        var count = 0;
        foreach (var item in addList)
        {
            if (item.Type == SymbolType.Spot &&
                !item.Name.Contains("ALPHA_417", StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        if (count == 0)
            return;

        var symbols = new TradingSymbol[count];
        var index = 0;
        for (var i = 0; i < addList.Count; i++)
        {
            var symbol = addList[i];
            if (symbol.Type != SymbolType.Spot ||
                symbol.Name.Contains("ALPHA_417", StringComparison.OrdinalIgnoreCase))
                continue;

            // A new instance is built so stored symbols carry this exchange's type, with the
            // remaining fields copied by Map.
            var newSymbol = new TradingSymbol(symbol.Name, Exchange.Type, symbol.Type);
            symbol.Map(newSymbol);
            newSymbol.Initialize(this);
            symbols[index++] = newSymbol;
        }

        Storage.AddRange(symbols, SymbolType.Spot, insertMode);
    }

    /// <summary>
    /// Deserializes a combined-stream ticker envelope and forwards the mapped ticker; a null
    /// payload or null mapping result drops the frame.
    /// </summary>
    private static void ProcessTickerMessage(ReadOnlySpan<byte> data, IExchange exchange, TradingSymbol symbol)
    {
        var tickerMessage =
            SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceAlphaSocketAggregatedMessage<BinanceAlphaTickerMessage>>(
                ref data).Data;
        var item = tickerMessage is null ? null : tickerMessage.ToTicker(exchange, SymbolType.Spot);

        if (item is not null)
            symbol.OnTickersUpdate(item.Value);
    }

    /// <summary>
    /// Maps a trade using the symbol's last accepted price and side, then lets the order book judge
    /// it. Accepted trades replace the stored state; rejected trades that the book reports as
    /// duplicates by trade time and aggregate id are dropped; rejected non-duplicates still reach
    /// OnTickUpdate but leave the stored state unchanged.
    /// </summary>
    private void ProcessTradeMessage(ReadOnlySpan<byte> data, TradingSymbol symbol)
    {
        var localData =
            SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceAlphaSocketAggregatedMessage<BinanceAlphaTradeMessage>>(
                ref data).Data;
        BinanceAlphaTickState? state;
        // The lock covers only the dictionary read and later write, not the mapping or the order
        // book calls.
        lock (_syncRoot)
            state = _tradeVisibilityStates.TryGetValue(symbol, out var visibilityState)
                ? visibilityState
                : null;
        var item = localData is null ? null : (Tick?)localData.ToTick(symbol, state);
        if (item is not null && localData is not null)
        {
            // Precondition: the book is the BinanceAlphaSpotOrderBook made by CreateOrderBook; any
            // other type throws InvalidCastException, which ProcessCombinedMessage catches and
            // logs.
            var orderBook = (BinanceAlphaSpotOrderBook)symbol.OrderBook;
            var accepted = orderBook.TryAcceptVisibilityTrade(item.Value, localData.AggregateTradeId,
                localData.LastTradeId);
            if (!accepted)
            {
                if (orderBook.IsDuplicateVisibilityTrade(item.Value.TradeTime, localData.AggregateTradeId))
                    return;
            }

            if (accepted)
                lock (_syncRoot)
                    _tradeVisibilityStates[symbol] =
                        new BinanceAlphaTickState((decimal)item.Value.Price, item.Value.OrderSide);

            symbol.OnTickUpdate(item.Value);
        }
    }

    /// <summary>
    /// Routes one combined-socket frame by the suffix of its stream name to the order book, trade
    /// or ticker handler; other suffixes are ignored. Any exception from parsing or handling is
    /// logged with the raw frame decoded as UTF-8 and the frame is dropped instead of propagating
    /// to the caller.
    /// </summary>
    private void ProcessCombinedMessage(ReadOnlySpan<byte> data, TradingSymbol symbol, long receivedAt)
    {
        try
        {
            var localSpan = BinanceAlphaMarketDataProviderHelper.ExtractStreamValue(data);
            if (localSpan.EndsWith(BinanceAlphaConsts.OrderBookUrlBytes))
            {
                ProcessOrderBookMessage(data, symbol, receivedAt);
            }
            else if (localSpan.EndsWith(BinanceAlphaConsts.TradeUrlBytes))
            {
                ProcessTradeMessage(data, symbol);
            }
            else if (localSpan.EndsWith(BinanceAlphaConsts.TickerUrlBytes) ||
                     localSpan.EndsWith(BinanceAlphaConsts.BookTickerUrlBytes))
            {
                ProcessTickerMessage(data, Exchange, symbol);
            }
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage,
                System.Text.Encoding.UTF8.GetString(data), exception);
        }
    }

    /// <summary>
    /// Treats the first trade seen on a listing socket as the symbol going live. Frames starting
    /// with the subscription acknowledgement bytes are ignored. Otherwise the symbol is looked up
    /// by the trade's name, its listing socket is closed, and a copy with Status Trading replaces
    /// it in storage through Modify mode. Unknown symbols and null payloads are ignored.
    /// </summary>
    private void ProcessListingMessage(ReadOnlySpan<byte> data)
    {
        if (data.Slice(0, BinanceAlphaConsts.SubscriptionMessage.Length)
            .SequenceEqual(BinanceAlphaConsts.SubscriptionMessage))
        {
            return;
        }

        var message = SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceAlphaTradeMessage>(ref data);
        if (message is null)
            return;

        var symbol = Storage[message.Symbol, SymbolType.Spot];
        if (symbol is null)
            return;

        UnsubscribeListing(symbol);

        var tradingSymbol = new TradingSymbol(symbol.Name, symbol.Exchange, symbol.Type);
        symbol.Map(tradingSymbol);
        tradingSymbol.Status = TradeStatus.Trading;
        Storage.AddRange([tradingSymbol], SymbolType.Spot, SymbolsStorageInsertMode.Modify);
    }

    /// <summary>
    /// Handles frames from shared watchlist sockets. Acknowledgements and non-ticker streams are
    /// skipped, and the ticker mapper resolves the target symbol itself because one socket carries
    /// many symbols and none is bound to the callback.
    /// </summary>
    private void ProcessWatchlistMessage(ReadOnlySpan<byte> data)
    {
        if (data.Slice(0, BinanceAlphaConsts.SubscriptionMessage.Length)
            .SequenceEqual(BinanceAlphaConsts.SubscriptionMessage))
        {
            return;
        }

        if (!BinanceAlphaMarketDataProviderHelper.ExtractStreamValue(data)
                .EndsWith(BinanceAlphaConsts.TickerUrlBytes))
            return;

        var message =
            SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceAlphaSocketAggregatedMessage<BinanceAlphaTickerMessage>>(
                ref data);
        if (message.Data is null)
            return;

        var ticker = message.Data.ToTicker(Exchange, SymbolType.Spot);
        if (ticker.HasValue)
            ticker.Value.Symbol.OnTickersUpdate(ticker.Value);
    }

    private void OnSocketConnected()
    {
        // Status is set before the event fires, so handlers already observe Connected.
        Status = ConnectionStatus.Connected;
        _onConnect?.Invoke(this, EventArgs.Empty);
    }

    private void OnSocketDisconnected()
    {
        // Status is set before the event fires, so handlers already observe Disconnected.
        Status = ConnectionStatus.Disconnected;
        _onDisconnect?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// shouldUpdateOrderBook stays true only when OrderBook is requested and the symbol's existing
    /// combined wrapper does not already carry it, meaning a fresh book stream. Processing is
    /// started for a fresh stream or a stopped book. For a fresh stream a background check waits 5
    /// seconds and, if no snapshot came over the socket and the book still processes, fetches one
    /// over REST. Completes synchronously with SubscribeCombined's result.
    /// </summary>
    public Task<bool> SubscribeToCombinedUpdateAsync(TradingSymbol symbol,
        SubscriptionParams subscriptionParams)
    {
        var shouldUpdateOrderBook = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);
        if (shouldUpdateOrderBook)
        {
            lock (_syncRoot)
            {
                foreach (var combinedWrapper in _combinedWrappers)
                {
                    // OwnerHash matches the symbol's hash code, the same key SubscribeCombined
                    // uses.
                    if (combinedWrapper.OwnerHash != symbol.GetHashCode() ||
                        !combinedWrapper.Contains(SubscriptionType.OrderBook))
                        continue;

                    shouldUpdateOrderBook = false;
                    break;
                }
            }
        }

        var result = SubscribeCombined(symbol, subscriptionParams, (_, data, receivedAt) =>
            ProcessCombinedMessage(data, symbol, receivedAt));

        if (shouldUpdateOrderBook || !symbol.OrderBook.IsProcessing)
            symbol.OrderBook.StartProcess();

        if (shouldUpdateOrderBook)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    // A book that already has a snapshot or was stopped in the meantime needs no
                    // REST fallback.
                    if (symbol.OrderBook.SnapshotSet || !symbol.OrderBook.IsProcessing)
                        return;

                    ProgramCore.LogManager.Logging(AppNotification.OrderBookResotre,
                        new object[] { symbol.Name, "Snapshot not received via WS in 5s." }, null);
                    await RequestOrderBookSnapshot(symbol).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    ProgramCore.LogManager.Logging(AppNotification.ExchangeUnspecifiedError, -1, ex);
                }
            });
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Sends the unsubscribe requests, then passes the wrapper list and the requested types to
    /// StopOrderbook under the lock that guards that list.
    /// </summary>
    public Task<bool> UnsubscribeFromCombinedUpdateAsync(TradingSymbol symbol,
        SubscriptionParams subscriptionParams)
    {
        var result = UnsubscribeCombined(symbol, subscriptionParams);

        lock (_syncRoot)
            BaseRootMarketDataProvider.StopOrderbook(_combinedWrappers, symbol, subscriptionParams.Type);

        return Task.FromResult(result);
    }

    /// <summary>
    /// Opens one trade-stream socket per pre-trading symbol, with the stream in the URL and also
    /// sent as a SUBSCRIBE request. Symbols whose hash sits in a wrapper that reports IsSubscribed
    /// are skipped. Requires Status Connected; otherwise it logs and returns.
    /// </summary>
    public void SubscribeListing(List<TradingSymbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible,
                new object[] { SubscriptionType.Trades, Type, SymbolType.Spot }, null);
            return;
        }

        var subscriptionStreamName = BinanceAlphaMarketDataProviderHelper.GetSubscriptionStreamName(
            new SubscriptionParams(SubscriptionType.Trades));

        lock (_syncRoot)
        {
            foreach (var symbol in symbols)
            {
                var endPointUrl = BinanceAlphaMarketDataProviderHelper.FormatRawEndPointUrl(
                    BinanceAlphaConsts.SocketBaseUrl,
                    symbol.Name.ToLower(CultureInfo.InvariantCulture), subscriptionStreamName);
                var hashCode = symbol.GetHashCode();

                var listingWrapper = _listingWrappers.Find(x => x.Contains(hashCode));
                if (listingWrapper != null && listingWrapper.IsSubscribed(hashCode))
                    continue;

                var subscriptionArgs = new WatchlistSocketSubscriptionArgs(hashCode,
                    symbol.Name.ToLower(CultureInfo.InvariantCulture) + subscriptionStreamName);
                var request = CreateSocketRequest("SUBSCRIBE", [subscriptionArgs.Args]);

                // Added to the list before Connect and under the lock, so UnsubscribeListing and
                // teardown can find it from the start.
                listingWrapper = new ListingWebSocketWrapper();
                _listingWrappers.Add(listingWrapper);
                listingWrapper.Connect(endPointUrl, [request], new List<int> { hashCode }, Proxy,
                    OnListingMessageReceived, _reconnectTimeout);
            }
        }
    }

    /// <summary>
    /// Finds the listing wrapper holding the symbol's hash and, when IsUnsubscribed returns true
    /// for it, sends UNSUBSCRIBE, then closes, removes and disposes it. With no wrapper, or when
    /// IsUnsubscribed returns false, nothing happens. ProcessListingMessage calls this from the
    /// socket's own message path.
    /// </summary>
    public void UnsubscribeListing(TradingSymbol symbol)
    {
        lock (_syncRoot)
        {
            var subscriptionStreamName = BinanceAlphaMarketDataProviderHelper.GetSubscriptionStreamName(
                new SubscriptionParams(SubscriptionType.Trades));
            var hashCode = symbol.GetHashCode();

            var listingWrapper = _listingWrappers.Find(x => x.Contains(hashCode));
            if (listingWrapper == null || !listingWrapper.IsUnsubscribed(hashCode))
                return;

            var request = CreateSocketRequest("UNSUBSCRIBE",
                [symbol.Name.ToLower(CultureInfo.InvariantCulture) + subscriptionStreamName]);
            listingWrapper.Unsubscribe(request);
            listingWrapper.Disconnect();
            _listingWrappers.Remove(listingWrapper);
            listingWrapper.Dispose();
        }
    }

    /// <summary>
    /// Adds ticker streams for symbols not yet subscribed on any watchlist wrapper, sending them in
    /// batches of MaxSymbolSubscribedCount / 6 = 50 streams per SUBSCRIBE request. Each batch goes
    /// to the first connected wrapper with room, or to a new wrapper. Requires Status Connected.
    /// </summary>
    public void SubscribeWatchlist(TradingSymbol[] symbols, bool includeFundingRate = true,
        bool includeMarkPrice = false)
    {
        var status = Status;
        if (status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible,
                new object[] { SubscriptionType.Tickers, Type, SymbolType.Spot }, null);
            return;
        }

        var endPointUrl = BinanceAlphaConsts.SocketBaseUrl;

        var subscriptionStreamName = BinanceAlphaMarketDataProviderHelper.GetSubscriptionStreamName(
            new SubscriptionParams(SubscriptionType.Tickers));

        lock (_syncRoot)
        {
            var symbolsToSubscribe = new List<TradingSymbol>();

            foreach (var symbol in symbols)
            {
                var hashCode = symbol.GetHashCode();
                if (_watchlistWrappers.Exists(x => x.Contains(hashCode) && x.IsSubscribed(hashCode)))
                    continue;

                symbolsToSubscribe.Add(symbol);
            }

            if (symbolsToSubscribe.Count == 0)
                return;

            // Example: 120 new symbols give batches of 50, 50 and 20, each with its own request
            // and its own wrapper lookup.
            foreach (var chunk in symbolsToSubscribe
                         .Select(symbol => new
                         {
                             Symbol = symbol,
                             Stream =
                                 symbol.Name.ToLower(CultureInfo.InvariantCulture) + subscriptionStreamName
                         })
                         .Chunk(MaxSymbolSubscribedCount / 6)
                         .Select(part => new
                         {
                             Symbols = part.Select(c => c.Symbol).ToList(),
                             Request = CreateSocketRequest("SUBSCRIBE", part.Select(c => c.Stream).ToArray())
                         })
                         .ToList())
            {
                var hashCodes = chunk.Symbols.Select(c => c.GetHashCode()).ToList();
                // A wrapper is reused only if connected and its current count plus the batch size
                // stays within 300; a wrapper still connecting is never chosen.
                var webSocketWrapper = _watchlistWrappers.Find(x =>
                    x.WebSocket is
                    {
                        Status: ConnectionStatus.Connected
                    } // Check if WS is connected
                    && !(x.SubscriptionsCount + chunk.Symbols.Count >
                         MaxSymbolSubscribedCount) // Check if WS remaining subscription count is enough
                );

                if (webSocketWrapper == null)
                {
                    // A new wrapper receives the batch as its initial request list together with
                    // the batch's hashes.
                    webSocketWrapper = new WatchlistWebSocketWrapper();
                    _watchlistWrappers.Add(webSocketWrapper);
                    webSocketWrapper.Connect(endPointUrl, [chunk.Request], hashCodes, Proxy,
                        (_, data, _) => ProcessWatchlistMessage(data));
                }
                else
                {
                    foreach (var hashCode in hashCodes)
                        webSocketWrapper.IsSubscribed(hashCode);

                    webSocketWrapper.Subscribe(chunk.Request);
                }
            }
        }
    }

    private void OnListingMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAt) =>
        ProcessListingMessage(data);

    /// <summary>
    /// Groups stream names by the first wrapper that holds each symbol's hash, provided
    /// IsUnsubscribed returns true for it, then sends one UNSUBSCRIBE per wrapper. A wrapper whose
    /// SubscriptionsCount is zero afterwards is disconnected, removed and disposed. Symbols found
    /// in no wrapper are ignored.
    /// </summary>
    public void UnsubscribeWatchlist(TradingSymbol[] symbols, bool includeFundingRate = true,
        bool includeMarkPrice = false)
    {
        lock (_syncRoot)
        {
            var subscriptionStreamName = BinanceAlphaMarketDataProviderHelper.GetSubscriptionStreamName(
                new SubscriptionParams(SubscriptionType.Tickers));

            var candidates = new Dictionary<WatchlistWebSocketWrapper, List<string>>(_watchlistWrappers.Count);
            foreach (var symbol in symbols)
            {
                var hashCode = symbol.GetHashCode();

                foreach (var watchlistWebSocketWrapper in _watchlistWrappers)
                {
                    if (!watchlistWebSocketWrapper.Contains(hashCode))
                        continue;

                    // The inner loop always ends at the first wrapper holding the hash, whether or
                    // not the symbol was queued.
                    if (!watchlistWebSocketWrapper.IsUnsubscribed(hashCode))
                        break;

                    if (!candidates.TryGetValue(watchlistWebSocketWrapper, out var unsubscribeList))
                    {
                        unsubscribeList = new List<string>(MaxSymbolSubscribedCount);
                        candidates.Add(watchlistWebSocketWrapper, unsubscribeList);
                    }

                    var unsubscribeStr = symbol.Name.ToLower(CultureInfo.InvariantCulture) + subscriptionStreamName;
                    unsubscribeList.Add(unsubscribeStr);
                    break;
                }
            }

            foreach (var pair in candidates)
            {
                var request = CreateSocketRequest("UNSUBSCRIBE", pair.Value.ToArray());

                pair.Key.Unsubscribe(request);

                if (pair.Key.SubscriptionsCount != 0) continue;

                pair.Key.Disconnect();
                _watchlistWrappers.Remove(pair.Key);
                pair.Key.Dispose();
            }
        }
    }

    /// <summary>
    /// Keeps one combined wrapper per symbol. For each single flag in the requested type that the
    /// wrapper does not yet report as subscribed, one SUBSCRIBE request for the lowercased name
    /// plus the stream suffix is built. A newly created wrapper connects with all of them at once;
    /// an existing one receives them through Subscribe. Returns false only when not Connected,
    /// otherwise true even if every flag was already subscribed.
    /// </summary>
    private bool SubscribeCombined(TradingSymbol symbol, SubscriptionParams subscriptionParams,
        ExchangeWebSocket.OnMessageReceivedEventHandler onMessageReceived)
    {
        var status = Status;
        if (status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible,
                new object[] { subscriptionParams.Type, Type, SymbolType.Spot }, null);
            return false;
        }

        var endPointUrl = BinanceAlphaConsts.SocketBaseUrl;

        var subscriptionsAreUpdated = false;
        var toSubscribeList = new List<ISocketRequest>();
        lock (_syncRoot)
        {
            var hashCode = symbol.GetHashCode();
            var ws = _combinedWrappers.Find(it => it.OwnerHash == hashCode);
            if (ws == null)
            {
                ws = new CombinedWebSocketWrapper(hashCode);
                // Hooked only here and unhooked in UnsubscribeCombined or
                // DisconnectCombinedWrapperAsync, so each combined wrapper is hooked exactly once.
                ws.StatusChanged += OnWebSocketStatusChanged;
                subscriptionsAreUpdated = true;

                _combinedWrappers.Add(ws);
            }

            // GetUniqueFlags splits a combined value; OrderBook together with Trades yields two
            // separate stream requests.
            foreach (var subscriptionType in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
            {
                if (ws.IsSubscribed(subscriptionType)) continue;

                var subscriptionStreamName =
                    BinanceAlphaMarketDataProviderHelper.GetSubscriptionStreamName(new(subscriptionType));
                var streamName = symbol.Name.ToLower(CultureInfo.InvariantCulture) + subscriptionStreamName;
                var subReqest = CreateSocketRequest("SUBSCRIBE", [streamName]);
                toSubscribeList.Add(subReqest);
            }

            if (subscriptionsAreUpdated)
            {
                ws.Connect(endPointUrl, toSubscribeList, Proxy, onMessageReceived);
            }
            else
            {
                ws.Subscribe(toSubscribeList);
            }
        }

        return true;
    }

    /// <summary>
    /// For each flag the wrapper reports through IsUnsubscribed, sends UNSUBSCRIBE for that stream
    /// and drops the symbol's stored trade state. When no subscription is left, the wrapper is
    /// unhooked, closed, disposed and removed, so the next subscribe builds a fresh one. Logs and
    /// returns false when the symbol has no wrapper.
    /// </summary>
    private bool UnsubscribeCombined(TradingSymbol symbol, SubscriptionParams subscriptionParams)
    {
        lock (_syncRoot)
        {
            var hashCode = symbol.GetHashCode();
            var ws = _combinedWrappers.Find(it => it.OwnerHash == hashCode);
            if (ws == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist,
                    new object[] { symbol, subscriptionParams.Type }, null);
                return false;
            }

            foreach (var subscriptionType in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
            {
                if (!ws.IsUnsubscribed(subscriptionType)) continue;

                var descriptor = BinanceAlphaMarketDataProviderHelper.GetSubscriptionStreamName(new(subscriptionType));
                var streamName = symbol.Name.ToLower(CultureInfo.InvariantCulture) + descriptor;
                var unsubReqest = CreateSocketRequest("UNSUBSCRIBE", [streamName]);
                ws.Unsubscribe(unsubReqest);

                // Once the state is removed, the next socket trade after resubscribing is mapped
                // with no prior price or side.
                _tradeVisibilityStates.Remove(symbol);
            }

            if (!ws.HasSubscription)
            {
                ws.StatusChanged -= OnWebSocketStatusChanged;
                ws.Disconnect();
                ws.Dispose();

                _combinedWrappers.Remove(ws);
            }
        }

        return true;
    }

    /// <summary>
    /// Fetches up to 1000 depth levels with a 15-second timeout. Success clears IsBanned; a local
    /// rate-limit refusal returns null quietly, a REST error goes through ProcessRestException, and
    /// any other error is logged. All failures return null.
    /// </summary>
    private async Task<RestSpotOrderBook?> RequestOrderBookAsync(TradingSymbol symbol)
    {
        if (_restSocialClient?.IsDisposed ?? true)
            return null;

        try
        {
            var args = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "limit", 1000 }
            };

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await _restSocialClient
                .SendPublicAsync<BinanceAlphaRestResponse<RestSpotOrderBook>>(
                    "/bapi/defi/v1/public/alpha-trade/fullDepth", HttpMethod.Get, cts.Token, args)
                .ConfigureAwait(false);

            IsBanned = false;

            return response.Data;
        }
        catch (BinanceAlphaLocalRateLimitException)
        {
            return null;
        }
        catch (DefaultRestException ex)
        {
            ProcessRestException(ex);
            return null;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOrderBookFailed,
                new object[] { Type, SymbolType.Spot, "MarketData" }, ex);
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the book from REST unless banned. The generation is read before either await, so
    /// the snapshot carries the generation current when the fetch began. The ticker's last price,
    /// scaled by the symbol's tick size count, and its last trade id go to TryAcceptRestVisibility;
    /// a missing ticker passes nulls. Returns true only when the book accepts both that check and
    /// the forced update, after which processing restarts.
    /// </summary>
    public async Task<bool> RequestOrderBookSnapshot(TradingSymbol symbol)
    {
        if (IsBanned)
            return false;

        var orderBook = (BinanceAlphaSpotOrderBook)symbol.OrderBook;
        var snapshotGeneration = orderBook.Generation;
        var book = await RequestOrderBookAsync(symbol).ConfigureAwait(false);
        var ticker = await RequestTickerAsync(symbol, null).ConfigureAwait(false);

        if (book != null)
        {
            long? snapshotLastPrice = ticker is null
                ? null
                : NumericUtility.ToScaled(ticker.LastPrice, symbol.TickSizeCount);

            if (!orderBook.TryAcceptRestVisibility(snapshotLastPrice, ticker?.LastTradeId))
                return false;

            var snapshot = (BinanceAlphaSpotOrderBookUpdate)book.ToOrderBookUpdate(symbol);
            snapshot.SnapshotGeneration = snapshotGeneration;
            if (!symbol.TryForceOrderBookUpdate(snapshot))
                return false;

            orderBook.StartProcess();
            return true;
        }

        return false;
    }

    public Task<bool> ResubscribeOrderBookAsync(SymbolType type) => Task.FromResult(false);

    public Task<bool> ResubscribeOrderBookAsync(TradingSymbol symbol) => Task.FromResult(false);

    public List<DomDepthInfo>? GetDomDepthInfos(SymbolType type) => null;

    public List<string>? GetDomDepthDescriptions(SymbolType type) => null;

    public DomDepthInfo? GetDomDepthInfo(TradingSymbol symbol) => null;

    /// <summary>
    /// Splits the range into chunks of at most KlinesCountLimit candles and fetches them in
    /// parallel. The interval value is used as seconds: for 60 one chunk spans 60,000 ms × 1500 =
    /// 90,000,000 ms, so a 172,800,000 ms range needs ceil(1.92) = 2 requests. Intervals below 60,
    /// a banned provider or a non-trading symbol give an empty KlineData.
    /// </summary>
    public async Task<KlineData?> RequestKlines(TradingSymbol symbol, KlineIntervalType intervalType, long start,
        long end, CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        if ((int)intervalType < 60)
            return new KlineData();

        if (IsBanned || symbol.Status != TradeStatus.Trading)
            return new KlineData();

        cancellationToken ??= CancellationToken.None;
        cancellationToken.Value.ThrowIfCancellationRequested();

        var candleDurationMs = (int)intervalType * 1000L;
        var maxUpdateRangeMs = candleDurationMs * KlinesCountLimit(intervalType);
        var requestCount = (int)Math.Ceiling((decimal)(end - start) / maxUpdateRangeMs);
        if (requestCount <= 0)
            return new KlineData();

        // Each chunk has its own completion source; RunContinuationsAsynchronously keeps the
        // awaiting loop from running inline on the worker that completes it.
        var chunkTasks = new TaskCompletionSource<BinanceAlphaKlineData?>[requestCount];
        for (var i = 0; i < requestCount; i++)
            chunkTasks[i] = new TaskCompletionSource<BinanceAlphaKlineData?>(TaskCreationOptions
                .RunContinuationsAsynchronously);

        var klineData = new BinanceAlphaKlineData();

        const int maxAttemptCount = 10;
        var chunkResults = new BinanceAlphaKlineData?[requestCount];

        for (var j = 0; j < requestCount; j++)
        {
            var localJ = j;
            var chunkStart = start + maxUpdateRangeMs * localJ;
            var chunkEnd = Math.Min(end, chunkStart + maxUpdateRangeMs);

            // Workers cancel their completion source only when the caller's token is cancelled;
            // any other failure becomes a null result that the loop below retries.
            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await RequestKlinesChunkAsync(symbol, intervalType, chunkStart, chunkEnd,
                            cancellationToken.Value)
                        .ConfigureAwait(false);

                    chunkTasks[localJ].TrySetResult(result);
                }
                catch (OperationCanceledException)
                {
                    if (!cancellationToken.Value.IsCancellationRequested)
                        chunkTasks[localJ].TrySetResult(null);
                    else
                        chunkTasks[localJ].TrySetCanceled(cancellationToken.Value);
                }
                catch
                {
                    chunkTasks[localJ].TrySetResult(null);
                }
            });
        }

        try
        {
            // Chunks are consumed newest first, so asyncUpdateKlines gets the latest candles
            // before older ones. A null chunk is re-requested up to 10 times with delays of 100,
            // 200, and so on up to 1000 ms (5.5 s at most), stopping early once IsBanned is set; a
            // chunk still null is skipped.
            for (var i = requestCount - 1; i >= 0; i--)
            {
                cancellationToken.Value.ThrowIfCancellationRequested();

                var chunkData = await chunkTasks[i].Task.ConfigureAwait(false);

                var attemptId = 0;
                while (chunkData == null && attemptId < maxAttemptCount && !IsBanned)
                {
                    cancellationToken.Value.ThrowIfCancellationRequested();

                    attemptId++;
                    await Task.Delay(100 * attemptId, cancellationToken.Value).ConfigureAwait(false);

                    var chunkStart = start + maxUpdateRangeMs * i;
                    var chunkEnd = Math.Min(end, chunkStart + maxUpdateRangeMs);
                    chunkData = await RequestKlinesChunkAsync(symbol, intervalType, chunkStart, chunkEnd,
                        cancellationToken.Value).ConfigureAwait(false);
                }

                if (chunkData == null)
                    continue;

                chunkResults[i] = chunkData;

                if (asyncUpdateKlines is not null)
                {
                    var updateChunk = new BinanceAlphaKlineData();
                    updateChunk.KlineData.AddRange(chunkData.KlineData);
                    var klinesDataPart = updateChunk.ToKlines();
                    klinesDataPart.IntervalType = intervalType;
                    asyncUpdateKlines(klinesDataPart.Klines.ToArray(), false);
                }

                chunkData = null;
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
        catch (Exception exception)
        {
            // Other errors are logged and the chunks collected so far are still returned.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, exception);
        }
        finally
        {
            // Reassembles stored chunks in ascending time order whatever their completion order;
            // chunks that never arrived leave gaps.
            for (var i = 0; i < requestCount; i++)
            {
                var chunkData = chunkResults[i];
                if (chunkData != null)
                    klineData.KlineData.AddRange(chunkData.KlineData);
            }
        }

        var klines = klineData.ToKlines();
        klines.IntervalType = intervalType;

        return klines;
    }

    /// <summary>
    /// Asks for at most 1500 candles, matching KlinesCountLimit; a zero start or end is left out of
    /// the query. The caller's token is linked with a 15-second timeout, and cancellation from
    /// either returns null. Error code -1122 is rethrown as InvalidSymbolStatusException so
    /// RequestKlines can abandon the whole load; other REST errors go through ProcessRestException.
    /// </summary>
    private async Task<BinanceAlphaKlineData?> RequestKlinesChunkAsync(TradingSymbol symbol,
        KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken)
    {
        if (_restSocialClient?.IsDisposed ?? true)
            return null;

        try
        {
            var localData = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "interval", BinanceAlphaEnumConverters.ConvertToKlineIntervalType(intervalType).GetEnumMemberValue() },
                { "limit", 1500 }
            };
            if (start != 0L)
                localData.Add("startTime", start);
            if (end != 0L)
                localData.Add("endTime", end);
            var token = cancellationToken ?? CancellationToken.None;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));

            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCts.Token);
            var response = await _restSocialClient
                .SendPublicAsync<BinanceAlphaRestResponse<BinanceAlphaKlineData>>(
                    "/bapi/defi/v1/public/alpha-trade/klines", HttpMethod.Get, linkedCts.Token, localData)
                .ConfigureAwait(false);

            if (response == null)
                return null;

            IsBanned = false;
            return response.Data;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (BinanceAlphaLocalRateLimitException)
        {
            return null;
        }
        catch (DefaultRestException ex)
        {
            if (ex.ApiException != null && ex.ApiException.Code == -1122) // Invalid symbol status
                throw new InvalidSymbolStatusException();

            ProcessRestException(ex);
            return null;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed,
                new object[] { intervalType, Type, SymbolType.Spot, "MarketData" }, ex);
        }

        return null;
    }

    /// <summary>
    /// Builds the symbol list from two REST calls: the token list gives an AlphaId-to-Symbol map
    /// that the exchange info mapping uses to resolve assets. The client is read once into a local
    /// so both calls use the same instance even if ConnectAsync replaces the field. Each call has
    /// its own 120-second timeout linked to the caller's token. Every failure returns an empty
    /// list.
    /// </summary>
    public async Task<List<TradingSymbol>> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        var restClient = _restSocialClient;
        if (restClient?.IsDisposed ?? true)
            return [];

        try
        {
            using var timeoutCts = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(120));

            var tokenResponse = await restClient
                .SendPublicAsync<BinanceAlphaRestResponse<BinanceAlphaSpotToken[]>>(
                    "/bapi/defi/v1/public/wallet-direct/buw/wallet/cex/alpha/all/token/list", HttpMethod.Get,
                    timeoutCts.Token)
                .ConfigureAwait(false);

            var tokens = tokenResponse.Data!;
            // A repeated AlphaId makes ToDictionary throw, which lands in the general catch and
            // yields an empty list.
            var assetMap = tokens.ToDictionary(x => x.AlphaId, x => x.Symbol, StringComparer.Ordinal);
            using var timeoutCtsExchangeInfo = cancellationTokenSource == null
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            timeoutCtsExchangeInfo.CancelAfter(TimeSpan.FromSeconds(120));
            var exchangeInfo = await restClient
                .SendPublicAsync<BinanceAlphaRestResponse<BinanceAlphaSpotExchangeInfo>>(
                    "/bapi/defi/v1/public/alpha-trade/get-exchange-info", HttpMethod.Get,
                    timeoutCtsExchangeInfo.Token)
                .ConfigureAwait(false);

            var symbols = exchangeInfo.Data!.ToSymbols(Exchange, assetMap);
            symbols.ForEach(x => x.Initialize(this));

            return symbols;
        }
        catch (BinanceAlphaLocalRateLimitException)
        {
            return [];
        }
        catch (DefaultRestException ex)
        {
            // A REST error is handled as a restricted-location case when the helper recognises it,
            // otherwise processed normally, and logged in both cases.
            if (!BinanceAlphaMarketDataProviderHelper.ProcessRestrictedLocationException(Exchange, ex))
                ex.ProcessException(Exchange.Type, SymbolType.Spot, null, null, null, null, null, out _);

            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed,
                new object[] { Type, SymbolType.Spot, "MarketData" }, ex);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed,
                new object[] { Type, SymbolType.Spot, "MarketData" }, ex);
        }

        return [];
    }

    /// <summary>
    /// Fetches up to 1000 recent aggregated trades. The first trade only seeds the price and side
    /// state, so the result holds one fewer tick than the response, and each later trade is mapped
    /// with the state from the one before it. Example: 1000 trades give 999 ticks; fewer than 2
    /// give an empty array.
    /// </summary>
    public async Task<Tick[]> RequestTicks(TradingSymbol symbol, CancellationToken? cancellationToken)
    {
        if (_restSocialClient?.IsDisposed ?? true)
            return [];

        try
        {
            var localData = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
            {
                { "symbol", symbol.Name },
                { "limit", 1000 }
            };
            var cancellationToken2 = cancellationToken ?? CancellationToken.None;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedCts =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken2, timeoutCts.Token);
            var response = await _restSocialClient
                .SendPublicAsync<BinanceAlphaRestResponse<BinanceAlphaSpotTrade[]>>(
                    "/bapi/defi/v1/public/alpha-trade/agg-trades", HttpMethod.Get, linkedCts.Token, localData)
                .ConfigureAwait(false);

            IsBanned = false;

            if (response?.Data == null || response.Data.Length < 2)
            {
                return [];
            }

            var result = new Tick[response.Data.Length - 1];
            var tick = BinanceAlphaTradeMapper.ToTick(response.Data[0], symbol, null);
            var state = new BinanceAlphaTickState((decimal)tick.Price, tick.OrderSide);
            for (var i = 1; i < response.Data.Length; i++)
            {
                tick = BinanceAlphaTradeMapper.ToTick(response.Data[i], symbol, state);
                result[i - 1] = tick;
                state = new BinanceAlphaTickState((decimal)tick.Price, tick.OrderSide);
            }

            return result;
        }
        catch (BinanceAlphaLocalRateLimitException)
        {
            return [];
        }
        catch (DefaultRestException ex)
        {
            ProcessRestException(ex);
            return [];
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed,
                new object[] { Type, "MarketData", symbol.Type }, ex);
        }

        return [];
    }

    /// <summary>
    /// Single-symbol ticker with a 15-second timeout linked to the optional token, used by
    /// RequestOrderBookSnapshot; returns null on any failure or empty data.
    /// </summary>
    private async Task<BinanceAlphaSpotTicker?> RequestTickerAsync(TradingSymbol symbol,
        CancellationToken? cancellationToken)
    {
        if (_restSocialClient?.IsDisposed ?? true)
            return null;

        try
        {
            var localData = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
            {
                { "symbol", symbol.Name }
            };
            var token = cancellationToken ?? CancellationToken.None;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCts.Token);
            var result = await _restSocialClient
                .SendPublicAsync<BinanceAlphaRestResponse<BinanceAlphaSpotTicker>>(
                    "/bapi/defi/v1/public/alpha-trade/ticker",
                    HttpMethod.Get, linkedCts.Token, localData).ConfigureAwait(false);

            IsBanned = false;

            if (result?.Data == null)
            {
                return null;
            }

            return result.Data;
        }
        catch (BinanceAlphaLocalRateLimitException)
        {
            return null;
        }
        catch (DefaultRestException ex)
        {
            ProcessRestException(ex);
            return null;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed,
                new object[] { Type, "MarketData", symbol.Type }, ex);
        }

        return null;
    }

    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
    }

    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
    }

    /// <summary>
    /// Delegates to the provider for the given type, which compares intervals by plain equality
    /// here.
    /// </summary>
    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame) =>
        this[type].KlineIntervalEquals(klineInterval, timeFrame);

    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame) =>
        klineInterval == timeFrame;

    /// <summary>
    /// Bumping the seed invalidates any pending ScheduleBanReset before the ban is cleared at once.
    /// </summary>
    internal void ResetRateLimitBanState()
    {
        Interlocked.Increment(ref _attemptIdSeed);
        IsBanned = false;
    }

    /// <summary>
    /// Error code -1003 is reported only on the change into the banned state, but the reset timer
    /// is rescheduled on every occurrence; other codes are reported without touching IsBanned.
    /// </summary>
    private void ProcessRestException(DefaultRestException exception)
    {
        if (exception.ApiException?.Code == -1003)
        {
            if (!IsBanned)
            {
                exception.ProcessException(Exchange.Type, SymbolType.Spot, null, null, null, null, null, out _);
                IsBanned = true;
            }

            ScheduleBanReset();
            return;
        }

        exception.ProcessException(Exchange.Type, SymbolType.Spot, null, null, null, null, null, out _);
    }

    /// <summary>
    /// Each call takes a new seed value and, after the block duration, clears IsBanned only if the
    /// seed has not changed since. Example: resets scheduled with seeds 5 then 6; the first timer
    /// reads 6 and does nothing, so the ban lasts a full block duration from the latest hit. A
    /// faulted delay leaves the ban in place.
    /// </summary>
    private void ScheduleBanReset()
    {
        var attemptId = Interlocked.Increment(ref _attemptIdSeed);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(BinanceAlphaRateLimiterCoordinator.ExchangeRateLimitBlockDuration)
                    .ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            if (attemptId == Volatile.Read(ref _attemptIdSeed))
                IsBanned = false;
        });
    }

    /// <summary>
    /// Each socket request gets a random id from a Random created per call.
    /// </summary>
    private BinanceAlphaSocketRequest CreateSocketRequest(string method, object[] parameters)
    {
        var random = new Random();
        return new BinanceAlphaSocketRequest(method, parameters, random.Next());
    }

    /// <summary>
    /// Forwards combined-socket status changes with the wrapper kept as sender.
    /// </summary>
    private void OnWebSocketStatusChanged(object? sender, ConnectionStatus status) =>
        _onSocketStatusChanged?.Invoke(sender, status);

    /// <summary>
    /// Builds an HttpClient over a SocketsHttpHandler that recycles pooled connections every 10
    /// minutes, allows 100 connections per server, decompresses all supported encodings, skips
    /// Expect: 100-continue and keeps no cookies. The proxy is read from Proxy at creation, so a
    /// proxy change applies from the next ConnectAsync. The handler is disposed together with the
    /// client.
    /// </summary>
    private BinanceAlphaRestService CreateRestClient()
    {
        try
        {
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10.0),
                MaxConnectionsPerServer = 100,
                Expect100ContinueTimeout = TimeSpan.Zero,
                AutomaticDecompression = DecompressionMethods.All,
                Proxy = Proxy?.ConvertToHTTPProxy(),
                CookieContainer = null
            };
            
            var httpClient = new HttpClient(handler, disposeHandler: true)
            {
                DefaultRequestHeaders = { ExpectContinue = false }
            };
            
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("RestSharp/107.3.0.0");
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json, text/json, text/x-json, text/javascript, application/xml, text/xml");

            // True when either a proxy or an injected handler is present.
            var useHandlerOverride = Proxy != null || _httpMessageHandler != null;
            return new BinanceAlphaRestService(httpClient, useHandlerOverride, null);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Deserializes a depth frame and passes the converted update to the symbol; a null payload or
    /// null conversion is dropped.
    /// </summary>
    private void ProcessOrderBookMessage(ReadOnlySpan<byte> data, TradingSymbol symbol, long receivedAt)
    {
        var localData =
            SpanJson.JsonSerializer.Generic.Utf8.Deserialize<BinanceAlphaSocketAggregatedMessage<
                BinanceAlphaSpotOrderBookMessage>>(ref data).Data;

        var update = localData is null ? null : localData.ToOrderBookUpdate(symbol);
        if (update is not null)
            symbol.OnOrderBookUpdate(update);
    }
}

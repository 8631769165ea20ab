/*
 * Supplies Binance spot market data: a REST client fetches server time, symbol lists, kline
 * history, recent trades and order book snapshots, and three lists of web sockets stream live
 * data. ConnectAsync builds the REST client, checks server time, loads symbols if none are loaded
 * yet, marks the provider Connected, starts a 20-second loop that refreshes the clock offset, and
 * opens listing sockets for pre-trading symbols. The subscribe methods must run after that,
 * because they return early unless Status is Connected. Socket messages are parsed from UTF-8 JSON
 * and pushed into the matching Symbol's tick, ticker or order book handlers. DisconnectAsync
 * undoes connect in reverse: it stops the loop, closes and disposes sockets, clears the lists and
 * disposes the REST client.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using Braroro;
using Braroro.Enums;
using Braroro.Utils;
using EnumsNET;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using RestSpotOrderBook = TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot.BinanceSpotOrderBook;
using Symbol = TradeApp.Models.TradingSystem.Symbol;

namespace TradeApp.TradingSystem.Exchanges.Binance.MarketData;

/// <summary>
/// Serves the spot symbol type; the indexer forwards other types to Exchange.MarketDataProvider.
/// Every read or change of the three socket lists happens under socketLocker. This includes the
/// listing callback, which reaches UnsubscribeListing from a socket's message path, so callers and
/// callbacks do not race on the lists.
/// </summary>
internal sealed class BinanceSpotMarketDataProvider : IMarketDataProvider, IAsyncDisposable
{
    // the list of existing sockets
    private readonly List<WatchlistWebSocketWrapper> watchlistSockets = new();
    /// <summary>
    /// One combined socket per symbol, matched through OwnerHash, which equals
    /// symbol.GetHashCode(). It carries that symbol's order book, trade and ticker streams, and its
    /// messages are routed by OnMessage.
    /// </summary>
    private readonly List<CombinedWebSocketWrapper> combinedWebSockets = new();
    /// <summary>
    /// One listing socket per pre-trading symbol, opened on a raw single-stream URL. It is torn
    /// down in UnsubscribeListing once the first trade for the symbol arrives.
    /// </summary>
    private readonly List<ListingWebSocketWrapper> listingSockets = new();

    /// <summary>
    /// Guards all three socket lists. Awaits cannot run inside a lock statement, so
    /// UnsubscribeAllAsync copies the lists under the lock and does its awaiting outside it.
    /// </summary>
    private readonly Lock socketLocker = new();

    /// <summary>
    /// May hold null even though its type is non-nullable, because the constructor stores an
    /// optional argument with the null-forgiving operator. CreateApiClient passes it on and treats
    /// a non-null handler as one of the two conditions for its third argument.
    /// </summary>
    private readonly HttpMessageHandler handler;

    /// <summary>
    /// Two stream endpoints. GetStreamUrl picks one by index, and each subscription path builds a
    /// fallback list from both, with the picked endpoint moved to the front.
    /// </summary>
    private readonly string[] endpoints =
        [BinanceConsts.Endpoint("wss://stream.binance.com:443"), BinanceConsts.Endpoint("wss://stream.binance.com:9443")];

    /// <summary>
    /// Passed as the threshold argument when watchlist and listing sockets connect; combined
    /// sockets pass 0 in that slot instead.
    /// </summary>
    private const int MarketDataThresholdTimeMs = 250;

    /// <summary>
    /// Replaced on every ConnectAsync and disposed on disconnect. Every REST method checks for null
    /// or IsDisposed first and returns an empty value, so calls made before connect or after
    /// disconnect do not throw.
    /// </summary>
    private BinanceRestService? restApiService;

    // operational status
    private ConnectionStatus status = ConnectionStatus.Disconnected;
    /// <summary>
    /// Backing field for IsBanned. ProcessRestException sets it on error code -1003, and every
    /// successful REST call in this class clears it again.
    /// </summary>
    private bool isBannedProp;

    // cancellation
    private CancellationTokenSource? keepAliveCts;
    /// <summary>
    /// The background loop started by StartKeepAliveTask, kept so the next start or a stop can
    /// cancel it and wait for it.
    /// </summary>
    private Task? keepAliveTask;
    /// <summary>
    /// Set after this provider has loaded symbols once, so later reconnects skip the symbol
    /// download unless the symbols manager reports a gRPC load instead.
    /// </summary>
    private bool symbolsLoadedOnce;

    // events
    public event EventHandler? OnConnect = null;
    public event EventHandler? OnDisconnect = null;
    public event EventHandler<ConnectionStatus>? OnStatusChanged = null;
    /// <summary>
    /// Raised only for combined sockets, since WebSocket_StatusChanged is attached only in
    /// SubscribePublicAsync.
    /// </summary>
    public event EventHandler<ConnectionStatus>? OnSocketStatusChanged = null;

    // property
    public IExchange Exchange { get; private set; }
    /// <summary>
    /// Receives round-trip and offset samples from GetServerTimeAsync; its OffsetMs converts local
    /// receive times to server time in the order book lag calculation.
    /// </summary>
    public ServerTimeSyncer TimeSyncer { get; } = new();
    /// <summary>
    /// The proxy applies only when the exchange's proxy type is All; otherwise REST and sockets
    /// connect directly.
    /// </summary>
    public ExchangeProxy? Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;
    public bool KlinesHasCloseState => true;
    public bool CacheSavingEnabled => true;
    public bool HasCombinedDepth => false;
    public string DefaultAsset => "USDT";
    public ExchangeCredential? Credential { get; set; }
    public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

    // status of the market data provider
    public ConnectionStatus Status
    {
        get => status;
        private set
        {
            // Setting the same value again does nothing, so OnStatusChanged fires only on real
            // transitions. For example, a second Disconnected in the connect failure paths raises
            // no event.
            if (value == status)
            {
                return;
            }

            status = value;
            OnStatusChanged?.Invoke(this, status);
        }
    }

    /// <summary>
    /// Collapses the detailed status into three states. Any value not listed, Disabled for example,
    /// reaches the default arm and throws InvalidOperationException.
    /// </summary>
    public ExchangeStatus ShortStatus => Status switch
    {
        ConnectionStatus.None or ConnectionStatus.Disconnected or ConnectionStatus.Disposed => ExchangeStatus.Disconnected,
        ConnectionStatus.Connected => ExchangeStatus.Connected,
        ConnectionStatus.Connecting or ConnectionStatus.Disconnecting or ConnectionStatus.Reconnecting => ExchangeStatus.InProgress,
        _ => throw new InvalidOperationException($"Unsupported connection status: {Status}")
    };

    public MarketDataProviderType Type { get; }
    /// <summary>
    /// Batch size for watchlist sockets. SubscribeWatchlist opens a new socket each time 50 stream
    /// names have been collected, and it reuses an existing socket only while its count plus the
    /// new names stays at or under 50.
    /// </summary>
    public int MaxSymbolSubscribedCount => 50;
    public bool IsBanned { get => isBannedProp; set => isBannedProp = value; }

    // get spot provider
    public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

    /// <summary>
    /// Credential starts as null. The handler is kept as given, null included, and the REST client
    /// is not created until ConnectAsync.
    /// </summary>
    public BinanceSpotMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler? handler = null)
    {
        Type = type;
        Exchange = exchange;
        Credential = null;
        this.handler = handler!;
    }

    // klines upper limit for a request
    public int KlinesCountLimit(KlineIntervalType interval) => 1000;

    // start day in source
    public int StartDayTimeframe(Symbol symbol) => 0;

    public long StartWeekTimeframe(Symbol symbol) => 345600; // 4 day


    #region Process Commands

    // connection
    public async Task<bool> ConnectAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // A Connected or Disabled provider is left untouched and reports false. Every other state,
        // Connecting and Disconnecting included, goes on with a fresh attempt.
        if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
        {
            return false;
        }

        Status = ConnectionStatus.Connecting;

        try
        {
            // create API client
            restApiService?.Dispose();
            // Any previous client is disposed before the replacement is built, so a reconnect
            // always sends through a newly created HttpClient, with the current proxy, from
            // CreateApiClient.
            restApiService = CreateApiClient();

            // check time sync (scale)
            var serverTimeMs = await GetServerTimeAsync().ConfigureAwait(false);
            // A null time means the request failed or the client was unusable. The attempt ends
            // with Disconnected before any symbol load or socket work.
            if (serverTimeMs is null)
            {
                Status = ConnectionStatus.Disconnected;
                return false;
            }

            // symbols do not exist yet
            if (!(TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc || symbolsLoadedOnce))
            {
                // Symbols are downloaded only when they came neither from gRPC nor from an earlier
                // connect of this provider; a failed download ends the attempt as Disconnected.
                if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false))
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }

                symbolsLoadedOnce = true;
            }

            // connect
            StatusConnected();

            // start checking connected web sockets
            await StartKeepAliveTask().ConfigureAwait(false);

            // Must follow StatusConnected(), because SubscribeListing returns early unless Status
            // is Connected. It opens one listing socket for each spot symbol still in PreTrading.
            SubscribeListing(Storage.GetSymbols(SymbolType.Spot, TradeStatus.PreTrading, true));

            // When the symbols manager itself is not Connected, a further symbol load runs through
            // this provider. If that fails the method returns false, but Status has already been
            // set to Connected.
            if (TradingCore.SymbolsManager.State != ConnectionStatus.Connected && 
                !await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false))
            {
                return false;
            }

            return true;
        }
        catch (DefaultRestException ex)
        {
            // REST failures are handed to the exception's own processing for this exchange and
            // spot type; every other exception is logged instead. Both paths end as Disconnected.
            ex.ProcessException(Exchange.Type, SymbolType.Spot);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType.Spot, exception: ex);
            Status = ConnectionStatus.Disconnected;
            return false;
        }
    }

    public async Task<bool> DisconnectAsync()
    {
        // Only Disconnected short-circuits, so a provider left in Disconnecting after a failed
        // attempt can run DisconnectAsync again.
        if (Status == ConnectionStatus.Disconnected)
        {
            return false; // already disconnected
        }

        // Order matters here. The keep-alive loop stops first, so no server-time request runs
        // against the REST client being disposed at the end. Sockets are closed before their lists
        // are cleared, so none is dropped while still open.
        Status = ConnectionStatus.Disconnecting;

        try
        {
            // stop background
            await StopKeepAliveTask().ConfigureAwait(false);

            // all sockets discon
            await UnsubscribeAllAsync().ConfigureAwait(false);

            // clear all sockets
            lock (socketLocker)
            {
                // The lists are emptied only after UnsubscribeAllAsync has disconnected and
                // disposed the copied wrappers.
                combinedWebSockets.Clear();
                watchlistSockets.Clear();
                listingSockets.Clear();
            }

            // api service
            restApiService?.Dispose();
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, SymbolType.Spot, 
                Type, exception: ex);
            // On failure StatusDisconnected is skipped, so Status stays at Disconnecting and
            // OnDisconnect is not raised.
            return false;
        }

        StatusDisconnected();

        return true;
    }

    // disconnect and dispose all sockets
    public async Task<bool> UnsubscribeAllAsync()
    {
        // Snapshots of the three lists are taken under the lock, so the awaited disconnects below
        // run without holding it.
        List<BaseWebSocketWrapper> combinedSockets;
        List<BaseWebSocketWrapper> watchlistSocketsCopy;
        List<BaseWebSocketWrapper> listingSocketsCopy;

        lock (socketLocker)
        {
            combinedSockets = new List<BaseWebSocketWrapper>(combinedWebSockets);
            watchlistSocketsCopy = new List<BaseWebSocketWrapper>(watchlistSockets);
            listingSocketsCopy = new List<BaseWebSocketWrapper>(listingSockets);
        }

        // All sockets are closed concurrently. Only the combined sockets also detach
        // WebSocket_StatusChanged, because only they had it attached. The lists themselves are not
        // changed here.
        await Task.WhenAll(combinedSockets.Select(socket => RestartSocketAsync(socket, true))
            .Concat(watchlistSocketsCopy.Select(socket => RestartSocketAsync(socket, false)))
            .Concat(listingSocketsCopy.Select(socket => RestartSocketAsync(socket, false)))
            .ToList()).ConfigureAwait(false);

        return false;
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal is a disconnect: status ends as Disconnected, not Disposed, and a provider that
        // is already Disconnected does nothing.
        await DisconnectAsync().ConfigureAwait(false);
    }

    // subscribe watchlist
    public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type, SymbolType.Spot);
            return;
        }

        // Collects up to 50 pending stream names, each paired with its symbol hash so the socket
        // wrapper can track which symbols it carries.
        var requestArgsList = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);

        var url = BinanceMarketDataProviderHelper.FormatSubscriptionEndPointUrl(GetStreamUrl());

        // fallback URLs — switched in order on connection failure
        var urlsFallback = new List<string>();
        foreach (var endpoint in endpoints)
        {
            urlsFallback.Add(BinanceMarketDataProviderHelper.FormatSubscriptionEndPointUrl(endpoint));
        }

        // Removing the picked URL and inserting it at index 0 keeps both endpoints without a
        // duplicate. For example, with index 1 picked, the list becomes the 9443 URL followed by
        // the 443 URL.
        urlsFallback.Remove(url);
        urlsFallback.Insert(0, url);

        var streamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Tickers), false);

        lock (socketLocker)
        {
            foreach (var symbol in symbols)
            {
                // The symbol hash is the key every socket wrapper uses for membership and
                // subscription checks in this class.
                var hash = symbol.GetHashCode();

                // Finds the socket that already knows this symbol. A symbol that socket reports as
                // subscribed is skipped, so repeated calls do not double-subscribe.
                var searchSocket = watchlistSockets.Find(x => x.Contains(hash));

                // already subscribed
                if (searchSocket != null && searchSocket.IsSubscribed(hash))
                {
                    continue;
                }

                // The stream argument is the lower-cased symbol name followed by the ticker stream
                // suffix.
                requestArgsList.Add(new WatchlistSocketSubscriptionArgs(hash, $"{symbol.Name.ToLower(CultureInfo.InvariantCulture)}{streamName}"));

                // A full batch opens its own socket at once. For example, 120 new symbols give two
                // sockets of 50 each, and the remaining 20 are handled after the loop.
                if (requestArgsList.Count != MaxSymbolSubscribedCount)
                {
                    continue;
                }

                // All names in the batch go out in one SUBSCRIBE request, sent when the new socket
                // connects.
                var request = CreateSocketRequest("SUBSCRIBE", requestArgsList.Select(x => (object)x.Args).ToArray());

                searchSocket = new WatchlistWebSocketWrapper();
                watchlistSockets.Add(searchSocket);

                searchSocket.Connect(urlsFallback, new[] { request }, requestArgsList.Select(x => x.SymbolHash),
                    Proxy, OnWatchlistTickersReceived, MarketDataThresholdTimeMs, null);

                requestArgsList.Clear();
            }

            // The leftover batch is placed on an existing connected or connecting socket that
            // still has room. For example, a socket with 35 subscriptions cannot take 20 more (55
            // > 50), so a new socket is opened.
            if (requestArgsList.Count > 0)
            {
                var request = CreateSocketRequest("SUBSCRIBE", requestArgsList.Select(x => (object)x.Args).ToArray());

                var searchSocket = watchlistSockets.Find(x =>
                    x.WebSocket != null &&
                    (x.WebSocket.Status == ConnectionStatus.Connected || x.WebSocket.Status == ConnectionStatus.Connecting) &&
                     x.SubscriptionsCount + requestArgsList.Count <= MaxSymbolSubscribedCount);

                if (searchSocket == null)
                {
                    searchSocket = new WatchlistWebSocketWrapper();
                    watchlistSockets.Add(searchSocket);

                    searchSocket.Connect(urlsFallback, new[] { request },
                        requestArgsList.Select(x => x.SymbolHash), Proxy, OnWatchlistTickersReceived, MarketDataThresholdTimeMs, null);
                }
                else
                {
                    foreach (var requestArgs in requestArgsList)
                    {
                        searchSocket.IsSubscribed(requestArgs.SymbolHash);
                    }

                    // The existing socket receives the leftover names as one more SUBSCRIBE
                    // request on its open connection.
                    searchSocket.Subscribe(request);
                }


                return;
            }
        }
    }

    // unsubscribe watchlist
    public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
    {
        lock (socketLocker)
        {
            var streamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Tickers), false);
            // Groups stream names by the socket that carries them, so each socket gets a single
            // UNSUBSCRIBE request.
            var unsubscribeData = new Dictionary<WatchlistWebSocketWrapper, List<string>>(watchlistSockets.Count);

            foreach (var symbol in symbols)
            {
                var hash = symbol.GetHashCode();

                // search among existing sockets
                foreach (var watchlistSocket in watchlistSockets)
                {
                    // there is no such socket, continue with another socket
                    if (!watchlistSocket.Contains(hash))
                    {
                        // The symbol is not on this socket, so the search goes on with the next
                        // one.
                        continue;
                    }

                    // packet already in the list for unsubscription from that socket
                    if (!watchlistSocket.IsUnsubscribed(hash))
                    {
                        // The first socket that contains the symbol ends the search whether or not
                        // anything is queued; when its wrapper reports false, the symbol is left
                        // out of the request.
                        break;
                    }

                    // The list for a socket is created the first time one of its symbols is
                    // queued.
                    if (!unsubscribeData.TryGetValue(watchlistSocket, out var value))
                    {
                        value = new List<string>(MaxSymbolSubscribedCount);
                        unsubscribeData.Add(watchlistSocket, value);
                    }

                    value.Add($"{symbol.Name.ToLower(CultureInfo.InvariantCulture)}{streamName}");
                    break;
                }
            }

            foreach (var pairData in unsubscribeData)
            {
                // One UNSUBSCRIBE per socket carries every name queued for it.
                var request = CreateSocketRequest("UNSUBSCRIBE", pairData.Value.ToArray());

                pairData.Key.Unsubscribe(request);

                // A socket that still has subscriptions stays open. One left with zero is
                // disconnected, removed from the list and disposed, in that order.
                if (pairData.Key.SubscriptionsCount != 0)
                {
                    continue;
                }

                pairData.Key.Disconnect();
                // Removing from watchlistSockets here is allowed, because the loop iterates the
                // grouping dictionary, not the list.
                watchlistSockets.Remove(pairData.Key);

                pairData.Key.Dispose();
            }
        }
    }

    public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // Records whether order book data was requested, so the order book can be started after
        // subscribing.
        var subscribeOrderbook = subscriptionParams.Type.HasAnyFlags(SubscriptionType.OrderBook);

        if (subscribeOrderbook)
        {
            // If this symbol's combined socket already carries the order book stream, the flag is
            // cleared, because that book was started by the earlier subscription.
            lock (socketLocker)
            {
                foreach (var socket in combinedWebSockets)
                {
                    if (socket.OwnerHash == symbol.GetHashCode() && socket.Contains(SubscriptionType.OrderBook))
                    {
                        subscribeOrderbook = false;
                        break;
                    }
                }
            }
        }

        // subscribe public data
        var result = await SubscribePublicAsync(symbol, subscriptionParams, (_, data, receivedAtMs) =>
        {
            // Every message from the symbol's combined socket goes through OnMessage, with the
            // symbol captured here, so the socket needs no symbol lookup.
            OnMessage(data, symbol, receivedAtMs);
        }).ConfigureAwait(false);

        // start orderbook processing
        if (subscribeOrderbook || !symbol.OrderBook.IsProcessing)
        {
            // Starts processing for a newly requested order book stream, and also whenever the
            // book is not processing at all, trade-only subscriptions included.
            symbol.OrderBook.StartProcess();
        }

        return result;
    }

    public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        // The streams are removed first; StopOrderbook then runs over the remaining combined
        // sockets under the lock with the requested types.
        var result = UnsubscribePublic(symbol, subscriptionParams);

        lock (socketLocker)
        {
            BaseRootMarketDataProvider.StopOrderbook(combinedWebSockets, symbol, subscriptionParams.Type);
        }

        return Task.FromResult(result);
    }

    // subscribe to listing
    public void SubscribeListing(List<Symbol> symbols)
    {
        if (Status != ConnectionStatus.Connected)
        {
            // Listing sockets require a connected provider; otherwise the attempt is only logged.
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Trades,
                Type, SymbolType.Spot);
            return;
        }

        // Listing sockets watch the trade stream, because the first trade shows that a pre-trading
        // symbol has opened.
        var streamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Trades), false);

        lock (socketLocker)
        {
            foreach (var symbol in symbols)
            {
                _ = BinanceMarketDataProviderHelper.FormatRawEndPointUrl(GetStreamUrl(), symbol.Name.ToLower(CultureInfo.InvariantCulture), streamName);

                var hash = symbol.GetHashCode();

                // A symbol that an existing listing socket reports as subscribed is skipped.
                var searchSocket = listingSockets.Find(x => x.Contains(hash));

                // already subscribed
                if (searchSocket != null && searchSocket.IsSubscribed(hash))
                {
                    continue;
                }

                var requestArgs = new WatchlistSocketSubscriptionArgs(hash, $"{symbol.Name.ToLower(CultureInfo.InvariantCulture)}{streamName}");
                // Each listing socket gets a one-item SUBSCRIBE request for its own trade stream.
                var request = CreateSocketRequest("SUBSCRIBE", [requestArgs.Args]);

                // Unlike the watchlist, each listing symbol gets its own socket on a raw endpoint
                // URL that already names the stream.
                searchSocket = new ListingWebSocketWrapper();
                listingSockets.Add(searchSocket);

                // The main URL and its fallbacks are built per symbol, because the raw URL embeds
                // the symbol name and stream suffix.
                var url = BinanceMarketDataProviderHelper.FormatRawEndPointUrl(GetStreamUrl(), symbol.Name.ToLower(CultureInfo.InvariantCulture), streamName);

                var urlsFallback = new List<string>();
                foreach (var endpoint in endpoints)
                {
                    urlsFallback.Add(BinanceMarketDataProviderHelper.FormatRawEndPointUrl(endpoint, symbol.Name.ToLower(CultureInfo.InvariantCulture), streamName));
                }
                urlsFallback.Remove(url);
                urlsFallback.Insert(0, url);

                // The socket is registered for the single symbol hash, and its messages go to
                // OnListingReceived.
                searchSocket.Connect(urlsFallback, new[] { request },
                    new List<int> { hash }, Proxy, OnListingReceived, MarketDataThresholdTimeMs, null);
            }
        }
    }

    // unsubscribe from listing
    public void UnsubscribeListing(Symbol symbol)
    {
        lock (socketLocker)
        {
            var streamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(SubscriptionType.Trades), false);
            var hash = symbol.GetHashCode();

            var searchSocket = listingSockets.Find(item => item.Contains(hash));
            // Nothing happens when no listing socket knows the symbol or its wrapper reports
            // false, so a second call for the same symbol does nothing.
            if (searchSocket == null || !searchSocket.IsUnsubscribed(hash))
            {
                return;
            }

            var request = CreateSocketRequest("UNSUBSCRIBE", [$"{symbol.Name.ToLower(CultureInfo.InvariantCulture)}{streamName}"]);

            // Unsubscribe, disconnect, remove and dispose run in that order, so the socket leaves
            // the list only after it is closed.
            searchSocket.Unsubscribe(request);

            searchSocket.Disconnect();
            listingSockets.Remove(searchSocket);

            searchSocket.Dispose();
        }
    }

    // request OrderBook snapshot
    public async Task<bool> RequestOrderBookSnapshot(Symbol symbol)
    {
        // While a ban is recorded no snapshot is requested, so the exchange is not hit again
        // before a successful call clears the ban.
        if (IsBanned)
        {
            return false;
        }

        var orderBook = await RequestOrderBookSnapshotAsync(symbol).ConfigureAwait(false);
        if (orderBook != null)
        {
            // The snapshot is converted and forced into the symbol before processing starts, so
            // buffered stream updates have a base to apply to.
            var update = BinanceOrderBookMapper.ToOrderBookUpdate(orderBook, symbol);
            symbol.OnForceOrderBookUpdate(update);
            symbol.OrderBook.StartProcess();
            return true;
        }

        return false;
    }

    // re-subscribe to OrderBook
    public async Task<bool> ResubscribeOrderBookAsync(SymbolType type)
    {
        // The symbol type is not used; every combined socket's symbol is asked for a fresh
        // snapshot.
        return await UpdateSocketsAsync().ConfigureAwait(false);
    }

    public async Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
    {
        // The symbol is not used either; like the overload above, this refreshes every symbol with
        // a combined socket.
        return await UpdateSocketsAsync().ConfigureAwait(false);
    }

    // get DomDepth info
    public List<DomDepthInfo> GetDomDepthInfos(SymbolType type)
    {
        var result = new List<DomDepthInfo>();

        // One entry for each BinanceDomDepthType value, holding the value as an int.
        foreach (var depthType in Enum.GetValues<BinanceDomDepthType>())
        {
            result.Add(new DomDepthInfo((int)depthType));
        }

        return result;
    }

    // get DomDepth description
    public List<string> GetDomDepthDescriptions(SymbolType type)
    {
        var result = new List<string>();

        foreach (var depthType in Enum.GetValues<BinanceDomDepthType>())
        {
            // Walks the same enum values as GetDomDepthInfos, so descriptions line up with those
            // entries by index.
            result.Add(depthType.GetDescription()!);
        }

        return result;
    }

    // get DomDepth used
    public DomDepthInfo? GetDomDepthInfo(Symbol symbol)
    {
        // The symbol's DOM settings are read from the Binance DOM config and cast to the
        // by-symbol-type settings; the depth info used for snapshot limits comes from there.
        var config = (DOMExchangeBySymbolTypeConfig)TradingCore.ExchangeStorage
            .GetDOMConfig(ExchangeType.Binance)
            .GetSymbolTypeSettings(symbol);

        return config.DepthUpdateInfo;
    }

    // request Klines (history)
    public async Task<KlineData?> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
    {
        // The interval value is treated as seconds below. Values under 60 return an empty list
        // that still carries the interval.
        if ((int)intervalType < 60)
        {
            return new KlineData { Klines = [], IntervalType = intervalType };
        }

        // A recorded ban, or a symbol that is not Trading, returns a bare KlineData without klines
        // or interval set.
        if (IsBanned || symbol.Status != TradeStatus.Trading)
        {
            return new KlineData();
        }

        cancellationToken ??= CancellationToken.None;

        cancellationToken.Value.ThrowIfCancellationRequested();

        // Milliseconds covered by one page of 1000 candles. For example, an interval value of 60
        // gives 60 × 1000 × 1000 = 60,000,000 ms per request.
        var klineDuraion = (long)(int)intervalType * (this as IMarketDataProvider).KlinesCountLimit(intervalType) * 1000L;
        // Pages needed, rounded up. For example, a range of 150,000,000 ms over 60,000,000 ms
        // pages gives 2.5, so 3 requests. An empty or reversed range gives 0 or less and an empty
        // result.
        var requestCount = (int)Math.Ceiling((decimal)(end - start) / klineDuraion);
        if (requestCount <= 0)
        {
            return new KlineData { Klines = [], IntervalType = intervalType };
        }

        var tasks = new TaskCompletionSource<BinanceKlineData?>[requestCount];
        for (var taskIndex = 0; taskIndex < requestCount; taskIndex++)
        {
            // One completion source per page. Asynchronous continuations keep the awaiting loop
            // below from running inline on the background thread that sets the result.
            tasks[taskIndex] = new TaskCompletionSource<BinanceKlineData?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        var klineDataList = new BinanceKlineData();

        var retriesCount = 10;

        // Indexed by page, so the final list is built in time order however the requests finish.
        var completedDatas = new BinanceKlineData?[requestCount];

        for (var taskIndex = 0; taskIndex < requestCount; taskIndex++)
        {
            // A copy of the index for the lambda, so each background request completes its own
            // slot.
            var requestIndex = taskIndex;
            // Page i spans start + i × duration up to the next boundary, clipped to end. With the
            // numbers above, the third page runs from start + 120,000,000 to end.
            var startTime = start + klineDuraion * requestIndex;
            var endTime = Math.Min(end, startTime + klineDuraion);
            // Fire-and-forget; each path below completes its source, with a result, with null or
            // as canceled, so the awaiting loop cannot hang.
            _ = Task.Run(async () =>
            {
                try
                {
                    var result = await RequestKlinesAsync(symbol, intervalType, startTime, endTime, cancellationToken).ConfigureAwait(false);
                    tasks[requestIndex].TrySetResult(result);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation that did not come from the caller's token becomes a null
                    // result, which the retry loop below then handles; only caller cancellation
                    // cancels the page.
                    if (!cancellationToken.Value.IsCancellationRequested)
                    {
                        tasks[requestIndex].TrySetResult(null);
                    }
                    else
                    {
                        tasks[requestIndex].TrySetCanceled(cancellationToken.Value);
                    }
                }
                catch
                {
                    // Any other failure, an InvalidSymbolStatusException from RequestKlinesAsync
                    // included, becomes null here, so only a retry can raise that exception to the
                    // catch below.
                    tasks[requestIndex].TrySetResult(null);
                }
            });
        }

        try
        {
            // Pages are awaited newest first, so the update callback receives the most recent
            // candles before older ones.
            for (var klineIndex = requestCount - 1; klineIndex >= 0; klineIndex--)
            {
                cancellationToken.Value.ThrowIfCancellationRequested();

                var klineData = await tasks[klineIndex].Task.ConfigureAwait(false);

                // retry the failed request
                for (var retriesIndex = 0; klineData == null && retriesIndex < retriesCount && !IsBanned; retriesIndex++)
                {
                    // Retries stop early when the caller cancels or when a ban gets recorded.
                    cancellationToken.Value.ThrowIfCancellationRequested();

                    // Back-off grows linearly, from 100 ms up to 1000 ms on the tenth retry, about
                    // 5.5 seconds over all ten.
                    await Task.Delay(100 * (retriesIndex + 1), cancellationToken.Value).ConfigureAwait(false);

                    // Page bounds are recomputed with the same formula as the first request.
                    var startTime = start + klineDuraion * klineIndex;
                    var endTime = Math.Min(end, startTime + klineDuraion);

                    klineData = await RequestKlinesAsync(symbol, intervalType, startTime, endTime, cancellationToken).ConfigureAwait(false);
                }

                var list = klineData?.KlineData;
                if (list == null)
                {
                    // A page still null after the retries is left out, so the result can have a
                    // gap.
                    continue;
                }

                completedDatas[klineIndex] = klineData;

                // Update ui
                if (asyncUpdateKlines != null)
                {
                    // Only this page is copied into a fresh container, so the callback sees just
                    // the new candles.
                    var binanceData = new BinanceKlineData();
                    binanceData.KlineData.AddRange(list);

                    var data = BinanceKlineMapper.ToKlines(binanceData);
                    data.IntervalType = intervalType;
                    asyncUpdateKlines(data.Klines.ToArray(), false);
                }
            }
        }
        catch (InvalidSymbolStatusException)
        {
            // A symbol reported invalid on retry returns empty data. The finally block still runs
            // first, but its merged list is not used by this return.
            return new KlineData();
        }
        catch (OperationCanceledException)
        {
            // Request cancelled, return empty data to stop pagination
            return new KlineData();
        }
        catch (Exception ex)
        {
            // Other failures are only logged; execution falls through and returns whatever pages
            // completed.
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, ex);
        }
        finally
        {
            // get klines
            for (var taskIndex = 0; taskIndex < requestCount; taskIndex++)
            {
                var klines = completedDatas[taskIndex];
                if (klines != null)
                {
                    klineDataList.KlineData.AddRange(klines.KlineData);
                }
            }
        }

        // The merged exchange data becomes the app's kline type, tagged with the requested
        // interval.
        var klineDatas = BinanceKlineMapper.ToKlines(klineDataList);
        klineDatas.IntervalType = intervalType;

        return klineDatas;
    }

    // load recent ticks
    public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
    {
        // Without a live REST client there is no request, only an empty array.
        if (restApiService is null || restApiService.IsDisposed)
        {
            return [];
        }

        cancellationToken ??= CancellationToken.None;

        // Asks for the latest 1000 aggregated trades of the symbol.
        var parameters = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
        {
            { "symbol", symbol.Name },
            { "limit", 1000 }
        };

        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // The request ends at 15 seconds or at caller cancellation, whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.Value, cancellationTokenSource.Token);

        try
        {
            var trades = await restApiService.SendPublicAsync<BinanceSpotTrade[]>("/api/v3/aggTrades",
                HttpMethod.Get, cts.Token, parameters).ConfigureAwait(false);

            // Reset ban
            IsBanned = false;
            // Each aggregated trade becomes one tick, in the order received.
            var ticks = new Tick[trades.Length];

            for (var i = 0; i < trades.Length; i++)
            {
                ticks[i] = BinanceTradeMapper.ToTick(trades[i], symbol);
            }

            return ticks;
        }
        catch (DefaultRestException ex)
        {
            // REST errors go through ban handling; this path and the general one both return an
            // empty array.
            ProcessRestException(ex);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type, exception: ex);
        }

        return [];
    }

    // create OrderBook depth
    public OrderBook CreateOrderBook(Symbol symbol)
    {
        return new BinanceSpotOrderBook(symbol);
    }

    public async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource? cancellationTokenSource = null)
    {
        // No request is made without a live REST client.
        if (restApiService is null || restApiService.IsDisposed)
        {
            return [];
        }

        try
        {
            // Maximum wait time: 120 sec
            using var requestTokenSource = (cancellationTokenSource == null) ? new CancellationTokenSource() :
                CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
            // The symbol request is capped at 120 seconds and also follows the caller's source
            // when one is given.
            requestTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

            var exchangeInfo = await restApiService.SendPublicAsync<BinanceSpotExchangeInfo>("/api/v3/exchangeInfo",
                HttpMethod.Get, requestTokenSource.Token).ConfigureAwait(false);

            // parse
            var symbols = BinanceSymbolMapper.ToSymbols(exchangeInfo, Exchange);
            // Every parsed symbol is bound to this provider before being returned.
            symbols.ForEach(x => x.Initialize(this));

            return symbols;
        }
        catch (DefaultRestException ex)
        {
            // A restricted-location error is handled by the helper; any other REST error goes
            // through the exception's own processing. Both are then logged.
            if (!BinanceMarketDataProviderHelper.ProcessRestrictedLocationException(Exchange, ex))
            {
                ex.ProcessException(Exchange.Type, SymbolType.Spot, null, null, null, null, null, out _);
            }

            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType.Spot, "MarketData", exception: ex);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType.Spot, "MarketData", exception: ex);
        }

        return [];
    }

    // get server time Unix Epoch [ms]
    public async Task<long?> GetServerTimeAsync()
    {
        if (restApiService is null || restApiService.IsDisposed)
        {
            return null;
        }

        // The time request is limited to 15 seconds.
        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

        try
        {
            // Local time is read just before sending and just after receiving, to bracket the
            // round trip.
            var requestSentMs = TradingCore.GetFastUnixTimeMs();
            var serverTime = await restApiService.SendPublicAsync<BinanceServerTime>("/api/v3/time",
                HttpMethod.Get, cancellationTokenSource.Token).ConfigureAwait(false);
            var responseReceivedMs = TradingCore.GetFastUnixTimeMs();

            // The exchange time is converted to Unix milliseconds, the unit that both the offset
            // and the return value use.
            var serverTimeMs = new DateTimeOffset(serverTime.ServerTime).ToUnixTimeMilliseconds();

            // estimate the clock offset from the middle of the request round trip
            var roundTripMs = responseReceivedMs - requestSentMs;
            // A negative round trip means the local clock stepped backwards. The server time is
            // returned without adding a sample.
            if (roundTripMs < 0)
            {
                return serverTimeMs;
            }

            // Offset from the midpoint of the trip. For example, sent at 1000, received at 1200
            // and server at 1150: the midpoint is 1100, so the offset is +50 ms.
            var offsetMs = serverTimeMs - (requestSentMs + roundTripMs / 2);
            // slow round trips give an inaccurate offset
            if (roundTripMs <= 500)
            {
                // Only trips of 500 ms or less feed TimeSyncer; slower ones still return the
                // server time.
                TimeSyncer.AddSample(roundTripMs, offsetMs);
            }

            return serverTimeMs;
        }
        catch (DefaultRestException ex)
        {
            if (!BinanceMarketDataProviderHelper.ProcessRestrictedLocationException(Exchange, ex))
            {
                ex.ProcessException(Exchange.Type, SymbolType.Spot, null, null, null, null, null, out _);
            }
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeServerTimeFailed, Exchange.Type, SymbolType.Spot, "Market", exception: ex);
        }

        return null;
    }

    // save DB (historical data, so do nothing)
    void IMarketDataProvider.SaveToDB(ExchangeDBContext context)
    {
    }

    // load DB (historical data, so do nothing)
    void IMarketDataProvider.LoadFromDB(ExchangeDBContext context)
    {
    }

    #endregion

    #region Utils

    // Handles stream URL changes
    private string GetStreamUrl()
    {
        var index = BinanceLifecycle.StreamUrlIndex;
        // Any index outside 0..1 falls back to 0, keeping the lookup inside the two-element
        // endpoints array.
        if (index is < 0 or > 1)
        {
            index = 0;
        }

        return endpoints[index];
    }

    /// <summary>
    /// Kline Interval判定
    /// </summary>
    /// <param name="type">Symbol type</param>
    /// <param name="klineInterval">判定する値</param>
    /// <param name="timeFrame">時間足</param>
    /// <returns>klineInterval(判定される値)がtimeFrame(時間足)と等しいとき,true</returns>
    public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        // Forwards to the provider that the indexer returns for the given symbol type.
        return this[type].KlineIntervalEquals(klineInterval, timeFrame);
    }

    /// <summary>
    /// Kline Interval判定
    /// </summary>
    /// <param name="klineInterval">判定する値</param>
    /// <param name="timeFrame">時間足</param>
    /// <returns>klineInterval(判定される値)がtimeFrame(時間足)と等しいとき,true</returns>
    public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
    {
        // Intervals match only on exact equality; there is no mapping between related intervals.
        return klineInterval == timeFrame;
    }

    // remove listed symbols
    public void RemoveSymbols(List<Symbol> removeList)
    {
        // Reads the storage's symbols, then removes each one whose ServerHashCode matches any
        // entry in removeList.
        var symbols = Storage.GetSymbols(false);

        for (var i = 0; i < symbols.Length; i++)
        {
            if (removeList.Exists(x => x.ServerHashCode.Equals(symbols[i].ServerHashCode)))
            {
                Storage.Remove(symbols[i]);
            }
        }
    }

    // add listing, except the ones that are listed
    public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
    {
        // Spot entries are counted first so the array can be sized exactly; a list with no spot
        // symbols leaves storage untouched.
        var spotCount = 0;
        foreach (var symbol in addList)
        {
            if (symbol.Type == SymbolType.Spot)
            {
                spotCount++;
            }
        }

        if (spotCount == 0)
        {
            return;
        }

        var symbolsToAdd = new Symbol[spotCount];
        var spotIndex = 0;

        for (var i = 0; i < addList.Count; i++)
        {
            var info = addList[i];

            if (info.Type != SymbolType.Spot)
            {
                continue;
            }

            // A new symbol is built for each spot entry, filled from the source through Map and
            // bound to this provider before it is stored.
            var symbol = new Symbol(info.Name, Exchange.Type, info.Type);
            info.Map(symbol);

            symbol.Initialize(this);
            symbolsToAdd[spotIndex++] = symbol;
        }

        // All new spot symbols go to storage in one call, with the caller's insert mode.
        Storage.AddRange(symbolsToAdd, SymbolType.Spot, insertMode);
    }

    // create REST API client
    private BinanceRestService CreateApiClient()
    {
        try
        {
            // The third argument is true when either a proxy or a custom handler is in use.
            return new BinanceRestService(
                HttpUtility.Create(handler, Proxy), 
                SymbolType.Spot, 
                Proxy != null || handler != null);
        }
        catch
        {
            throw;
        }
    }

    // deserialize trade
    private static void OnTradesReceived(ReadOnlySpan<byte> data, Symbol symbol)
    {
        // Parses the combined-stream envelope and takes its Data payload; a missing payload
        // produces no tick.
        var data2 = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketAggregatedMessage<BinanceTradeMessage>>(ref data).Data;

        var tick = data2 != null ? BinanceTradeMapper.ToTick(data2, symbol) : (Tick?)null;

        if (tick != null)
        {
            symbol.OnTickUpdate(tick.Value);
        }
    }

    // deserialize tickers data
    private static void OnTickersReceived(ReadOnlySpan<byte> data, Symbol symbol)
    {
        // Same envelope as trades, with a ticker payload; nothing reaches the symbol when Data is
        // null.
        var data2 = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketAggregatedMessage<BinanceTickerMessage>>(ref data).Data;

        var tickers = data2 != null ? BinanceTradeMapper.ToTicker(data2, symbol) : (Ticker?)null;

        if (tickers != null)
        {
            symbol.OnTickersUpdate(tickers.Value);
        }
    }

    // deserialize watchlist tickers data
    private void OnWatchlistTickersReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        // Messages that begin with the subscription reply prefix are replies to SUBSCRIBE, not
        // market data, and are dropped.
        if (data.Slice(0, BinanceConsts.SubscriptionMessage.Length).SequenceEqual(BinanceConsts.SubscriptionMessage))
        {
            return;
        }

        var message = JsonSerializer.Generic.Utf8.Deserialize<BinanceSocketAggregatedMessage<BinanceTickerMessage>>(ref data);
        if (message?.Data != null)
        {
            // A watchlist socket carries many symbols, so the symbol is resolved from the message
            // through the exchange instead of being captured.
            var ticker = BinanceTradeMapper.ToTicker(message.Data, Exchange, SymbolType.Spot);
            if (ticker.HasValue)
            {
                ticker.Value.Symbol.OnTickersUpdate(ticker.Value);
            }
        }
    }

    // deserialize OrderBook update and measure market data lag
    private void OnOrderBookReceived(ReadOnlySpan<byte> data, Symbol symbol, long receivedAtMs)
    {
        // Parses the order book envelope; a missing payload or failed mapping ends processing
        // before anything is applied.
        var orderBook = JsonSerializer.Generic.Utf8
            .Deserialize<BinanceSocketAggregatedMessage<BinanceSpotOrderBookMessage>>(ref data).Data;

        var update = orderBook != null ? BinanceOrderBookMapper.ToOrderBookUpdate(orderBook, symbol) : null;

        if (update == null)
        {
            return;
        }

        // The update is applied before any lag measurement, so the ping settings cannot delay book
        // data.
        symbol.OnOrderBookUpdate(update);

        // Skip measurement and throttling when ping display is off
        if (!ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
        {
            return;
        }

        // lag between the receive time on the server clock and the event time
        var lagMs = receivedAtMs + TimeSyncer.OffsetMs - orderBook!.Timestamp;
        // Lag is the receive time shifted to server time minus the event time. For example,
        // received at 10,000 with offset +50 gives 10,050; an event stamped 10,020 gives 30 ms.
        // Zero or negative lags are dropped.
        if (lagMs <= 0)
        {
            return;
        }

        // Samples are recorded whether or not the symbol has finished warming up.
        PingHandler.AddMarketSample(symbol, lagMs);

        // Once warmed up, the market ping is sent at most once per 300 ms of receive time for each
        // symbol.
        if (symbol.IsPingWarmedUp)
        {
            // update the ping display at most every 300 ms
            if (receivedAtMs - symbol.LastPingUIUpdate >= 300)
            {
                TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                symbol.LastPingUIUpdate = receivedAtMs;
            }
        }
        else if (receivedAtMs - symbol.LastPingUIUpdate >= 5000)
        {
            // Warm-up starts on the first positive sample, when LastPingUIUpdate is 0 and gets
            // stamped. A sample at least 5000 ms later marks it warmed; for example, stamped at
            // 1,000,000, it is warmed from 1,005,000.
            if (symbol.LastPingUIUpdate == 0)
            {
                symbol.LastPingUIUpdate = receivedAtMs;
            }
            else
            {
                symbol.IsPingWarmedUp = true;
            }
        }
    }

    // on message
    private void OnMessage(ReadOnlySpan<byte> data, Symbol symbol, long receivedAtMs)
    {
        try
        {
            // The stream name is read from the raw bytes, so each message is parsed only by the
            // handler its suffix selects; an unknown suffix is ignored.
            var pair = BinanceMarketDataProviderHelper.ExtractStreamValue(data);

            if (pair.EndsWith(BinanceConsts.OrderBookUrlBytes))
            {
                OnOrderBookReceived(data, symbol, receivedAtMs);
            }
            else if (pair.EndsWith(BinanceConsts.TradeUrlBytes))
            {
                OnTradesReceived(data, symbol);
            }
            else if (pair.EndsWith(BinanceConsts.TickerUrlBytes) || pair.EndsWith(BinanceConsts.BookTickerUrlBytes))
            {
                OnTickersReceived(data, symbol);
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged with the raw payload decoded as UTF-8, so a bad message does
            // not propagate into the socket's receive path.
            ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(data), exception: ex);
        }
    }

    // process direct event
    private void OnListingReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> data, long receivedAtMs)
    {
        // Subscription replies are dropped in the same way as on watchlist sockets.
        if (data.Slice(0, BinanceConsts.SubscriptionMessage.Length).SequenceEqual(BinanceConsts.SubscriptionMessage))
        {
            return;
        }

        // The raw-stream endpoint sends the bare trade object without an envelope, so it is parsed
        // directly.
        var message = JsonSerializer.Generic.Utf8.Deserialize<BinanceTradeMessage>(ref data);
        if (message != null)
        {
            // A trade for a symbol no longer stored as spot is ignored.
            var symbol = Exchange.SymbolStorage[message.Symbol, SymbolType.Spot];

            if (symbol != null)
            {
                // The listing socket is closed first, so further trades are not processed as new
                // listings.
                UnsubscribeListing(symbol);

                // A copy marked Trading replaces the stored symbol in Modify mode, so storage sees
                // a changed symbol.
                var newSymbol = new Symbol(symbol.Name, symbol.Exchange, symbol.Type);
                symbol.Map(newSymbol);
                newSymbol.Status = TradeStatus.Trading;

                Storage.AddRange(new[] { newSymbol }, SymbolType.Spot, SymbolsStorageInsertMode.Modify);
            }
        }
    }

    // connect message
    private void StatusConnected()
    {
        // The status event fires through the setter first, then OnConnect.
        Status = ConnectionStatus.Connected;
        OnConnect?.Invoke(this, EventArgs.Empty);
    }

    // disconnect message
    private void StatusDisconnected()
    {
        // As with connect, the status event comes first, then OnDisconnect.
        Status = ConnectionStatus.Disconnected;
        OnDisconnect?.Invoke(this, EventArgs.Empty);
    }

    // subscribe Public API
    private Task<bool> SubscribePublicAsync(Symbol symbol, SubscriptionParams subscriptionParams, ExchangeWebSocket.OnMessageReceivedEventHandler messageReceivedEvent)
    {
        // Subscriptions need a connected provider; otherwise the attempt is logged and false is
        // returned.
        if (Status != ConnectionStatus.Connected)
        {
            ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, subscriptionParams.Type, Type, SymbolType.Spot);
            return Task.FromResult(false);
        }

        var isNewSocket = false;
        var requests = new List<ISocketRequest>();

        lock (socketLocker)
        {
            // One combined socket per symbol; the first subscription creates it and attaches the
            // status forwarder.
            var searchSocket = combinedWebSockets.Find(item => item.OwnerHash == symbol.GetHashCode());
            if (searchSocket == null)
            {
                searchSocket = new CombinedWebSocketWrapper(symbol.GetHashCode());
                searchSocket.StatusChanged += WebSocket_StatusChanged;

                isNewSocket = true;
                combinedWebSockets.Add(searchSocket);
            }

            // Each requested flag is handled on its own, and streams the socket already has are
            // skipped, so repeated requests add nothing.
            foreach (var subscriptionType in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
            {
                // socket is already subscribed
                if (searchSocket.IsSubscribed(subscriptionType))
                {
                    continue;
                }

                var streamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(subscriptionType), false);

                var url = symbol.Name.ToLower(CultureInfo.InvariantCulture) + streamName;

                // Each stream gets its own one-item SUBSCRIBE request.
                var request = CreateSocketRequest("SUBSCRIBE", [url]);

                requests.Add(request);
            }

            // The URL list is built on every call, but only a new socket uses it.
            var mainUrl = BinanceMarketDataProviderHelper.FormatSubscriptionEndPointUrl(GetStreamUrl());

            var urlsFallback = new List<string>();
            foreach (var endpoint in endpoints)
            {
                urlsFallback.Add(BinanceMarketDataProviderHelper.FormatSubscriptionEndPointUrl(endpoint));
            }
            urlsFallback.Remove(mainUrl);
            urlsFallback.Insert(0, mainUrl);

            if (isNewSocket)
            {
                // A new socket connects and sends every collected request; an existing one sends
                // them on its open connection.
                searchSocket.Connect(urlsFallback, requests, Proxy, messageReceivedEvent, 0, null);
            }
            else
            {
                searchSocket.Subscribe(requests);
            }
        }

        // True means the requests were handed to the socket wrapper, not that the exchange
        // confirmed them.
        return Task.FromResult(true);
    }

    // unsubscribe public data
    private bool UnsubscribePublic(Symbol symbol, SubscriptionParams subscriptionParams)
    {
        lock (socketLocker)
        {
            // find socket with needed session
            var searchSession = combinedWebSockets.Find(item => item.OwnerHash == symbol.GetHashCode());
            if (searchSession == null)
            {
                // No combined socket for the symbol means nothing to remove; this is logged and
                // false is returned.
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, subscriptionParams.Type);
                return false;
            }

            // search subscription
            foreach (var subscriptionType in EnumExtension.GetUniqueFlags(subscriptionParams.Type))
            {
                // Only streams that the wrapper agrees to drop get an UNSUBSCRIBE request; others
                // are skipped.
                if (!searchSession.IsUnsubscribed(subscriptionType))
                {
                    continue;
                }

                var streamName = BinanceMarketDataProviderHelper.GetSubscriptionStreamName(new SubscriptionParams(subscriptionType), false);

                var url = symbol.Name.ToLower(CultureInfo.InvariantCulture) + streamName;

                var request = CreateSocketRequest("UNSUBSCRIBE", [url]);

                searchSession.Unsubscribe(request);
            }

            // if nothing is subscribed, close api session
            if (searchSession.HasSubscription)
            {
                // The socket stays open while any stream is left.
                return true;
            }

            // The forwarder is detached before disconnecting, so OnSocketStatusChanged gets no
            // events from this socket during and after teardown.
            searchSession.StatusChanged -= WebSocket_StatusChanged;

            searchSession.Disconnect();

            searchSession.Dispose();
            // The socket is disposed and removed while the lock is still held, so no subscriber
            // can find it in between.
            combinedWebSockets.Remove(searchSession);
        }

        return true;
    }

    // request OrderBook
    private async Task<RestSpotOrderBook?> RequestOrderBookSnapshotAsync(Symbol symbol)
    {
        if (restApiService is null || restApiService.IsDisposed)
        {
            return null;
        }

        try
        {
            // The depth setting for the symbol's type decides how many levels to request.
            var depthInfo = GetDomDepthInfo(symbol);

            // The FiveHundred depth type asks for 500 levels and every other type asks for 1000.
            var limit = depthInfo!.DepthType == (int)BinanceDomDepthType.FiveHundred ? 500 : 1000;
            var parameters = new Dictionary<string, object>(2, StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "limit", limit }
            };

            // The snapshot request is limited to 15 seconds.
            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await restApiService.SendPublicAsync<RestSpotOrderBook>("/api/v3/depth",
                HttpMethod.Get, cancellationTokenSource.Token, parameters).ConfigureAwait(false);
            // A successful response clears any recorded ban.
            IsBanned = false;

            return response;
        }
        catch (DefaultRestException ex)
        {
            ProcessRestException(ex);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadOrderBookFailed, Type, SymbolType.Spot, "MarketData", exception: ex);
        }

        return null;
    }

    // request Klines page
    private async Task<BinanceKlineData?> RequestKlinesAsync(Symbol symbol, KlineIntervalType intervalType, long start, long end,
        CancellationToken? cancellationToken)
    {
        if (restApiService is null || restApiService.IsDisposed)
        {
            return null;
        }

        try
        {
            // The interval is converted to the exchange's enum and its serialized member value;
            // limit is 1000.
            var parameters = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "symbol", symbol.Name },
                { "interval", BinanceEnumConverters.ConvertToKlineIntervalType(intervalType).GetEnumMemberValue() },
                { "limit", KlinesCountLimit(intervalType) }
            };

            // A zero start or end is left out of the query, not sent as 0.
            if (start != 0)
            {
                parameters.Add("startTime", start);
            }

            if (end != 0)
            {
                parameters.Add("endTime", end);
            }

            using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The request ends at 15 seconds or on the caller's token, whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken ?? CancellationToken.None, cancellationTokenSource.Token);

            var klines = await restApiService.SendPublicAsync<BinanceKlineData>("/api/v3/klines",
                HttpMethod.Get, cts.Token, parameters).ConfigureAwait(false);

            // Reset ban
            IsBanned = false;

            return klines;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and timeout both give null, so the caller tells them apart by checking
            // its own token.
            return null;
        }
        catch (DefaultRestException ex)
        {
            // invalid symbol
            if (ex.ApiException != null && ex.ApiException.Code == -1122)
            {
                // Error -1122 turns into InvalidSymbolStatusException, which RequestKlines turns
                // into empty data.
                throw new InvalidSymbolStatusException();
            }

            ProcessRestException(ex);
            return null;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType.Spot, "MarketData", exception: ex);
        }

        return null;
    }

    // process Rest error
    private void ProcessRestException(DefaultRestException ex)
    {
        // handle non-trade transaction ban
        if (ex.ApiException?.Code == -1003)
        {
            // Error -1003 is processed only on its first occurrence. Repeats are silent until a
            // successful call clears IsBanned.
            if (!IsBanned)
            {
                ex.ProcessException(Exchange.Type, SymbolType.Spot);
                IsBanned = true;
            }
        }
        else
        {
            // Every other error code is processed each time it occurs.
            ex.ProcessException(Exchange.Type, SymbolType.Spot);
        }
    }

    // create command for public socket
    private BinanceSocketRequest CreateSocketRequest(string action, object[] arguments)
    {
        var random = new Random();
        // Each request carries a random int id next to its action and arguments.
        return new BinanceSocketRequest(action, arguments, random.Next());
    }

    // subscription status of public socket changed
    private void WebSocket_StatusChanged(object? sender, ConnectionStatus e)
    {
        // Forwards the status of a combined socket with the socket as sender.
        OnSocketStatusChanged?.Invoke(sender, e);
    }

    // start keep-alive task
    private async Task StartKeepAliveTask()
    {
        // stop the running task first
        if (keepAliveTask != null && !keepAliveTask.IsCompleted)
        {
            // A running loop is stopped before a new one starts, so only one loop refreshes the
            // clock.
            await StopKeepAliveTask().ConfigureAwait(false);
        }

        keepAliveCts = new CancellationTokenSource();
        var cancellationToken = keepAliveCts.Token;

        // Every 20 seconds the loop refreshes server time, which feeds new offset samples to
        // TimeSyncer, until its token is canceled.
        keepAliveTask = Task.Run(async () =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Cancellation ends the wait with TaskCanceledException, which exits the loop
                    // at once.
                    await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                // refresh server time offset
                await GetServerTimeAsync().ConfigureAwait(false);
            }
        });
    }

    // stop keep-alive task
    private async Task StopKeepAliveTask()
    {
        // cancel the task
        if (keepAliveCts != null && !keepAliveCts.IsCancellationRequested)
        {
            // The source is canceled and then disposed, and the field is cleared, so the next
            // start creates a new one.
            keepAliveCts?.Cancel();
            keepAliveCts?.Dispose();
            keepAliveCts = null;
        }

        // waiting for it to end (up to 1 second)
        if (keepAliveTask != null)
        {
            // Waits up to one second for the loop to finish, then drops the reference either way.
            await Task.WhenAny(keepAliveTask, Task.Delay(1000)).ConfigureAwait(false);
            keepAliveTask = null;
        }
    }

    // request orderbook snapshots for subscribed symbols
    private Task<bool> UpdateSocketsAsync()
    {
        lock (socketLocker)
        {
            foreach (var socket in combinedWebSockets)
            {
                var symbolHash = socket.OwnerHash;
                // Each combined socket's owner hash is looked up in storage; a missing symbol is
                // skipped.
                var symbol = Exchange.SymbolStorage[symbolHash];

                // Snapshot requests are fired without awaiting, so the lock is held only while
                // they are started.
                _ = symbol?.RequestOrderbookSnapshot();
            }

            return Task.FromResult(true);
        }
    }

    // disconnect and dispose socket
    private async Task RestartSocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
    {
        // status change subscription cancel
        if (unsubscribeStatusChanged)
        {
            // Only combined sockets had the forwarder attached, so only they detach it here.
            webSocket.StatusChanged -= WebSocket_StatusChanged;
        }

        // Disconnects and then disposes the wrapper; nothing in this method reconnects it.
        await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
        webSocket.Dispose();
    }

    #endregion
}

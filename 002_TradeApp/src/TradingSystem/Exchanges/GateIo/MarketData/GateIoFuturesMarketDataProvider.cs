/*
 * Supplies futures market data for one exchange connection: contract lists, historical klines and
 * recent trades over REST, and live order book, trade and ticker streams over websockets.
 * ConnectAsync builds the REST service and proves the link with a ping round trip. It then loads
 * symbols if nothing else has, and starts a 20-second ping loop whose samples feed the server
 * clock offset used in latency and funding-time math. Websocket traffic lands in
 * OnMessageReceived, which routes by event and channel bytes to the order book, trade and ticker
 * handlers; listing sockets use their own handler to promote pre-trading contracts once trades
 * appear. Three socket lists (per-symbol combined, batched watchlist, batched listing) share one
 * lock and are torn down together by DisconnectAsync.
 */
using EnumsNET;
using SpanJson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Mappers;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.GateIo.MarketData
{
    /// <summary>
    /// Implements IMarketDataProvider for futures only: the private SymbolType is fixed to Future,
    /// so storage lookups, logs and exception processing here are all scoped to futures, even where
    /// a socket URL is built for another market.
    /// </summary>
    internal sealed class GateIoFuturesMarketDataProvider : IMarketDataProvider, IAsyncDisposable
    {
        #region Variables

        /// <summary>
        /// Replaced on every ConnectAsync and disposed on disconnect; the REST methods return early
        /// when it is null or already disposed.
        /// </summary>
        private GateIoRestService _restService;

        /// <summary>
        /// Written only through the Status setter, so every change raises OnStatusChanged.
        /// </summary>
        private ConnectionStatus _status = ConnectionStatus.Disconnected;
        /// <summary>
        /// Batched ticker sockets, each holding at most MaxSymbolSubscribedCount symbol hashes;
        /// read and changed only under _lock together with the two lists below.
        /// </summary>
        private readonly List<WatchlistWebSocketWrapper> _watchlistSockets = [];
        /// <summary>
        /// One socket per symbol, found by OwnerHash (the symbol's hash code), carrying whatever
        /// combined channels were requested for that symbol.
        /// </summary>
        private readonly List<CombinedWebSocketWrapper> _combinedSockets = [];
        /// <summary>
        /// Batched trade sockets for contracts that are still pre-trading; a contract leaves its
        /// socket once a trade for it is seen.
        /// </summary>
        private readonly List<ListingWebSocketWrapper> _listingSockets = [];

        /// <summary>
        /// Serializes every read and change of the three socket lists. Subscribe and unsubscribe
        /// requests are sent while it is held, but UnsubscribeAllAsync disconnects sockets from
        /// copies taken outside it.
        /// </summary>
        private readonly Lock _lock = new();

        private readonly HttpMessageHandler _handler;
        /// <summary>
        /// Passed to the watchlist and listing sockets only; combined sockets and the ping socket
        /// are given 0.
        /// </summary>
        private readonly int _webSocketReceiveMessageSize = 100;
        /// <summary>
        /// Owned by the ping loop; StopPingTaskAsync cancels and disposes it and sets it back to
        /// null.
        /// </summary>
        private CancellationTokenSource _pingCancellationTokenSource;
        private Task _pingTask;
        /// <summary>
        /// Long-lived socket used only for the ping exchange; it is reopened by
        /// ConnectWebSocketAsync whenever it is missing or closed.
        /// </summary>
        private CombinedWebSocketWrapper _pingSocket;
        private readonly ServerTimeSyncer _timeSyncer = new();
        /// <summary>
        /// Recreated for every ping round, so a pong can only complete the round that
        /// ConnectWebSocketAsync is currently waiting on.
        /// </summary>
        private TaskCompletionSource<bool> _pongReceived;
        /// <summary>
        /// Local send time of the current ping in ms; reset to 0 before each round, so a pong
        /// arriving before the send gives a huge round trip that is never sampled.
        /// </summary>
        private long _pingStartTicks;
        /// <summary>
        /// Set once this provider has loaded symbols itself, so later reconnects skip that load.
        /// </summary>
        private bool _loadedFromGrpc;
        #endregion

        #region Events

        public event EventHandler OnConnect;
        public event EventHandler OnDisconnect;
        public event EventHandler<ConnectionStatus> OnStatusChanged;
        public event EventHandler<ConnectionStatus> OnSocketStatusChanged;

        #endregion

        #region Properties

        public IExchange Exchange { get; private set; }
        public ServerTimeSyncer TimeSyncer => _timeSyncer;
        /// <summary>
        /// The exchange proxy applies to market data only when its type is All; in every other case
        /// REST and sockets connect without it.
        /// </summary>
        public ExchangeProxy Proxy => Exchange.ProxyType == ProxyType.All ? Exchange.Proxy : null;
        public ExchangeCredential Credential { get; set; }
        public ExchangeSymbolStorage Storage => Exchange.SymbolStorage;

        public ConnectionStatus Status
        {
            get => _status;
            // Raises OnStatusChanged only on a real change; assigning the current value again is
            // silent.
            private set
            {
                if (value == _status)
                    return;

                _status = value;
                OnStatusChanged?.Invoke(this, _status);
            }
        }

        /// <summary>
        /// Folds the detailed status into three buckets; any status not listed, such as Disabled,
        /// throws instead of mapping.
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
        /// Cap on symbols per batched socket: the batch size in both subscribe paths and the fill
        /// limit when a remainder joins an existing socket.
        /// </summary>
        public int MaxSymbolSubscribedCount => 512;
        public bool KlinesHasCloseState => false;
        public bool CacheSavingEnabled => true;
        public bool HasCombinedDepth => false;
        public string DefaultAsset => "USDT";

        public bool IsBanned { get; set; }

        #region Market types

        /// <summary>
        /// Fixed market type of this provider, used in every storage lookup and log call in the
        /// class.
        /// </summary>
        private static SymbolType SymbolType => SymbolType.Future;

        /// <summary>
        /// Delegates to the exchange's provider for the given market type, which may be a different
        /// instance than this one.
        /// </summary>
        public IMarketDataProvider this[SymbolType type] => Exchange.MarketDataProvider[type];

        #endregion
        #endregion

        #region Constructors

        /// <summary>
        /// The handler, when given, is used for every REST client built by CreateRestService;
        /// Credential starts null and only public REST calls are made here.
        /// </summary>
        public GateIoFuturesMarketDataProvider(MarketDataProviderType type, IExchange exchange, HttpMessageHandler handler = null)
        {
            Type = type;

            Exchange = exchange;
            Credential = null;
            _handler = handler;
        }

        #endregion

        #region Methods

        #region Helpers

        /// <summary>
        /// Same cap for every interval; it sets the width of each chunk in the paged kline loader
        /// and the limit for unbounded requests.
        /// </summary>
        public int KlinesCountLimit(KlineIntervalType interval) => 1000;
        public int StartDayTimeframe(Symbol symbol) => 0;

        public long StartWeekTimeframe(Symbol symbol) => 0;

        /// <summary>
        /// Runs connect in a fixed order: fresh REST service, ping round trip, optional symbol
        /// load, Connected status, ping loop, OnConnect, listing subscriptions. Any failure or
        /// exception leaves the status at Disconnected and returns false.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationTokenSource cancellationTokenSource = null)
        {
            // A second call while connected, or on a disabled provider, returns false without
            // touching sockets or the REST service.
            if (Status is ConnectionStatus.Connected or ConnectionStatus.Disabled)
                return false;

            Status = ConnectionStatus.Connecting;

            try
            {
                // The previous REST service is disposed before a new one is built, so a reconnect
                // never leaves two clients alive.
                _restService?.Dispose();
                _restService = CreateRestService();

                // The ping round trip doubles as the connectivity check; a socket that does not
                // open or a missing pong fails the whole connect.
                if (!await ConnectWebSocketAsync().ConfigureAwait(false))
                {
                    Status = ConnectionStatus.Disconnected;
                    return false;
                }

                // Symbols are fetched here only when the symbols manager has not loaded them
                // centrally and this provider has not loaded them before.
                if (!TradingCore.SymbolsManager.IsSymbolsLoadedFromGrpc && !_loadedFromGrpc)
                {
                    if (!await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this, cancellationTokenSource).ConfigureAwait(false))
                    {
                        Status = ConnectionStatus.Disconnected;
                        return false;
                    }

                    _loadedFromGrpc = true;
                }

                // Connected must be set before the ping loop and SubscribeListing, because
                // SubscribeListing refuses to run in any other status.
                Status = ConnectionStatus.Connected;

                await StartPingTask().ConfigureAwait(false);
            
                OnConnect?.Invoke(this, EventArgs.Empty);

                // Pre-trading contracts already in storage get trade listeners, so they switch to
                // trading when their first trade is seen.
                SubscribeListing(Storage.GetSymbols(SymbolType, TradeStatus.PreTrading, true));

                // When the symbols manager is not yet connected, one more symbol load decides the
                // return value; the provider stays Connected either way.
                return TradingCore.SymbolsManager.State == ConnectionStatus.Connected || await TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(this).ConfigureAwait(false);
            }
            catch (DefaultRestException ex)
            {
                // REST failures go through the shared exception processing for this exchange and
                // market type before the status is reset.
                ex.ProcessException(Exchange.Type, SymbolType);
                Status = ConnectionStatus.Disconnected;
                return false;
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: ex);
                Status = ConnectionStatus.Disconnected;
                return false;
            }
        }

        /// <summary>
        /// Builds the client from the injected handler and the proxy; the last argument is true
        /// whenever either of them is in use.
        /// </summary>
        private GateIoRestService CreateRestService()
        {
            return new GateIoRestService(
                HttpUtility.Create(_handler, Proxy, null),
                GateIoMarketDataProviderHelper.GetRestUrl(Exchange.ServerType),
                Proxy != null || _handler != null);
        }

        /// <summary>
        /// Loads both settle-asset contract lists, btc first, then usdt. If either request fails,
        /// the result is an empty list rather than a partial one, so callers never see only one
        /// settle asset.
        /// </summary>
        public async Task<List<Symbol>> GetSymbolsInfoAsync(CancellationTokenSource cancellationTokenSource = null)
        {
            // Captured once so both requests use the same service even if a reconnect swaps the
            // field meanwhile.
            GateIoRestService restService = _restService;
            var list = new List<Symbol>();

            List<Symbol> result = await GetSymbolsAsync(restService, GateIoFuturesSettleAssetType.btc, cancellationTokenSource).ConfigureAwait(false);
            List<Symbol> result2;

            if (result == null)
                return list;

            result2 = await GetSymbolsAsync(restService, GateIoFuturesSettleAssetType.usdt, cancellationTokenSource).ConfigureAwait(false);

            if (result2 == null)
                return list;

            list.AddRange(result);
            list.AddRange(result2);

            return list;
        }

        /// <summary>
        /// Dispatches to the provider of the given market type, so the interval rules used are that
        /// provider's, not necessarily the ones below.
        /// </summary>
        public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame) => this[type].KlineIntervalEquals(klineInterval, timeFrame);
        
        /// <summary>
        /// Besides exact equality, a OneHour kline counts as matching the TwoHours timeframe and a
        /// OneDay kline matches OneMonth; every other pair must be equal.
        /// </summary>
        public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
        {
            if (timeFrame == KlineIntervalType.TwoHours && klineInterval == KlineIntervalType.OneHour)
                return true;

            if (timeFrame == KlineIntervalType.OneMonth && klineInterval == KlineIntervalType.OneDay)
                return true;

            return klineInterval == timeFrame;
        }
         
        /// <summary>
        /// Matches by ServerHashCode, not by reference, so symbols from a separate load still
        /// match; the cost is stored symbols times removeList entries.
        /// </summary>
        public void RemoveSymbols(List<Symbol> removeList)
        {
            Symbol[] symbols = Storage.GetSymbols(false);

            for (int i = 0; i < symbols.Length; i++)
            {
                var symbol = symbols[i];

                if (removeList.Exists(x => x.ServerHashCode.Equals(symbol.ServerHashCode)))
                    Storage.Remove(symbol);
            }
        }

        public OrderBook CreateOrderBook(Symbol symbol) => new GateIoOrderBook(symbol);

        /// <summary>
        /// Copies the future symbols of addList into fresh Symbol instances bound to this exchange
        /// and inserts them in one call. Non-future entries are ignored, and a list without any
        /// future symbol changes nothing.
        /// </summary>
        public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
        {
            int symbolsCount = 0;

            for (int i = 0; i < addList.Count; i++)
            {
                var symbol = addList[i];

                if (symbol.Type == SymbolType)
                    symbolsCount++;
            }

            // Counting first lets the insert array be sized exactly; with no future symbols,
            // AddRange is not called at all.
            if (symbolsCount == 0)
                return;

            Symbol[] itemsNeedAdd = new Symbol[symbolsCount];

            int index = 0;

            for (int i = 0; i < addList.Count; i++)
            {
                var symbol = addList[i];

                if (symbol.Type != SymbolType)
                    continue;

                // The incoming symbol is not stored itself: its data is mapped onto a new instance
                // created with this exchange's type.
                var anotherServerSymbol = new Symbol(symbol.Name, Exchange.Type, symbol.Type);
                symbol.Map(anotherServerSymbol);

                // Initialize(this) binds the copy to this provider before it becomes visible in
                // storage.
                anotherServerSymbol.Initialize(this);
                itemsNeedAdd[index++] = anotherServerSymbol;
            }

            Storage.AddRange(itemsNeedAdd, SymbolType, insertMode);
        }

        #endregion

        #region SubscriptionChannelArgs

        /// <summary>
        /// Wraps a channel, event name and payload into a request; every payload item is turned
        /// into a string, and Authenticate is attached as the serialization callback.
        /// </summary>
        private GateIoSocketRequest GetSubscriptionChannelArgs(string channel, string eventName, IEnumerable<object> payload)
        {
            return new GateIoSocketRequest(
                Authenticate,
                channel,
                eventName,
                [.. payload.Select(z => z.ToString())]);
        }

        /// <summary>
        /// Serialization callback for requests: it stamps the request with the current UTC time in
        /// seconds at the moment it is called, then writes UTF-16 JSON. Any request that is not a
        /// GateIoSocketRequest serializes to an empty string.
        /// </summary>
        private string Authenticate(ISocketRequest request)
        {
            if (request is not GateIoSocketRequest gateIoRequest)
                return string.Empty;

            gateIoRequest.Timestamp = DateTimeUtility.ConvertToSeconds(DateTime.UtcNow).Value;
            return JsonSerializer.Generic.Utf16.Serialize(gateIoRequest);
        }
        #endregion

        #region Actions
        /// <summary>
        /// Decodes an order book update, resolves the symbol from the contract text and applies it.
        /// A snapshot restarts the book first; a delta is applied incrementally. When the DOM ping
        /// display is on, it also measures feed latency per symbol.
        /// </summary>
        private void OnOrderBookMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> receivedMessageUtf8, long timestamp)
        {
            var message = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesOrderBookMessage>>(receivedMessageUtf8);

            if (message == null)
            {
                // An undecodable message is logged with its raw text and dropped; a message
                // without a result is dropped silently.
                ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderMessageError, "GateIoFuturesOrderbookMessage", Encoding.UTF8.GetString(receivedMessageUtf8));
                return;
            }

            if (message.Result == null)
                return;

            // The name is the text between the first and the last dot, so "x.BTC_USDT.y" yields
            // "BTC_USDT". A contract without a dot gives indexes of -1 and a negative length, and
            // that exception is logged by OnMessageReceived.
            int startIndex = message.Result.Contract.IndexOf('.', StringComparison.Ordinal);
            int endIndex = message.Result.Contract.LastIndexOf('.');
            string name = message.Result.Contract.Substring(startIndex + 1, endIndex - startIndex - 1);

            // Updates for contracts not in storage are ignored.
            Symbol symbol = Exchange.SymbolStorage[name, SymbolType];
            if (symbol == null)
                return;

            OrderBookUpdate orderBookUpdate = GateOrderBookMapper.ToOrderBookUpdate(message.Result, symbol);
            if (orderBookUpdate == null)
                return;

            // A snapshot restarts the book with false before the forced update, so the old state
            // is replaced rather than merged.
            if (orderBookUpdate.IsSnapshot)
            {
                symbol.OrderBook.RestartProcess(false);
                symbol.OnForceOrderBookUpdate(orderBookUpdate);
            }
            else
                symbol.OnOrderBookUpdate(orderBookUpdate);

            if (ProgramCore.ConfigManager.DOM.ShowMarketDataPing)
            {
                // Latency is local receive time plus the server clock offset minus the server
                // timestamp: received at 10,000 with offset 50 and server time 9,900 gives 150 ms.
                // Results of zero or less are discarded.
                long pingMs = timestamp + TimeSyncer.OffsetMs - message.Timestamp;
                if (pingMs > 0)
                {
                    TradeApp.Core.Utils.PingHandler.AddMarketSample(symbol, pingMs);
                    // Samples are recorded from the first message, but the UI is only fed after
                    // warm-up, and then at most once every 300 ms per symbol.
                    if (symbol.IsPingWarmedUp)
                    {
                        if (timestamp - symbol.LastPingUIUpdate >= 300)
                        {
                            TradingCore.TradingSystem.PingHandler.SendMarketPing(symbol);
                            symbol.LastPingUIUpdate = timestamp;
                        }
                    }
                    else if (timestamp - symbol.LastPingUIUpdate >= 5000)
                    {
                        if (symbol.LastPingUIUpdate == 0)
                        {
                            symbol.LastPingUIUpdate = timestamp;
                            return;
                        }
                        symbol.IsPingWarmedUp = true;
                    }
                }
            }
        }

        /// <summary>
        /// Applies a trade batch to one symbol, resolved from the first trade's contract; every
        /// trade in the batch is mapped and pushed as a tick to that symbol.
        /// </summary>
        private void OnTradeMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> receivedMessageUtf8)
        {
            var message = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesTradeMessage[]>>(receivedMessageUtf8);

            if (message == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderMessageError, nameof(GateIoFuturesTradeMessage), Encoding.UTF8.GetString(receivedMessageUtf8));
                return;
            }

            // Empty or missing trade arrays are dropped before the first element is read.
            if (message.Result == null || message.Result.Length == 0)
                return;

            var symbol = Exchange.SymbolStorage[message.Result[0].Contract, SymbolType.Future];
            if (symbol == null)
            {
                // An unknown contract is logged along with the first trade and the whole batch is
                // dropped.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeTradeMissingSymbol, Exchange.Type, message.Result[0]);
                return;
            }

            foreach (var trade in message.Result)
                symbol.OnTickUpdate(GateTradeMapper.ToTick(trade, symbol));
        }

        /// <summary>
        /// Pushes ticker changes and, when a funding rate is present, the rate together with the
        /// next funding time computed from the symbol's funding interval.
        /// </summary>
        private void OnTickersMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> receivedMessageUtf8, long timestamp)
        {
            var message = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesTickerMessage[]>>(receivedMessageUtf8);

            if (message == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderMessageError, nameof(GateIoFuturesTickerMessage), Encoding.UTF8.GetString(receivedMessageUtf8));
                return;
            }

            // A contract missing from storage ends the handling of the entire batch, not only that
            // entry.
            foreach (var change in message.Result)
            {
                Symbol symbol = Exchange.SymbolStorage[change.Contract, SymbolType];
                if (symbol == null)
                    return;

                // The mapper may return no ticker; the funding part below still runs in that case.
                Ticker? ticker = GateTradeMapper.ToTicker(change, Exchange, SymbolType);
                if (ticker != null)
                    symbol.OnTickersUpdate(ticker.Value);

                if (change.FundingRate != null)
                {
                    // ct is the ms elapsed in the UTC day. Example: an 8-hour interval (28,800,000
                    // ms) and ct of 10 hours (36,000,000) give period index 1, so the next funding
                    // is day start plus 57,600,000 ms, i.e. 16:00, before the clock offset is
                    // added.
                    long ct = timestamp % 86400000;
                    long? fundingPeriodIndex = ct / symbol.FundingInterval;

                    long? param = timestamp - ct + (fundingPeriodIndex + 1L) * symbol.FundingInterval;
                    // The server clock offset is added so the funding time is expressed on the
                    // server's clock.
                    param += TimeSyncer.OffsetMs;

                    symbol.OnFundingInfoUpdate(change.FundingRate.Value, param);
                }
            }
            
        }

        /// <summary>
        /// Entry point for watchlist and combined sockets. Only messages whose event value starts
        /// with the update bytes are handled; the channel suffix then picks exactly one handler.
        /// Any exception is logged with the raw message, so one bad message never stops the socket
        /// callback.
        /// </summary>
        private void OnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> receivedMessageUtf8, long timestamp)
        {
            try
            {
                if (!GateIoMarketDataProviderHelper.ExtractEventValue(receivedMessageUtf8).StartsWith(GateIoConsts.UpdateEventBytes))
                    return;

                ReadOnlySpan<byte> channel = GateIoMarketDataProviderHelper.ExtractChannelValue(receivedMessageUtf8);

                // Suffix checks run in this order and the first match wins; a channel matching
                // none of the three is ignored.
                if (channel.EndsWith(GateIoConsts.OrderBookChannelNameBytes))
                {
                    OnOrderBookMessageReceived(socket, receivedMessageUtf8, timestamp);
                    return;
                }

                if (channel.EndsWith(GateIoConsts.TradeChannelNameBytes))
                {
                    OnTradeMessageReceived(socket, receivedMessageUtf8);
                    return;
                }

                if (channel.EndsWith(GateIoConsts.TickerChannelNameBytes))
                    OnTickersMessageReceived(socket, receivedMessageUtf8, timestamp);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(receivedMessageUtf8), ex);
            }
        }

        /// <summary>
        /// Handler for listing sockets. Each trade whose contract is in storage unsubscribes that
        /// contract from listing, and a copy of it is written back to storage with status Trading,
        /// all in one Modify insert.
        /// </summary>
        private void ListingOnMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> receivedMessageUtf8, long timestamp)
        {
            try
            {
                // Only update events are considered; subscribe acknowledgements and other events
                // are skipped.
                if (!GateIoMarketDataProviderHelper.ExtractEventValue(receivedMessageUtf8).StartsWith(GateIoConsts.UpdateEventBytes))
                    return;

                var message = JsonSerializer.Generic.Utf8.Deserialize<GateIoSocketMessage<GateIoFuturesTradeMessage[]>>(receivedMessageUtf8);

                if (message == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderMessageError, nameof(GateIoFuturesTradeMessage), Encoding.UTF8.GetString(receivedMessageUtf8));
                    return;
                }

                // The first pass counts known contracts so the insert array can be sized exactly;
                // if none is known, nothing changes.
                int symbolsCount = 0;

                foreach (var trade in message.Result)
                {
                    var listingSymbol = Storage[trade.Contract, SymbolType];
                    if (listingSymbol == null)
                        continue;

                    symbolsCount++;
                }

                if (symbolsCount == 0)
                    return;

                Symbol[] symbolsNeedAdd = new Symbol[symbolsCount];

                int index = 0;

                foreach (var trade in message.Result)
                {
                    var listingSymbol = Storage[trade.Contract, SymbolType];
                    if (listingSymbol == null)
                        continue;

                    // Unsubscribing first stops further listing messages for a contract that is
                    // about to become tradable; UnsubscribeListing takes _lock on this socket
                    // callback.
                    UnsubscribeListing(listingSymbol);

                    // The stored symbol is not edited in place: a copy with status Trading
                    // replaces it via the Modify insert mode.
                    var clonedSymbol = new Symbol(listingSymbol.Name, listingSymbol.Exchange, listingSymbol.Type);
                    listingSymbol.Map(clonedSymbol);

                    clonedSymbol.Status = TradeStatus.Trading;
                    symbolsNeedAdd[index++] = clonedSymbol;
                }

                Storage.AddRange(symbolsNeedAdd, SymbolType, SymbolsStorageInsertMode.Modify);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.BadSocketMessage, Encoding.UTF8.GetString(receivedMessageUtf8), ex);
            }
        }

        /// <summary>
        /// Forwards a combined socket's status change with the socket as sender; hooked when a
        /// combined socket is created and unhooked before it is disposed.
        /// </summary>
        private void RaiseSocketStatusChanged(object sender, ConnectionStatus status)
        {
            OnSocketStatusChanged?.Invoke(sender, status);
        }

        #endregion

        #region REST Api

        /// <summary>
        /// Fetches one settle asset's contracts and maps them to initialized symbols. It returns
        /// null when the service is missing or disposed, or on any failure, including cancellation
        /// and the 120-second timeout.
        /// </summary>
        private async Task<List<Symbol>> GetSymbolsAsync(GateIoRestService restService, GateIoFuturesSettleAssetType settlementAsset, CancellationTokenSource cancellationTokenSource = null)
        {
            if (restService?.IsDisposed ?? true)
                return null;

            try
            {
                // The 120-second timeout is linked to the caller's token when one is given; either
                // one cancels the request.
                using var requestTokenSource = cancellationTokenSource == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token);
                requestTokenSource.CancelAfter(TimeSpan.FromSeconds(120));

                var exchangeInfo = await restService.SendPublicAsync<GateIoFuturesContract[]>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.GetFuturesExchangeInformationUri, settlementAsset),
                    HttpMethod.Get,
                    requestTokenSource.Token).ConfigureAwait(false);

                var result = new List<Symbol>();

                foreach (var symbolInfo in exchangeInfo)
                {
                    // Contracts the mapper rejects with null are skipped; each accepted one is
                    // added and then initialized with this provider.
                    var symbol = GateSymbolMapper.ToSymbol(symbolInfo, Exchange);
                    if (symbol == null)
                        continue;

                    result.Add(symbol);

                    symbol.Initialize(this);
                }

                return result;
            }
            catch (DefaultRestException ex)
            {
                // REST errors are both logged and passed to the shared exception processing; other
                // exceptions below are only logged.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, $"MarketData.{settlementAsset}", exception: ex);
                ex.ProcessException(Exchange.Type, SymbolType);
                return null;
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeGetSymbolsFailed, Type, SymbolType, $"MarketData.{settlementAsset}", exception: ex);
            }

            return null;
        }

        /// <summary>
        /// Fetches one kline chunk. It returns null on a missing or disposed service, on
        /// cancellation or timeout, and on REST or other errors, so the caller can retry. It throws
        /// InvalidSymbolStatusException when the contract is rejected as invalid.
        /// </summary>
        private async Task<Kline[]> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken)
        {
            if (_restService?.IsDisposed ?? true)
                return null;

            try
            {
                Dictionary<string, object> parameters = new(StringComparer.Ordinal)
                {
                    { "contract", symbol.Name },
                    { "interval", GateIoEnumConverters.ConvertToKlineIntervalType(intervalType).GetEnumMemberValue() }
                };

                // With no range given, only a count limit is sent; otherwise from and to are sent
                // in seconds, and a zero bound is left out.
                if (start == 0 && end == 0)
                    parameters.Add("limit", KlinesCountLimit(intervalType));
                else
                {
                    // Current time is truncated to whole seconds before scaling to ms.
                    long? nowMs = DateTimeUtility.ConvertToSeconds(DateTime.UtcNow) * 1000;

                    // A window ending in the future is shifted back as a whole so it keeps its
                    // length: an end 5,000 ms past now moves both start and end back by 5,000 ms.
                    if (end > nowMs)
                    {
                        long diff = Math.Abs(end - nowMs.Value);

                        end -= diff;
                        start -= diff;
                    }

                    if (start != 0)
                        parameters.Add("from", start / 1000);
                    if (end != 0)
                        parameters.Add("to", end / 1000);
                }

                CancellationToken tempCancellationToken = cancellationToken ?? CancellationToken.None;
                // Each chunk request has its own 15-second timeout, linked to the caller's token.
                using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(tempCancellationToken, timeoutSource.Token);

                var response = await _restService.SendPublicAsync<GateIoFuturesKline[]>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.GetFuturesKlinesUri, GateIoEnumConverters.ConvertToSettleAssetType(symbol.QuoteAsset)),
                    HttpMethod.Get,
                    linkedTokenSource.Token,
                    parameters).ConfigureAwait(false);

                // Any successful response clears the ban flag that the paged loader checks before
                // and during retries.
                IsBanned = false;

                var resultKlines = new Kline[response.Length];

                for (int i = 0; i < response.Length; i++)
                    resultKlines[i] = GateKlineMapper.ToKline(response[i], symbol.ContractValue, intervalType);

                return resultKlines;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (DefaultRestException ex)
            {
#pragma warning disable CA1508 // Ненужная проверка, result был игнорируем
                if (ex.ApiException?.Label is string label && string.Equals(label, "INVALID_CURRENCY_PAIR", StringComparison.OrdinalIgnoreCase))
#pragma warning restore CA1508 // Ненужная проверка, result был игнорируем
                {
                    // An invalid contract aborts the paged loader through its
                    // InvalidSymbolStatusException handler instead of being retried.
                    throw new InvalidSymbolStatusException();
                }

                // Other REST errors go through the shared exception processing and yield null.
                ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
                return null;
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, intervalType, Type, SymbolType, nameof(MarketData), exception: ex);
            }

            return null;
        }

        /// <summary>
        /// Loads a time range in fixed-width chunks requested in parallel. Chunks are awaited from
        /// newest to oldest and streamed to asyncUpdateKlines as they arrive; failed ones are
        /// retried. The returned list is assembled oldest first.
        /// </summary>
        public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool> asyncUpdateKlines)
        {
            // Intervals below one minute and a banned provider both return an empty result without
            // any request.
            if (intervalType < KlineIntervalType.OneMinute)
                return new KlineData();

            if (IsBanned)
                return new KlineData();

            long currentTime = DateTimeUtility.ConvertToMilliseconds(DateTime.UtcNow).Value;
            // The interval's numeric value is scaled by 1000 to ms, and the earliest reachable
            // time is 9,900 intervals before now; for a value of 60 that is 60,000 ms per interval
            // and 594,000,000 ms back.
            long intervals = (int)intervalType * 1000;
            long earliestTime = currentTime - intervals * 9900;

            // A range ending before the reachable window signals completion to the callback with
            // null and true and returns empty.
            if (end <= earliestTime)
            {
                asyncUpdateKlines?.Invoke(null, true);
                return new KlineData();
            }

            // A start older than the window is clamped to it.
            if (start < earliestTime && earliestTime > 0)
                start = earliestTime;

            var cancelToken = cancellationToken ?? CancellationToken.None;
            cancelToken.ThrowIfCancellationRequested();

            // One chunk spans KlinesCountLimit intervals: for an interval value of 60 that is 60 ×
            // 1000 × 1000 = 60,000,000 ms, so a 150,000,000 ms range needs ceil(2.5) = 3 chunks.
            long dynamicStep = (long)intervalType * KlinesCountLimit(intervalType) * 1000;
            int expectedIterations = (int)Math.Ceiling((decimal)(end - start) / dynamicStep);
            if (expectedIterations <= 0) return new KlineData();

            // One completion source per chunk lets the loop below await the chunks in its own
            // order while the requests run in any order.
            var tasks = new TaskCompletionSource<Kline[]>[expectedIterations];
            for (int i = 0; i < expectedIterations; i++)
                tasks[i] = new TaskCompletionSource<Kline[]>(TaskCreationOptions.RunContinuationsAsynchronously);

            var resultKlines = new List<Kline>(4096);
            int maxRetry = 10;
            // Indexed by chunk so the finally block can rebuild chronological order whatever the
            // order of arrival.
            var cachedRequests = new Kline[expectedIterations][];

            for (int i = 0; i < expectedIterations; i++)
            {
                int index = i;
                long localStart = start + dynamicStep * index;
                // The last chunk is cut at end, so it may be shorter than the others.
                long localEnd = Math.Min(end, localStart + dynamicStep);

                // Each chunk runs as its own task; every exception is turned into a null result,
                // except a cancellation requested by the caller's token, which cancels the chunk.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var localKlines = await RequestKlines(symbol, intervalType, localStart, localEnd, cancelToken).ConfigureAwait(false);
                        tasks[index].TrySetResult(localKlines);
                    }
                    catch (OperationCanceledException)
                    {
                        if (!cancelToken.IsCancellationRequested)
                            tasks[index].TrySetResult(null);
                        else
                            tasks[index].TrySetCanceled(cancelToken);
                    }
                    catch
                    {
                        tasks[index].TrySetResult(null);
                    }
                });
            }

            try
            {
                // Walking from the last index means the newest candles reach the callback first.
                for (int i = expectedIterations - 1; i >= 0; i--)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    var klines = await tasks[i].Task.ConfigureAwait(false);

                    if (klines == null)
                    {
                        // A failed chunk is retried up to 10 times in sequence, stopping early
                        // once IsBanned is set; the chunk bounds are recomputed from its index.
                        for (int j = 0; j < maxRetry && !IsBanned; j++)
                        {
                            cancelToken.ThrowIfCancellationRequested();

                            // Back-off grows linearly: 100, 200, … up to 1,000 ms, about 5.5 s in
                            // total over 10 attempts.
                            await Task.Delay(100 * (j + 1), cancelToken).ConfigureAwait(false);

                            long localStart = start + dynamicStep * i;
                            long localEnd = Math.Min(end, localStart + dynamicStep);

                            klines = await RequestKlines(symbol, intervalType, localStart, localEnd, cancelToken).ConfigureAwait(false);
                            if (klines != null)
                                break;
                        }
                    }

                    if (klines != null)
                    {
                        cachedRequests[i] = klines;
                        // Each chunk is stored for the final list and streamed to the callback
                        // marked as not final.
                        asyncUpdateKlines?.Invoke(klines, false);
                        klines = null;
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
                // Any other error is logged and execution falls through, so the chunks gathered so
                // far are still returned.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadKlinesFailed, exception: ex);
            }

            finally
            {
                // Rebuilds the list oldest first from the per-chunk slots; chunks that never
                // succeeded are skipped, leaving gaps.
                for (int i = 0; i < expectedIterations; i++)
                {
                    if (cachedRequests[i] != null)
                        resultKlines.AddRange(cachedRequests[i]);
                }
            }

            return new KlineData
            {
                Klines = resultKlines,
                IntervalType = intervalType
            };
        }

        /// <summary>
        /// Fetches up to 1,000 recent trades for the symbol and maps them to ticks. An invalid
        /// contract returns null; other failures return an empty array, so callers can tell the two
        /// apart.
        /// </summary>
        public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
        {
            if (_restService?.IsDisposed ?? true)
                return [];

            try
            {
                // Keys compare case-insensitively here, unlike the kline parameters.
                var parameters = new Dictionary<string, object>(2, StringComparer.OrdinalIgnoreCase)
                {
                    { "contract", symbol.Name },
                    { "limit", 1000 },
                };

                CancellationToken tempCancellationToken = cancellationToken ?? CancellationToken.None;
                using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(tempCancellationToken, timeoutSource.Token);

                // The settle asset in the path comes from the symbol's quote asset, the same way
                // the kline path is built.
                var response = await _restService.SendPublicAsync<GateIoFuturesTrade[]>(
                    string.Format(CultureInfoUtility.DefaultCultureInfo, GateIoConsts.GetFuturesTradesUri, GateIoEnumConverters.ConvertToSettleAssetType(symbol.QuoteAsset)),
                    HttpMethod.Get,
                    linkedTokenSource.Token,
                    parameters).ConfigureAwait(false);

                IsBanned = false;

                var ticks = new Tick[response.Length];

                for (int i = 0; i < response.Length; i++)
                    ticks[i] = GateTradeMapper.ToTick(response[i], symbol);

                return ticks;
            }
            catch (DefaultRestException ex)
            {
#pragma warning disable CA1508 // Ненужная проверка, result был игнорируем
                if (ex.ApiException?.Label is string label && string.Equals(label, "INVALID_CURRENCY_PAIR", StringComparison.OrdinalIgnoreCase))
#pragma warning restore CA1508 // Ненужная проверка, result был игнорируем
                {
                    // Null marks an invalid contract; every other failure path returns an empty
                    // array.
                    return null;
                }

                ex.ProcessException(Exchange.Type, SymbolType, null, null, null, null, null, out _);
                return [];
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeLoadTicksFailed, Type, "MarketData", symbol.Type, exception: ex);
            }

            return [];
        }

        #endregion

        #region SocketsControl

        #region Ping

        /// <summary>
        /// Replaces any running loop and starts a new one that repeats the ping round every 20
        /// seconds. Each round reopens the ping socket if needed and adds a clock sample; the
        /// round's result is ignored.
        /// </summary>
        private async Task StartPingTask()
        {
            // A still-running loop is stopped first, so at most one loop holds the token source.
            if (_pingTask != null && !_pingTask.IsCompleted)
                await StopPingTaskAsync().ConfigureAwait(false);

            _pingCancellationTokenSource = new CancellationTokenSource();
            var token = _pingCancellationTokenSource.Token;

            _pingTask = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }

                    await ConnectWebSocketAsync().ConfigureAwait(false);
                }
            });
        }
        /// <summary>
        /// Cancels and disposes the loop's token source, then waits at most 1 second for the loop
        /// to end before dropping the task reference.
        /// </summary>
        private async Task StopPingTaskAsync()
        {
            if (_pingCancellationTokenSource != null && !_pingCancellationTokenSource.IsCancellationRequested)
            {
                await _pingCancellationTokenSource.CancelAsync().ConfigureAwait(false);

                _pingCancellationTokenSource?.Dispose();
                _pingCancellationTokenSource = null;
            }

            if (_pingTask != null)
            {
                // The loop may still be inside a ping round after this wait; the task is forgotten
                // either way.
                await Task.WhenAny(_pingTask, Task.Delay(1000)).ConfigureAwait(false);
                _pingTask = null;
            }
        }

        /// <summary>
        /// Completes the current ping round. The round trip is measured against the send time, and
        /// the server-minus-local offset is estimated at the midpoint; only round trips of 500 ms
        /// or less are fed to the time syncer.
        /// </summary>
        private void OnPingMessageReceived(ExchangeWebSocket socket, ReadOnlySpan<byte> receivedMessageUtf8, long timestamp)
        {
            try
            {
                long currentTime = TradingCore.GetFastUnixTimeMs();

                var message = JsonSerializer.Generic.Utf8.Deserialize<GateIoTimestampSocketMessage>(receivedMessageUtf8);

                // A negative round trip means the clock went backwards; the round is left open and
                // runs into its timeout.
                long rtt = currentTime - _pingStartTicks;
                if (rtt < 0)
                    return;

                // Example: sent at 1,000, received at 1,200, server time 5,000 gives rtt 200 and a
                // value of 5,000 − 1,100 = 3,900.
                long serverTime = message.Timestamp - (_pingStartTicks + (rtt / 2));

                if (rtt <= 500)
                    TimeSyncer.AddSample(rtt, serverTime);

                // The round is completed even when the sample was rejected as too slow.
                _pongReceived.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // A decoding failure faults the round, so the awaiting call throws, logs and
                // returns false.
                _pongReceived.TrySetException(ex);
            }
        }

        #endregion

        #region Connect
        /// <summary>
        /// Runs one ping round: reopens the ping socket if needed, waits up to 2 seconds for it to
        /// open, sends futures.ping and waits up to 5 seconds for the pong. Returns true only when
        /// the pong handler completes the round; timeouts and errors are logged or return false.
        /// </summary>
        private async Task<bool> ConnectWebSocketAsync()
        {
            try
            {
                // A new completion source per round keeps a late pong from completing a later
                // round.
                _pongReceived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                _pingStartTicks = 0;

                if (_pingSocket == null || _pingSocket.IsClosed)
                {
                    _pingSocket?.Dispose();
                    // The ping socket is opened on the spot socket URL for the current server type
                    // and carries no subscriptions, only ping requests.
                    _pingSocket = new CombinedWebSocketWrapper(-1, null, null);
                    _pingSocket.Connect(
                        GateIoMarketDataProviderHelper.GetSocketUrl(Exchange.ServerType, SymbolType.Spot),
                        [],
                        null,
                        OnPingMessageReceived,
                        0,
                        GateIoRestService.RequsetHeaders);
                }

                int retry = 0;
                // Polls every 200 ms up to 10 times, so an opening socket gets about 2 seconds.
                while (retry < 10 && !_pingSocket.WebSocket.IsOpen)
                {
                    await Task.Delay(200).ConfigureAwait(false);
                    retry++;
                }

                if (!_pingSocket.WebSocket.IsOpen)
                    throw new SocketException(-1, "WebSocket not opened.");

                // The send time is taken just before the send, so the round trip includes sending
                // and receiving.
                _pingStartTicks = TradingCore.GetFastUnixTimeMs();
                _pingSocket.WebSocket.Send(new GateIoSocketRequest(null, "futures.ping", string.Empty));

                var completedTask = await Task.WhenAny(_pongReceived.Task, Task.Delay(5000)).ConfigureAwait(false);

                // On timeout the round is cancelled, so a late pong's TrySetResult has no effect.
                if (completedTask != _pongReceived.Task)
                {
                    _pongReceived.TrySetCanceled();
                    return false;
                }

                return await _pongReceived.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderConnectionError, Type, SymbolType, exception: ex);
                return false;
            }
        }

        /// <summary>
        /// Subscribes tickers in batches split by quote asset, USDT versus everything else. A full
        /// batch of 512 gets its own new socket immediately; what remains per asset goes through
        /// InternalSubscribeToSocket. Symbols already subscribed on a socket are skipped, and
        /// nothing happens unless the provider is Connected.
        /// </summary>
        public void SubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
        {
            if (Status != ConnectionStatus.Connected)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Tickers, Type, SymbolType);
                return;
            }

            var usdtBatch = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);
            var btcusdBatch = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);

            string channel = GateIoMarketDataProviderHelper.GetSubscriptionChannel(SubscriptionType.Tickers, GateIoEnumConverters.ConvertToSymbolType(SymbolType));
            using (_lock.EnterScope())
            {
                foreach (var instrument in symbols)
                {
                    var hash = instrument.GetHashCode();

                    // A symbol already present and reported subscribed on a socket is skipped, so
                    // repeated calls do not subscribe it twice.
                    var wsw = _watchlistSockets.Find(x => x.Contains(hash));
                    if (wsw != null && wsw.IsSubscribed(hash))
                        continue;

                    // Any quote asset other than USDT goes to the second batch, which is served by
                    // the btc settle endpoint below.
                    var targetBatch = instrument.QuoteAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase) ? usdtBatch : btcusdBatch;

                    targetBatch.Add(new WatchlistSocketSubscriptionArgs(hash, instrument.Name));

                    if (targetBatch.Count == MaxSymbolSubscribedCount)
                    {
                        GateIoSocketRequest request = GetSubscriptionChannelArgs(channel, "subscribe", [.. targetBatch.Select(x => x.Args)]);

                        wsw = new WatchlistWebSocketWrapper();
                        _watchlistSockets.Add(wsw);

                        wsw.Connect(
                            GateIoMarketDataProviderHelper.GetSocketUrl(Exchange.ServerType, SymbolType.Future, instrument.QuoteAsset),
                            [request],
                            [.. targetBatch.Select(x => x.SymbolHash)],
                            Proxy,
                            OnMessageReceived,
                            _webSocketReceiveMessageSize,
                            GateIoRestService.RequsetHeaders);

                        // Clearing lets the same batch collect the next 512 symbols for another
                        // socket.
                        targetBatch.Clear();
                    }
                }

                // Each settle asset value flushes one remainder: usdt takes the USDT batch, and
                // any other value takes the second batch.
                foreach (var settleAsset in Enum.GetValues(typeof(GateIoFuturesSettleAssetType)).Cast<GateIoFuturesSettleAssetType>())
                {
                    var targetList = settleAsset == GateIoFuturesSettleAssetType.usdt ? usdtBatch : btcusdBatch;
                    ExchangeWebSocket.OnMessageReceivedEventHandler eventHandler = OnMessageReceived;

                    InternalSubscribeToSocket(channel, targetList, GateIoMarketDataProviderHelper.GetSocketUrl(Exchange.ServerType, SymbolType.Future, settleAsset), eventHandler);
                }
            }
        }

        /// <summary>
        /// Sends a remainder batch under _lock held by the caller. It joins the first live or
        /// connecting socket on the same URL with room for it, or opens a new socket with it; an
        /// empty batch does nothing.
        /// </summary>
        private void InternalSubscribeToSocket(string channel, List<WatchlistSocketSubscriptionArgs> batch, string url, ExchangeWebSocket.OnMessageReceivedEventHandler eventHandler)
        {
            if (batch.Count == 0)
                return;

            GateIoSocketRequest request = GetSubscriptionChannelArgs(channel, "subscribe", [.. batch.Select(x => x.Args)]);

            // A remainder joins an existing live socket of the same endpoint only if it fits under
            // the 512 cap. Otherwise a new socket is opened with it.
            var wsw = _watchlistSockets.Find(x =>
                x.WebSocket != null
                && (x.WebSocket.Status == ConnectionStatus.Connected || x.WebSocket.Status == ConnectionStatus.Connecting)
                && string.Equals(x.WebSocket.Url, url, StringComparison.Ordinal)
                && x.SubscriptionsCount + batch.Count <= MaxSymbolSubscribedCount);

            // A new socket is given the request and symbol hashes at connect time instead of
            // through Subscribe.
            if (wsw == null)
            {
                wsw = new WatchlistWebSocketWrapper();
                _watchlistSockets.Add(wsw);

                wsw.Connect(
                    url,
                    [request],
                    batch.Select(x => x.SymbolHash),
                    Proxy,
                    eventHandler,
                    _webSocketReceiveMessageSize,
                    GateIoRestService.RequsetHeaders);
                return;
            }

            foreach (var args in batch)
                wsw.IsSubscribed(args.SymbolHash);

            // On an existing socket the batch goes out as one more subscribe request.
            wsw.Subscribe([request]);
        }

        /// <summary>
        /// Listing counterpart of InternalSubscribeToSocket, working on _listingSockets with the
        /// same fit rule; on an existing socket it passes a single request rather than a list.
        /// </summary>
        private void InternalSubscribeToListingSocket(string channel, List<WatchlistSocketSubscriptionArgs> batch, string url, ExchangeWebSocket.OnMessageReceivedEventHandler eventHandler)
        {
            if (batch.Count == 0)
                return;

            GateIoSocketRequest request = GetSubscriptionChannelArgs(channel, "subscribe", [.. batch.Select(x => x.Args)]);

            var wsw = _listingSockets.Find(x =>
                x.WebSocket != null
                && (x.WebSocket.Status == ConnectionStatus.Connected || x.WebSocket.Status == ConnectionStatus.Connecting)
                && string.Equals(x.WebSocket.Url, url, StringComparison.Ordinal)
                && x.SubscriptionsCount + batch.Count <= MaxSymbolSubscribedCount);

            if (wsw == null)
            {
                wsw = new ListingWebSocketWrapper();
                _listingSockets.Add(wsw);

                wsw.Connect(
                    url,
                    [request],
                    batch.Select(x => x.SymbolHash),
                    Proxy,
                    eventHandler,
                    _webSocketReceiveMessageSize,
                    GateIoRestService.RequsetHeaders);
                return;
            }

            foreach (var args in batch)
                wsw.IsSubscribed(args.SymbolHash);

            wsw.Subscribe(request);
        }

        /// <summary>
        /// Groups symbol names by the socket that holds them, sends one unsubscribe per socket, and
        /// closes, removes and disposes any socket left with no subscriptions. The two include
        /// flags are not used here.
        /// </summary>
        public void UnsubscribeWatchlist(Symbol[] symbols, bool includeFundingRate = true, bool includeMarkPrice = false)
        {
            using (_lock.EnterScope())
            {
                string channel = GateIoMarketDataProviderHelper.GetSubscriptionChannel(SubscriptionType.Tickers, GateIoEnumConverters.ConvertToSymbolType(SymbolType));
                var socketSymbolsPair = new Dictionary<WatchlistWebSocketWrapper, List<string>>(_watchlistSockets.Count);

                foreach (var item in symbols)
                {
                    var hash = item.GetHashCode();

                    foreach (var wsw in _watchlistSockets)
                    {
                        if (!wsw.Contains(hash))
                            continue;

                        // Only the first socket containing the hash is considered; if it reports
                        // the symbol as not unsubscribed, the symbol is skipped.
                        if (!wsw.IsUnsubscribed(hash))
                            break;

                        if (!socketSymbolsPair.TryGetValue(wsw, out var socketSymbols))
                        {
                            socketSymbols = new List<string>(MaxSymbolSubscribedCount);
                            socketSymbolsPair.Add(wsw, socketSymbols);
                        }

                        socketSymbols.Add(item.Name);
                        break;
                    }
                }

                // One request per socket carries all of that socket's names, whatever their count.
                foreach (var kv in socketSymbolsPair)
                {
                    GateIoSocketRequest request = GetSubscriptionChannelArgs(channel, "unsubscribe", kv.Value);
                    kv.Key.Unsubscribe(request);

                    // An empty socket is disconnected before being removed and disposed, all under
                    // _lock.
                    if (kv.Key.SubscriptionsCount == 0)
                    {
                        kv.Key.Disconnect();
                        _watchlistSockets.Remove(kv.Key);
                        kv.Key.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Ensures a combined socket for the symbol and requests the flags in subscriptionParams
        /// that it does not carry yet. A new socket receives the requests at connect time; an
        /// existing one gets them via Subscribe. Returns false only when the provider is not
        /// Connected.
        /// </summary>
        public async Task<bool> SubscribeToCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
        {
            if (Status != ConnectionStatus.Connected)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, subscriptionParams.Type, Type, SymbolType);
                return false;
            }

            var circuit = new List<ISocketRequest>();

            using (_lock.EnterScope())
            {
                bool isCreated = false;
                var hash = symbol.GetHashCode();

                // Combined sockets are per symbol, keyed by the symbol's hash code.
                var socket = _combinedSockets.Find(x => x.OwnerHash == hash);
                if (socket == null)
                {
                    socket = new CombinedWebSocketWrapper(hash);
                    // Status changes of each combined socket are forwarded through
                    // OnSocketStatusChanged until the socket is torn down.
                    socket.StatusChanged += RaiseSocketStatusChanged;
                    isCreated = true;

                    _combinedSockets.Add(socket);
                }

                // Each single flag is checked on its own, so a request mixing new and existing
                // types only sends the new ones.
                foreach (var flag in subscriptionParams.Type.GetUniqueFlags())
                {
                    if (!socket.IsSubscribed(flag))
                        circuit.AddRange(GateIoMarketDataProviderHelper.GetChannelArgs(
                            symbol.Type,
                            symbol.Name,
                            new(flag, subscriptionParams))
                            .Select(request =>
                            {
                                // Requests from GetChannelArgs are turned into subscribe requests
                                // that serialize through Authenticate.
                                request.Event = "subscribe";
                                request.Authenticate = Authenticate;

                                return request;
                            }));
                }

                if (isCreated)
                {
                    socket.Connect(
                        GateIoMarketDataProviderHelper.GetSocketUrl(Exchange.ServerType, SymbolType.Future, symbol.QuoteAsset),
                        circuit,
                        Proxy,
                        OnMessageReceived,
                        0,
                        GateIoRestService.RequsetHeaders);
                }
                else
                    socket.Subscribe(circuit);
            }

            return true;
        }
        /// <summary>
        /// Runs the unsubscribe, then StopOrderbook under a second, separate lock scope; the
        /// returned task is already complete.
        /// </summary>
        public Task<bool> UnsubscribeFromCombinedUpdateAsync(Symbol symbol, SubscriptionParams subscriptionParams)
        {
            bool result = UnsubscribeFromCombinedUpdate(symbol, subscriptionParams);

            using (_lock.EnterScope())
                BaseRootMarketDataProvider.StopOrderbook(_combinedSockets, symbol, subscriptionParams.Type);

            return Task.FromResult(result);
        }

        /// <summary>
        /// Sends unsubscribe requests for every flag the socket agrees to drop. A socket left with
        /// no subscription is unhooked, disconnected, disposed and removed. Returns false only when
        /// the symbol has no combined socket.
        /// </summary>
        private bool UnsubscribeFromCombinedUpdate(Symbol symbol, SubscriptionParams subscriptionParams)
        {
            using (_lock.EnterScope())
            {
                var hash = symbol.GetHashCode();

                var socket = _combinedSockets.Find(x => x.OwnerHash == hash);
                if (socket == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, subscriptionParams.Type);
                    return false;
                }

                foreach (var flag in subscriptionParams.Type.GetUniqueFlags())
                {
                    if (socket.IsUnsubscribed(flag))
                    {
                        var requests = GateIoMarketDataProviderHelper.GetChannelArgs(symbol.Type, symbol.Name, new(flag, subscriptionParams));
                        var circuit = new List<ISocketRequest>(requests.Count);

                        foreach (var request in requests)
                        {
                            // Unsubscribe requests get no Authenticate callback, unlike the
                            // subscribe path.
                            request.Event = "unsubscribe";
                            circuit.Add(request);
                        }

                        socket.Unsubscribe(circuit);
                    }
                }

                // Unhooking before disposal keeps a disposed socket from raising status events
                // through this provider.
                if (!socket.HasSubscription)
                {
                    socket.StatusChanged -= RaiseSocketStatusChanged;
                    socket.Disconnect();
                    socket.Dispose();

                    _combinedSockets.Remove(socket);
                }
            }

            return true;
        }

        /// <summary>
        /// Subscribes contracts to the trades channel on listing sockets, with the same batching,
        /// skip and quote-asset split as SubscribeWatchlist. Messages go to
        /// ListingOnMessageReceived.
        /// </summary>
        public void SubscribeListing(List<Symbol> symbols)
        {
            if (Status != ConnectionStatus.Connected)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, SubscriptionType.Trades, Type, SymbolType);
                return;
            }

            var usdtBatch = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);
            var btcusdBatch = new List<WatchlistSocketSubscriptionArgs>(MaxSymbolSubscribedCount);

            string channel = GateIoMarketDataProviderHelper.GetSubscriptionChannel(SubscriptionType.Trades, GateIoEnumConverters.ConvertToSymbolType(SymbolType));
            using (_lock.EnterScope())
            {
                foreach (var instrument in symbols)
                {
                    var hash = instrument.GetHashCode();

                    var wsw = _listingSockets.Find(x => x.Contains(hash));
                    if (wsw != null && wsw.IsSubscribed(hash))
                        continue;

                    var targetBatch = instrument.QuoteAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase) ? usdtBatch : btcusdBatch;

                    targetBatch.Add(new WatchlistSocketSubscriptionArgs(hash, instrument.Name));

                    if (targetBatch.Count == MaxSymbolSubscribedCount)
                    {
                        GateIoSocketRequest request = GetSubscriptionChannelArgs(channel, "subscribe", [.. targetBatch.Select(x => x.Args)]);

                        wsw = new ListingWebSocketWrapper();
                        _listingSockets.Add(wsw);

                        wsw.Connect(
                            GateIoMarketDataProviderHelper.GetSocketUrl(Exchange.ServerType, SymbolType.Future, instrument.QuoteAsset),
                            [request],
                            [.. targetBatch.Select(x => x.SymbolHash)],
                            Proxy,
                            ListingOnMessageReceived,
                            _webSocketReceiveMessageSize,
                            GateIoRestService.RequsetHeaders);

                        targetBatch.Clear();
                    }
                }

                // Remainders are flushed explicitly: the USDT batch to the usdt endpoint, the
                // other batch to the btc endpoint.
                InternalSubscribeToListingSocket(channel, usdtBatch, GateIoMarketDataProviderHelper.GetSocketUrl(Exchange.ServerType, SymbolType.Future, GateIoFuturesSettleAssetType.usdt), ListingOnMessageReceived);
                InternalSubscribeToListingSocket(channel, btcusdBatch, GateIoMarketDataProviderHelper.GetSocketUrl(Exchange.ServerType, SymbolType.Future, GateIoFuturesSettleAssetType.btc), ListingOnMessageReceived);
            }
        }

        /// <summary>
        /// Removes one contract from the first listing socket that contains it; a socket left empty
        /// is disconnected, removed and disposed.
        /// </summary>
        public void UnsubscribeListing(Symbol symbol)
        {
            using (_lock.EnterScope())
            {
                string channel = GateIoMarketDataProviderHelper.GetSubscriptionChannel(SubscriptionType.Trades, GateIoEnumConverters.ConvertToSymbolType(SymbolType));
                var socketSymbolsPair = new Dictionary<ListingWebSocketWrapper, List<string>>(_listingSockets.Count);

                var hash = symbol.GetHashCode();

                foreach (var wsw in _listingSockets)
                {
                    if (!wsw.Contains(hash))
                        continue;

                    // If the first socket holding the hash does not report it as unsubscribed,
                    // nothing is sent.
                    if (!wsw.IsUnsubscribed(hash))
                        break;

                    if (!socketSymbolsPair.TryGetValue(wsw, out var socketSymbols))
                    {
                        socketSymbols = new List<string>(MaxSymbolSubscribedCount);
                        socketSymbolsPair.Add(wsw, socketSymbols);
                    }

                    socketSymbols.Add(symbol.Name);
                    break;
                }

                foreach (var kv in socketSymbolsPair)
                {
                    GateIoSocketRequest request = GetSubscriptionChannelArgs(channel, "unsubscribe", kv.Value);
                    kv.Key.Unsubscribe(request);

                    if (kv.Key.SubscriptionsCount == 0)
                    {
                        kv.Key.Disconnect();
                        _listingSockets.Remove(kv.Key);
                        kv.Key.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Requests a fresh order book by resubscribing the order book channel on the symbol's
        /// combined socket; the snapshot that follows restarts the book in the order book handler.
        /// Returns false when no socket carries the order book.
        /// </summary>
        public Task<bool> RequestOrderBookSnapshot(Symbol symbol)
        {
            bool result = true;

            using (_lock.EnterScope())
            {
                var socket = BaseRootMarketDataProvider.GetSocketBySubscription(_combinedSockets, symbol.GetHashCode(), new SubscriptionParams(SubscriptionType.OrderBook));
                if (socket == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, symbol, SubscriptionType.OrderBook);
                    return Task.FromResult(false);
                }

                // Two separate calls are needed because Event is set on the returned object;
                // sharing one object would give both requests the same event.
                var oldRequest = GateIoMarketDataProviderHelper.GetChannelArgs(symbol.Type, symbol.Name, new SubscriptionParams(SubscriptionType.OrderBook))[0];
                oldRequest.Event = "unsubscribe";

                var request = GateIoMarketDataProviderHelper.GetChannelArgs(symbol.Type, symbol.Name, new SubscriptionParams(SubscriptionType.OrderBook))[0];
                request.Event = "subscribe";
                request.Authenticate = Authenticate;

                // Old and new requests are handed over together, so the socket handles the
                // unsubscribe and subscribe as one step.
                result &= socket.ReSubscribe(oldRequest, request);
            }

            return Task.FromResult(result);
        }

        #endregion

        #endregion

        /// <summary>
        /// Both order book resubscribe overloads return false without sending anything.
        /// </summary>
        public Task<bool> ResubscribeOrderBookAsync(SymbolType type)
        {
            return Task.FromResult(false);
        }

        public Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Depth information is not supplied; all three members return null.
        /// </summary>
        public List<DomDepthInfo> GetDomDepthInfos(SymbolType type) => null;
        public List<string> GetDomDepthDescriptions(SymbolType type) => null;
        public DomDepthInfo GetDomDepthInfo(Symbol symbol) => null;

        /// <summary>
        /// Stops the ping loop, disconnects every socket, clears the lists and disposes the REST
        /// service, then sets Disconnected and raises OnDisconnect. A provider that is already
        /// disconnected returns false.
        /// </summary>
        public async Task<bool> DisconnectAsync()
        {
            if (Status == ConnectionStatus.Disconnected)
                return false;

            Status = ConnectionStatus.Disconnecting;

            try
            {
                // The ping loop is stopped first so it cannot reopen the ping socket or ping
                // during teardown.
                await StopPingTaskAsync().ConfigureAwait(false);

                await UnsubscribeAllAsync().ConfigureAwait(false);

                // The lists are cleared after the sockets were disconnected and disposed from
                // copies.
                using (_lock.EnterScope())
                {
                    _combinedSockets.Clear();
                    _watchlistSockets.Clear();
                    _listingSockets.Clear();
                }

                _restService?.Dispose();
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(AppNotification.MarketDataProviderDisconnectionError, SymbolType, Type, exception: ex);
                // On an exception the status stays Disconnecting and OnDisconnect is not raised.
                return false;
            }

            Status = ConnectionStatus.Disconnected;

            OnDisconnect?.Invoke(this, EventArgs.Empty);

            return true;
        }

        /// <summary>
        /// Snapshots the three lists under _lock and disconnects all sockets concurrently outside
        /// it, so slow closes do not block other lock users. Combined sockets are also unhooked
        /// from status forwarding; the lists themselves are left as they are.
        /// </summary>
        public async Task<bool> UnsubscribeAllAsync()
        {
            List<BaseWebSocketWrapper> combinedSockets;
            List<BaseWebSocketWrapper> watchlistSockets;
            List<BaseWebSocketWrapper> listingSockets;

            using (_lock.EnterScope())
            {
                combinedSockets = [.. _combinedSockets];
                watchlistSockets = [.. _watchlistSockets];
                listingSockets = [.. _listingSockets];
            }

            await Task.WhenAll([
                ..combinedSockets.Select(DisconnectSocketAsyncWithSubscription),
                ..watchlistSockets.Select(DisconnectSocketAsync),
                ..listingSockets.Select(DisconnectSocketAsync)]).ConfigureAwait(false);

            return false;
        }

        /// <summary>
        /// Disposal is a disconnect; the status is not set to Disposed here.
        /// </summary>
        public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);

        /// <summary>
        /// These two wrappers give Select method groups with a fixed unhook flag.
        /// </summary>
        private Task DisconnectSocketAsync(BaseWebSocketWrapper webSocket) => DisconnectSocketAsync(webSocket, false);
        private Task DisconnectSocketAsyncWithSubscription(BaseWebSocketWrapper webSocket) => DisconnectSocketAsync(webSocket, true);
        /// <summary>
        /// Unhooks first when asked, then awaits the socket's disconnect and disposes it.
        /// </summary>
        private async Task DisconnectSocketAsync(BaseWebSocketWrapper webSocket, bool unsubscribeStatusChanged)
        {
            if (unsubscribeStatusChanged)
                webSocket.StatusChanged -= RaiseSocketStatusChanged;

            await webSocket.DisconnectWebsocketAsync().ConfigureAwait(false);
            webSocket.Dispose();
        }
        #endregion

        /// <summary>
        /// Database caching is a no-op for this provider in both directions.
        /// </summary>
        void IMarketDataProvider.SaveToDB(ExchangeDBContext context) { }
        void IMarketDataProvider.LoadFromDB(ExchangeDBContext context) { }
    }
}

/*
 * Handles the subscription side of the OKX market data provider. Listing trade feeds are packed
 * into pooled ListingWebSocketWrapper connections in batches of up to 512 symbol subscriptions.
 * Per-symbol feeds use one CombinedWebSocketWrapper per symbol, found through its OwnerHash (the
 * symbol's hash code). In the code here both socket lists change only inside _lockObj, and every
 * request is an OKXSocketRequest with op "subscribe" or "unsubscribe" built from
 * OKXMarketDataProviderHelper args. Kline, tick and snapshot requests go to REST helpers, and raw
 * socket payloads are routed by channel-name prefix to per-channel handlers.
 */
using MessagePack;
using SpanJson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;
using System.Threading.Channels;
using System.ComponentModel.Design;

using TradeApp.Core;
namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData
{
    /// <summary>
    /// Предоставляет рыночные данные OKX для всех типов инструментов одновременно.
    /// </summary>
    internal sealed partial class OKXMarketDataByTypeProvider : IMarketDataProvider, IAsyncDisposable, IBusSender
    {
        #region IMarketDataProvider implementation

        /// <summary>
        /// Subscribes each symbol to the trades channel on listing connections and skips symbols
        /// already subscribed on the connection that contains their hash. Every full batch of 512
        /// opens a new connection with one subscribe request. The remainder goes to the first
        /// connection with fewer than 512 subscriptions, or to a new one. Example: 1100 new symbols
        /// open two connections of 512 each, and the remaining 76 go to an existing connection with
        /// room.
        /// </summary>
        public void SubscribeListing(List<Symbol> symbols)
        {
            // When the provider is not connected, the symbols are only logged and are not
            // remembered for later.
            if (Status != ConnectionStatus.Connected)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [SubscriptionType.Trades, Type, SymbolType]);
                return;
            }

            var handler = new ExchangeWebSocket.OnMessageReceivedEventHandler(this.ListingConnectionMessageHandler);
            // Capacity matches the 512-subscription batch size, so the list never grows.
            List<WatchlistSocketSubscriptionArgs> socketSubscriptionArgs = new(512);
            var globalParams = new SubscriptionParams(SubscriptionType.Trades);

            lock (this._lockObj)
            {
                foreach (var symbol in symbols)
                {
                    // The symbol hash is the identity used to find the connection carrying a
                    // symbol and to tell the connection which symbols it holds.
                    int symbolHash = symbol.GetHashCode();
                    var connection = this._listings.Find(s => s.Contains(symbolHash));

                    if (connection != null && connection.IsSubscribed(symbolHash))
                    {
                        continue;
                    }

                    var socketArgs = OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(symbol, globalParams)[0];
                    socketSubscriptionArgs.Add(new WatchlistSocketSubscriptionArgs(symbolHash, socketArgs));

                    // The batch is flushed at exactly 512, so each new connection created here
                    // starts with one full batch.
                    if (socketSubscriptionArgs.Count == 512)
                    {
                        var request = CreateSocketRequest("subscribe", socketSubscriptionArgs.Select(f => (OKXSocketArgs)f.Args).ToArray());
                        connection = new ListingWebSocketWrapper();

                        this._listings.Add(connection);
                        // The connection is added to _listings before Connect, and it receives the
                        // batch's symbol hashes along with the single request.
                        connection.Connect(this.BaseSocketURL, [request], socketSubscriptionArgs.Select(f => f.SymbolHash), this.Proxy, handler, this._updateInterval);

                        socketSubscriptionArgs.Clear();
                    }
                }

                // Leftovers smaller than a full batch are not given their own connection while an
                // existing one still has room.
                if (socketSubscriptionArgs.Count > 0)
                {
                    var request = CreateSocketRequest("subscribe", socketSubscriptionArgs.Select(f => (OKXSocketArgs)f.Args).ToArray());
                    // The first connection in list order with fewer than 512 subscriptions takes
                    // the whole remainder.
                    var connection = this._listings.Find(connection => connection.SubscriptionsCount < 512);

                    if (connection == null)
                    {
                        connection = new ListingWebSocketWrapper();
                        this._listings.Add(connection);
                        connection.Connect(this.BaseSocketURL, [request], socketSubscriptionArgs.Select(f => f.SymbolHash), this.Proxy, handler, this._updateInterval);
                    }
                    else
                    {
                        foreach (var args in socketSubscriptionArgs)
                        {
                            connection.IsSubscribed(args.SymbolHash);
                        }

                        connection.Subscribe(request);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the trades subscription of one symbol from the first listing connection whose
        /// Contains matches its hash. An unsubscribe request is sent only when that connection's
        /// IsUnsubscribed returns true. A connection left with zero subscriptions is disconnected,
        /// dropped from _listings and disposed, in that order.
        /// </summary>
        public void UnsubscribeListing(Symbol symbol)
        {
            lock (this._lockObj)
            {
                var globalParams = new SubscriptionParams(SubscriptionType.Trades);
                Dictionary<ListingWebSocketWrapper, List<OKXSocketArgs>> unsubscribeSymbols = new(this._listings.Count);
                int symbolHash = symbol.GetHashCode();

                foreach (var connection in this._listings)
                {
                    if (connection.Contains(symbolHash))
                    {
                        if (connection.IsUnsubscribed(symbolHash))
                        {
                            if (!unsubscribeSymbols.TryGetValue(connection, out List<OKXSocketArgs>? args))
                            {
                                args = new(512);
                                unsubscribeSymbols.Add(connection, args);
                            }

                            args.AddRange(OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(symbol, globalParams));
                        }

                        // The search stops at the first connection containing the hash, whether or
                        // not it reported an unsubscription.
                        break;
                    }
                }

                foreach (var connection in unsubscribeSymbols)
                {
                    var request = CreateSocketRequest("unsubscribe", connection.Value.ToArray());
                    connection.Key.Unsubscribe(request);

                    // Removal happens after the unsubscribe request, so an emptied connection
                    // still sends that request before Disconnect.
                    if (connection.Key.SubscriptionsCount == 0)
                    {
                        connection.Key.Disconnect();
                        _ = _listings.Remove(connection.Key);
                        connection.Key.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Drops every subscription by disposing the provider as a whole. The result is true
        /// whenever DisposeAsync completes without throwing.
        /// </summary>
        public async Task<bool> UnsubscribeAllAsync()
        {
            // Полная очистка через dispose
            await DisposeAsync();

            return true;
        }

        public async Task<KlineData> RequestKlines(Symbol symbol, KlineIntervalType intervalType, long start, long end, CancellationToken? cancellationToken, Action<Kline[], bool>? asyncUpdateKlines)
        {
            // Loaded in segments of the per-request limit over this version's REST service.
            return await GetKlines(symbol, intervalType, cancellationToken, end, start, asyncUpdateKlines).ConfigureAwait(false);
        }

        /// <summary>
        /// Tick history comes straight from the REST helper; no socket state is read or changed.
        /// </summary>
        public async Task<Tick[]> RequestTicks(Symbol symbol, CancellationToken? cancellationToken)
        {
            return await GetTicks(symbol, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Делает запрос нового снапшота Ордербука и сабскрайба стакана.
        /// </summary>
        /// <param name="symbol">Символ для которого делаем запрос снапшота стакана.</param>
        /// <returns>Возвращает true если все успешно, иначе false.</returns>
        public Task<bool> RequestOrderBookSnapshot(Symbol symbol)
        {
            // The same args are used for the unsubscribe and the subscribe request, so the order
            // book feed of the symbol's combined socket is dropped and requested again in one
            // ReSubscribe call. The work is synchronous, and the result is wrapped in a completed
            // task.
            CombinedWebSocketWrapper? socket;

            // EnterScope holds the lock until the using block ends, including on the early return.
            using (this._lockObj.EnterScope())
            {
                socket = BaseRootMarketDataProvider.GetSocketBySubscription(this._combinedUpdates, symbol.GetHashCode(), new SubscriptionParams(SubscriptionType.OrderBook));

                // A symbol without an order book subscription gets false and a log entry; no
                // socket is created here.
                if (socket == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, [symbol, SubscriptionType.OrderBook]);
                    return Task.FromResult(false);
                }
                var socketArgs = OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(symbol, new SubscriptionParams(SubscriptionType.OrderBook));
                var unsubscribeRequest = CreateSocketRequest("unsubscribe", socketArgs);
                var subscribeRequest = CreateSocketRequest("subscribe", socketArgs);
                return Task.FromResult(socket.ReSubscribe(unsubscribeRequest, subscribeRequest));
            }
        }

        public async Task<bool> ResubscribeOrderBookAsync(SymbolType type)
        {
            // Every order book socket of this provider restarts its feed.
            return await ResubscribeOrderBooksAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Per-symbol order book resubscription is not done by this provider, so the result is
        /// always false.
        /// </summary>
        public Task<bool> ResubscribeOrderBookAsync(Symbol symbol)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Builds one DomDepthInfo per OKXDomDepthType value, in the order Enum.GetValues returns
        /// them; the symbol type does not change the result.
        /// </summary>
        public List<DomDepthInfo> GetDomDepthInfos(SymbolType type)
        {
            var infos = new List<DomDepthInfo>();

            foreach (OKXDomDepthType depth in Enum.GetValues<OKXDomDepthType>())
            {
                infos.Add(new DomDepthInfo((int)depth));
            }

            return infos;
        }

        /// <summary>
        /// Descriptions come in the same enum order as GetDomDepthInfos, so entries at equal
        /// indexes match.
        /// </summary>
        public List<string> GetDomDepthDescriptions(SymbolType type)
        {
            var infos = new List<string>();

            foreach (OKXDomDepthType depth in Enum.GetValues<OKXDomDepthType>())
            {
                infos.Add(depth.GetDescription());
            }

            return infos;
        }

        public DomDepthInfo GetDomDepthInfo(Symbol symbol)
        {
            var config = TradingCore.ExchangeStorage.GetDOMConfig(ExchangeType.OKX);
            // The cast expects the OKX DOM config to hold per-symbol-type settings; any other
            // settings type throws InvalidCastException.
            var settings = (DOMExchangeBySymbolTypeConfig)config.GetSymbolTypeSettings(symbol);

            return settings.DepthUpdateInfo;
        }

        public bool KlineIntervalEquals(SymbolType type, KlineIntervalType klineInterval, KlineIntervalType timeFrame)
        {
            // Delegates to the provider for that symbol type through the indexer.
            return this[type].KlineIntervalEquals(klineInterval, timeFrame);
        }

        public bool KlineIntervalEquals(KlineIntervalType klineInterval, KlineIntervalType timeFrame)
        {
            // Here two intervals match only when they are identical.
            return klineInterval == timeFrame;
        }
        #endregion

        /// <summary>
        /// Removes from storage every stored symbol whose hash code equals that of any entry in
        /// removeList. Entries that are not stored are ignored.
        /// </summary>
        public void RemoveSymbols(List<Symbol> removeList)
        {
            var allSymbols = this.Storage.GetSymbols(false);

            for (int i = 0; i < allSymbols.Length; i++)
            {
                var symbol = allSymbols[i];
                if (removeList.Exists(s => s.GetHashCode() == symbol.GetHashCode()))
                {
                    this.Storage.Remove(symbol);
                }
            }
        }

        /// <summary>
        /// Two passes over addList: the first counts symbols of this provider's SymbolType so the
        /// array is sized exactly, and the second fills it. Example: 5 symbols with 3 matching give
        /// an array of 3. When none match, storage is not touched.
        /// </summary>
        public void AddSymbols(List<Symbol> addList, SymbolType symbolType, SymbolsStorageInsertMode insertMode)
        {
            int addCount = 0;

            for (int i = 0; i < addList.Count; i++)
            {
                var symbol = addList[i];

                if (symbol.Type == this.SymbolType)
                {
                    addCount++;
                }
            }

            if (addCount == 0)
            {
                return;
            }

            var symbols = new Symbol[addCount];
            int index = 0;

            for (int i = 0; i < addList.Count; i++)
            {
                var symbol = addList[i];

                if (symbol.Type == this.SymbolType)
                {
                    // A new Symbol is built with this provider's exchange type, gets the source's
                    // data through Map, and is bound to this provider before it is stored.
                    var newSymbol = new Symbol(symbol.Name, this.Exchange.Type, symbol.Type);
                    symbol.Map(newSymbol);
                    newSymbol.Initialize(this);
                    symbols[index++] = newSymbol;
                }
            }

            this.Storage.AddRange(symbols, this.SymbolType, insertMode);
        }

        public OrderBook CreateOrderBook(Symbol symbol)
        {
            return new OKXOrderBook(symbol);
        }

        internal async Task<OKXOrderBook?> GetOrderBookAsync(Symbol symbol, CancellationTokenSource? cancellationTokenSource = null)
        {
            // The REST snapshot (5000 levels) is kept in the book as an extra update, applied
            // before the next socket update of the same book.
            var snapshot = await GetOrderBooksAsync(symbol, cancellationTokenSource).ConfigureAwait(false);

            // Null covers both a failed REST request and a symbol whose book is not an
            // OKXOrderBook.
            if (snapshot is null || symbol.OrderBook is not OKXOrderBook book)
                return null;

            book.SetExtraUpdate(snapshot.ToOrderBookUpdate(symbol));
            return book;
        }

        private static OKXSocketRequest CreateSocketRequest(string op, OKXSocketArgs[] socketArgs)
        {
            return new OKXSocketRequest(op, socketArgs);
        }

        /// <summary>
        /// Builds up to two requests: one for the regular args when any exist, and one
        /// OKXMarkPriceSocketRequest for the mark-price args of the given symbols. When both sets
        /// are empty, the list is empty.
        /// </summary>
        private static List<ISocketRequest> CreateSocketRequests(string op, OKXSocketArgs[] socketArgs, IEnumerable<Symbol> symbols)
        {
            List<ISocketRequest> list = new(2);

            if (socketArgs.Length != 0)
            {
                list.Add(CreateSocketRequest(op, socketArgs));
            }

            var markPriceArgs = symbols.SelectMany(OKXMarketDataProviderHelper.GetMarkPriceSocketSubscriptionArgs).ToArray();

            if (markPriceArgs.Length != 0)
            {
                list.Add(new OKXMarkPriceSocketRequest(op, markPriceArgs));
            }

            return list;
        }

        /// <summary>
        /// Groups socket args per watchlist socket and creates the list the first time a socket is
        /// seen.
        /// </summary>
        private static void ListingConnectionMessageCallback(Dictionary<WatchlistWebSocketWrapper, List<OKXSocketArgs>> pairs, WatchlistWebSocketWrapper socket, IEnumerable<OKXSocketArgs> args)
        {
            if (!pairs.TryGetValue(socket, out List<OKXSocketArgs>? allArgs))
            {
                allArgs = new(512);
                pairs.Add(socket, allArgs);
            }

            allArgs.AddRange(args);
        }

        /// <summary>
        /// Groups symbols per watchlist socket in the same way as the args grouping above.
        /// </summary>
        private static void GetDictionaryItems(Dictionary<WatchlistWebSocketWrapper, List<Symbol>> dictionary, WatchlistWebSocketWrapper socket, Symbol symbol)
        {
            if (!dictionary.TryGetValue(socket, out List<Symbol>? value))
            {
                value = new(512);
                dictionary.Add(socket, value);
            }

            value.Add(symbol);
        }

        /// <summary>
        /// Combining the symbol hash with the subscription type keys each feed of a symbol
        /// separately. HashCode.Combine is seeded per process, so these keys must not be persisted.
        /// </summary>
        private static int GetSymbolHashCode(Symbol symbol, SubscriptionType type)
        {
            return HashCode.Combine(symbol.GetHashCode(), type);
        }

        private static int GetMarkPriceHashCode(Symbol symbol)
        {
            // A constant string takes the place of the subscription type, so the mark-price key
            // stays apart from the type-based keys.
            return HashCode.Combine(symbol.GetHashCode(), "mark-price");
        }

        /// <summary>
        /// Finds or creates the one combined socket of the symbol and requests only the flag types
        /// it is not yet subscribed to. Example: Trades|OrderBook with Trades already subscribed
        /// builds one OrderBook request. A new socket connects with all requests at once, and an
        /// existing one gets them through Subscribe. The result is true whenever the provider is
        /// connected.
        /// </summary>
        private Task<bool> SubscribeOneConnection(Symbol symbol, SubscriptionParams globalParams, ExchangeWebSocket.OnMessageReceivedEventHandler handler)
        {
            if (Status != ConnectionStatus.Connected)
            {
                ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotPossible, [globalParams.Type, Type, SymbolType]);
                return Task.FromResult(false);
            }

            bool hasNewSocket = false;
            var subscribeRequests = new List<ISocketRequest>();

            using (this._lockObj.EnterScope())
            {
                int symbolHash = symbol.GetHashCode();
                var socket = this._combinedUpdates.Find(w => w.OwnerHash == symbolHash);

                // Если сокет для данного символа еще не зарегистрирован в global list
                // то создадим новый и добавим его в список
                if (socket == null)
                {
                    socket = new CombinedWebSocketWrapper(symbolHash);
                    // Status events of the new socket reach the provider; UnsubscribeOneConnection
                    // detaches this handler when the socket is closed.
                    socket.StatusChanged += this.HandleConnectionStatusChanged;

                    hasNewSocket = true;
                    this._combinedUpdates.Add(socket);
                }

                // The flag value is split into single types, and each is checked and requested on
                // its own.
                foreach (var type in globalParams.Type.GetUniqueFlags())
                {
                    // Если сокет подписан на данный тип данных то пропускаем
                    if (socket.IsSubscribed(type))
                    {
                        continue;
                    }

                    var subscriptionParams = new SubscriptionParams(type, globalParams);
                    var socketArgs = OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(symbol, subscriptionParams);
                    var subscribeRequest = CreateSocketRequest("subscribe", socketArgs);
                    subscribeRequests.Add(subscribeRequest);
                }

                // Подключаемся если сокет новый
                if (hasNewSocket)
                {
                    // Connecting is done inside the lock, so another call for the same symbol sees
                    // this socket and does not create a second one.
                    socket.Connect(this.BaseSocketURL, subscribeRequests, this.Proxy, handler, 0);
                }
                else
                {
                    socket.Subscribe(subscribeRequests);
                }

                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Sends an unsubscribe request for each flag type the socket reports as unsubscribed. It
        /// returns false only when the symbol has no combined socket.
        /// </summary>
        private bool UnsubscribeOneConnection(Symbol symbol, SubscriptionParams globalParams)
        {
            using (this._lockObj.EnterScope())
            {
                int hash = symbol.GetHashCode();
                var socket = this._combinedUpdates.Find(w => w.OwnerHash == hash);

                if (socket == null)
                {
                    ProgramCore.LogManager.Logging(AppNotification.SubscriptionNotExist, [symbol, globalParams.Type]);
                    return false;
                }

                foreach (var type in globalParams.Type.GetUniqueFlags())
                {
                    if (socket.IsUnsubscribed(type))
                    {
                        var subscriptionParams = new SubscriptionParams(type, globalParams);
                        var socketArgs = OKXMarketDataProviderHelper.GetSocketSubscriptionArgs(symbol, subscriptionParams);
                        var request = CreateSocketRequest("unsubscribe", socketArgs);
                        socket.Unsubscribe(request);
                    }
                }

                // Once no subscription remains, the status handler is detached before Disconnect,
                // so the provider does not react to this deliberate close. The socket is then
                // disposed and dropped from the list.
                if (!socket.HasSubscription)
                {
                    socket.StatusChanged -= this.HandleConnectionStatusChanged;
                    socket.Disconnect();
                    socket.Dispose();

                    _ = this._combinedUpdates.Remove(socket);
                }

                return true;
            }
        }

        /// <summary>
        /// Routes one raw message by the prefix of its channel name; the first matching prefix
        /// wins. Messages without a channel, or with an unknown channel, are dropped. Only the
        /// order book handler receives the symbol and request id.
        /// </summary>
        private void ProcessWatchlistChannelAsync(Symbol symbol, ReadOnlySpan<byte> data, long reqId)
        {
            var channel = OKXMarketDataProviderHelper.ExtractChannelName(data);

            if (channel.IsEmpty)
            {
                return;
            }

            if (channel.StartsWith(OKXConsts.OrderBookChannelBytes))
            {
                HandleOrderBookMessage(symbol, data, reqId);
            }
            else if (channel.StartsWith(OKXConsts.TradeChannelBytes))
            {
                HandleTradesMessage(data);
            }
            else if (channel.StartsWith(OKXConsts.TickerChannelBytes))
            {
                HandleTickerMessage(data);
            }
            else if (channel.StartsWith(OKXConsts.FundingRateChannelBytes))
            {
                HandleFundingInfoMessage(data);
            }
            else if (channel.StartsWith(OKXConsts.MarkPriceChannelBytes))
            {
                HandleMarkPriceMessage(data);
            }
        }
    }
}

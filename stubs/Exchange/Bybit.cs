// Stand-in for Bybit's v5 servers (spot and linear futures; the BybitBraroro connection speaks the
// same dialect), served on its own port (--bybit-url) over the stand-in exchange's books, house
// participant, matching and account (ExchangeApp.cs): market time, instruments, recent trades,
// klines, tickers, risk limits; the public sockets (/v5/public/spot and /v5/public/linear:
// orderbook.N, publicTrade, tickers, ping); with the key pair it was started with (X-BAPI-SIGN as
// the connector signs): key info, member type, account info, fee rate, wallet, positions,
// leverage, open orders, executions, orders created, amended and cancelled (one, a batch, all) and
// the private socket (/v5/private: auth, then order, execution, position and wallet). Stop orders
// (order/create with a trigger price, StopOrder and tpslOrder on the lists and cancel-all, and the
// position's stop loss set by position/trading-stop) are the shared conditional orders of AlgoOrders.cs.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class Bybit
{
    public static void Map(WebApplication app, string url, Market spot, Market futures) => ExchangeApp.MapDialect(app, url,
        (context, path) => (path.EndsWith("/spot", StringComparison.Ordinal) ? spot : futures).BybitSocketAsync(context, path.EndsWith("/private", StringComparison.Ordinal) ? spot : null, futures),
        (context, path, body) =>
        {
            var args = body.Length > 0 ? JsonNode.Parse(body)!.AsObject() : [];
            foreach (var (key, value) in context.Request.Query)
                args[key] = value.ToString();
            // The unified wallet (no category) is read under the futures market's lock, from each market's last part.
            var market = args["category"]?.ToString() == "spot" ? spot : futures;
            return (200, market.BybitRest(context.Request, path, body, args, spot, futures));
        }, () => { spot.BybitTick(); futures.BybitTick(); });
}

internal sealed partial class Market
{
    private readonly ConcurrentDictionary<Client, byte> _bybitClients = new();
    private readonly Dictionary<string, (Dictionary<decimal, decimal> Bids, Dictionary<decimal, decimal> Asks, long LastTrade)> _bybitSeen = [];
    private int _bybitTicks;
    /// <summary>The stopOrderType of each conditional order placed here: Stop, tpslOrder, or StopLoss (a position's, from trading-stop).</summary>
    private readonly Dictionary<long, string> _bybitStopTypes = [];
    private (string Coin, decimal Wallet, decimal Locked, decimal Unrealized)[] _bybitWalletPart = [];

    private string BybitCategory => _futures ? "linear" : "spot";

    private static JsonObject BybitReply(JsonNode? result, int code = 0, string message = "OK") => new()
    {
        ["retCode"] = code, ["retMsg"] = message, ["result"] = result ?? new JsonObject(), ["retExtInfo"] = new JsonObject(), ["time"] = Clock.Now,
    };

    private static JsonObject BybitList(IEnumerable<JsonNode> items, string? category = null) => new() { ["category"] = category, ["list"] = new JsonArray(items.ToArray()) };

    public JsonNode BybitRest(HttpRequest request, string path, string body, JsonObject args, Market spot, Market futures)
    {
        var symbol = args["symbol"]?.ToString();
        var book = symbol is not null && _books.TryGetValue(symbol, out var entry) ? entry.Book : null;
        lock (Sync)
        {
            switch (path)
            {
                case "/v5/market/time":
                    return BybitReply(new JsonObject { ["timeSecond"] = (Clock.Now / 1000).ToString(CultureInfo.InvariantCulture), ["timeNano"] = (Clock.Now * 1_000_000).ToString(CultureInfo.InvariantCulture) });
                case "/v5/market/instruments-info":
                    // Every symbol trades: none is in a pre-launch (or other) status asked for.
                    return BybitReply(BybitList(_books.Values.Where(_ => args["status"] is null || args["status"]!.ToString() == "Trading").Select(b => (JsonNode)new JsonObject
                    {
                        ["symbol"] = b.Book.Symbol, ["baseCoin"] = b.Base, ["quoteCoin"] = "USDT", ["status"] = "Trading", ["contractType"] = _futures ? "LinearPerpetual" : null,
                        ["launchTime"] = _futures ? "1585526400000" : null, ["deliveryTime"] = _futures ? "0" : null, ["settleCoin"] = _futures ? "USDT" : null,
                        ["priceFilter"] = new JsonObject { ["tickSize"] = D(b.Book.Tick), ["minPrice"] = D(b.Book.Tick), ["maxPrice"] = "1000000" },
                        ["lotSizeFilter"] = new JsonObject
                        {
                            ["basePrecision"] = D(b.Book.Step), ["qtyStep"] = D(b.Book.Step), ["minOrderQty"] = D(b.Book.Step), ["maxOrderQty"] = "1000", ["minNotionalValue"] = "5",
                        },
                        ["leverageFilter"] = _futures ? new JsonObject { ["minLeverage"] = "1", ["maxLeverage"] = "100.00", ["leverageStep"] = "0.01" } : null,
                    }), BybitCategory));
                case "/v5/market/recent-trade" or "/v5/market/kline" or "/v5/market/orderbook" when book is null:
                    return BybitReply(null, 10001, "Not supported symbols");
                case "/v5/market/recent-trade":
                    return BybitReply(BybitList(book!.Trades.TakeLast(int.TryParse(args["limit"]?.ToString(), out var n) ? n : 60).Reverse().Select(t => (JsonNode)new JsonObject
                    {
                        ["execId"] = t.Id.ToString(CultureInfo.InvariantCulture), ["symbol"] = book.Symbol, ["price"] = D(t.Price), ["size"] = D(t.Quantity),
                        ["side"] = t.BuyerIsMaker ? "Sell" : "Buy", ["time"] = t.Time.ToString(CultureInfo.InvariantCulture), ["isBlockTrade"] = false,
                    }), BybitCategory));
                case "/v5/market/kline":
                    var interval = args["interval"]?.ToString() ?? "1";
                    var klines = Klines(book!, new Dictionary<string, string>
                    {
                        ["interval"] = interval switch { "D" => "1d", "W" => "1w", "M" => "1M", _ => interval + "m" }, ["limit"] = args["limit"]?.ToString() ?? "200",
                        ["startTime"] = args["start"]?.ToString() ?? "0", ["endTime"] = args["end"]?.ToString() ?? long.MaxValue.ToString(CultureInfo.InvariantCulture),
                    }).AsArray();
                    return BybitReply(new JsonObject
                    {
                        ["category"] = BybitCategory, ["symbol"] = book!.Symbol,
                        ["list"] = new JsonArray(klines.Reverse().Select(k => (JsonNode)new JsonArray(k![0]!.ToString(), k[1]!.DeepClone(), k[2]!.DeepClone(), k[3]!.DeepClone(), k[4]!.DeepClone(), k[5]!.DeepClone(), k[7]!.DeepClone())).ToArray()),
                    });
                case "/v5/market/tickers":
                    return BybitReply(BybitList(_books.Values.Where(b => book is null || b.Book == book).Select(b => BybitTicker(b.Book)), BybitCategory));
                case "/v5/market/risk-limit":
                    // Each symbol gets one fixed tier. Bybit lists several risk-limit tiers per
                    // symbol.
                    return BybitReply(BybitList(_books.Keys.Where(s => symbol is null || s == symbol).Select(s => (JsonNode)new JsonObject
                    {
                        ["id"] = 1, ["symbol"] = s, ["riskLimitValue"] = "2000000", ["maintenanceMargin"] = "0.005", ["initialMargin"] = "0.01", ["isLowestRisk"] = 1, ["maxLeverage"] = "100.00",
                    }), BybitCategory));
            }

            if (request.Headers["X-BAPI-API-KEY"] != _options.ApiKey)
                return BybitReply(null, 10003, "API key is invalid.");
            var payload = request.Method == "POST" ? body : request.QueryString.Value?.TrimStart('?') ?? string.Empty;
            // The timestamp is only part of the signed text and is never compared with the clock
            // or the recv window. Bybit refuses a request outside that window, with 10002.
            if (request.Headers["X-BAPI-SIGN"] != Sign($"{request.Headers["X-BAPI-TIMESTAMP"]}{_options.ApiKey}{request.Headers["X-BAPI-RECV-WINDOW"]}{payload}"))
                return BybitReply(null, 10004, "error sign! origin_string[...]");
            switch (path)
            {
                case "/v5/user/query-api":
                    return BybitReply(new JsonObject
                    {
                        ["id"] = "1", ["note"] = "stand-in", ["apiKey"] = _options.ApiKey, ["readOnly"] = 0, ["type"] = 1, ["isMaster"] = true,
                        ["permissions"] = new JsonObject { ["ContractTrade"] = new JsonArray("Order", "Position"), ["Spot"] = new JsonArray("SpotTrade"), ["Wallet"] = new JsonArray("AccountTransfer") },
                    });
                case "/v5/user/get-member-type":
                    return BybitReply(new JsonObject { ["accounts"] = new JsonArray(new JsonObject { ["uid"] = "1", ["accountType"] = new JsonArray("UNIFIED", "FUND") }) });
                case "/v5/account/info":
                    return BybitReply(new JsonObject { ["unifiedMarginStatus"] = 4, ["marginMode"] = "REGULAR_MARGIN", ["isMasterTrader"] = false, ["spotHedgingStatus"] = "OFF", ["updatedTime"] = Clock.Now.ToString(CultureInfo.InvariantCulture) });
                case "/v5/account/fee-rate":
                    // Fee rates are always 0 here, and executions carry execFee 0. Bybit charges a
                    // maker and a taker fee by account tier.
                    return BybitReply(BybitList(_books.Keys.Select(s => (JsonNode)new JsonObject { ["symbol"] = s, ["takerFeeRate"] = "0", ["makerFeeRate"] = "0" }), BybitCategory));
                case "/v5/account/wallet-balance":
                    return BybitReply(BybitList([BybitWallet(spot, futures)]));
                case "/v5/position/list":
                    return BybitReply(BybitList(_futures ? _books.Keys.Where(s => symbol is null || s == symbol).Select(BybitPosition) : [], BybitCategory));
                case "/v5/order/realtime":
                    // Without a filter, the plain orders and the waiting stop orders.
                    var filter = args["orderFilter"]?.ToString();
                    // The limit and cursor are ignored, so every open order comes back in one
                    // page. Bybit pages this list, 20 by default.
                    return BybitReply(BybitList(_orders.Values.Where(o => o.Status is "NEW" or "PARTIALLY_FILLED" && (symbol is null || o.Symbol == symbol) && filter is null or "Order")
                        .Reverse().Select(BybitOrder).Concat(BybitStops(symbol, filter).Reverse().Select(BybitStop)), BybitCategory));
                case "/v5/execution/list":
                    // The limit and cursor are ignored: at most the latest 100 fills come back, in
                    // one page. Bybit pages this list, 50 by default.
                    return BybitReply(BybitList(_accountFills.Where(f => symbol is null || f.Order.Symbol == symbol).TakeLast(100).Reverse().Select(f => BybitExecution(f.Id, f.Order, f.Fill, f.Time)), BybitCategory));
                case "/v5/position/set-leverage" when book is not null:
                    var leverage = (int)decimal.Parse(args["buyLeverage"]?.ToString() ?? "20", CultureInfo.InvariantCulture);
                    _positions[book.Symbol] = _positions.GetValueOrDefault(book.Symbol) with { Leverage = leverage };
                    return BybitReply(new JsonObject { ["symbol"] = book.Symbol, ["leverage"] = leverage.ToString(CultureInfo.InvariantCulture) });
                case "/v5/order/create" when args["triggerPrice"] is not null && book is not null:
                    return BybitPlaceStop(book, args);
                case "/v5/position/trading-stop" when book is not null && _futures:
                    return BybitPositionStop(book, args);
                case "/v5/order/create" when book is not null:
                    return BybitPlace(book, args, null);
                case "/v5/order/amend":
                    return BybitAmend(args);
                case "/v5/order/amend-batch":
                    return BybitBatch(args, BybitAmend);
                case "/v5/order/cancel":
                    return BybitCancel(args);
                case "/v5/order/cancel-batch":
                    return BybitBatch(args, BybitCancel);
                case "/v5/order/cancel-all":
                    // Without a filter (or with Order) the plain orders; with StopOrder or tpslOrder those stop orders.
                    var cancelled = args["orderFilter"]?.ToString() is null or "Order"
                        ? _orders.Values.Where(o => (symbol is null || o.Symbol == symbol) && Cancel(o)).ToList()
                        : BybitStops(symbol, args["orderFilter"]!.ToString()).ToList().Where(CancelAlgo).ToList();
                    return BybitReply(new JsonObject
                    {
                        ["list"] = new JsonArray(cancelled.Select(o => (JsonNode)new JsonObject { ["orderId"] = o.Id.ToString(CultureInfo.InvariantCulture), ["orderLinkId"] = o.ClientId }).ToArray()), ["success"] = "1",
                    });
            }

            return BybitReply(null, 10001, $"{request.Method} {path} is not served by the stand-in exchange.");
        }
    }

    private JsonObject BybitPlace(OrderBook book, JsonObject args, long? orderId)
    {
        var type = args["orderType"]?.ToString() == "Market" ? "MARKET" : "LIMIT";
        var timeInForce = args["timeInForce"]?.ToString() switch { "IOC" => "IOC", "FOK" => "FOK", "PostOnly" => "GTX", _ => type == "LIMIT" ? "GTC" : "IOC" };
        var (status, reply) = PlaceOrder(book, new Dictionary<string, string>
        {
            ["side"] = args["side"]?.ToString() == "Buy" ? "BUY" : "SELL", ["type"] = type, ["timeInForce"] = timeInForce, ["quantity"] = args["qty"]?.ToString() ?? "0",
            ["price"] = args["price"]?.ToString() ?? "0", ["newClientOrderId"] = args["orderLinkId"]?.ToString() ?? Guid.NewGuid().ToString("N"),
            ["reduceOnly"] = args["reduceOnly"]?.ToString() == "true" ? "true" : "false",
        }, orderId);
        return status == 200
            ? BybitReply(new JsonObject { ["orderId"] = reply["orderId"]!.ToString(), ["orderLinkId"] = reply["clientOrderId"]!.ToString() })
            : BybitReply(null, status == 400 && reply["code"]?.GetValue<int>() == -2010 ? 170131 : 10001, reply["msg"]?.ToString() ?? "rejected");
    }

    private Order? BybitFind(JsonNode args) => Find(args["orderId"]?.ToString(), args["orderLinkId"]?.ToString());

    private JsonObject BybitCancel(JsonNode args)
    {
        var order = BybitFind(args) is { } plain && Cancel(plain) ? plain
            : FindAlgo(args["orderId"]?.ToString(), args["orderLinkId"]?.ToString()) is { } stop && _bybitStopTypes.ContainsKey(stop.Id) && CancelAlgo(stop) ? stop : null;
        return order is not null
            ? BybitReply(new JsonObject { ["orderId"] = order.Id.ToString(CultureInfo.InvariantCulture), ["orderLinkId"] = order.ClientId })
            : BybitReply(null, 110001, "Order does not exist.");
    }

    /// <summary>The waiting stop orders placed here (of one symbol or all) that the order filter names (none: all of them).</summary>
    private IEnumerable<Order> BybitStops(string? symbol, string? filter) => OpenAlgos(symbol).Where(o => _bybitStopTypes.TryGetValue(o.Id, out var type)
        && (filter is null || (filter == "tpslOrder" ? type == "tpslOrder" : filter == "StopOrder" && type != "tpslOrder")));

    /// <summary>
    /// A conditional order: it rises to its trigger (triggerDirection 1) or falls to it (2; on spot, which sends none, the side of
    /// the last price it lies on); a spot market buy's qty is in USDT at the trigger price; closeOnTrigger with no qty closes the position.
    /// </summary>
    private JsonObject BybitPlaceStop(OrderBook book, JsonObject args)
    {
        decimal.TryParse(args["triggerPrice"]?.ToString(), CultureInfo.InvariantCulture, out var trigger);
        decimal.TryParse(args["qty"]?.ToString(), CultureInfo.InvariantCulture, out var quantity);
        decimal.TryParse(args["price"]?.ToString(), CultureInfo.InvariantCulture, out var price);
        var buy = args["side"]?.ToString() == "Buy";
        var limit = args["orderType"]?.ToString() == "Limit";
        if (!_futures && buy && !limit && trigger > 0)
            quantity = Math.Round(quantity / trigger / book.Step) * book.Step;
        var closePosition = args["closeOnTrigger"]?.ToString() == "true" && quantity == 0;
        var rises = args["triggerDirection"]?.ToString() is { } direction ? direction == "1" : trigger > book.LastPrice;
        var stop = new Order
        {
            Id = Interlocked.Increment(ref _nextOrderId), ClientId = args["orderLinkId"]?.ToString() ?? Guid.NewGuid().ToString("N"), Symbol = book.Symbol, Buy = buy,
            Type = AlgoType(buy, rises, limit), TimeInForce = limit ? "GTC" : "IOC", Price = limit ? price : 0, Quantity = quantity, StopPrice = trigger, ClosePosition = closePosition,
            ReduceOnly = args["reduceOnly"]?.ToString() == "true" || args["closeOnTrigger"]?.ToString() == "true", IsAccount = true,
        };
        _bybitStopTypes[stop.Id] = args["orderFilter"]?.ToString() == "tpslOrder" ? "tpslOrder" : "Stop";
        return PlaceAlgo(book, stop) switch
        {
            AlgoRefusal.Filter => BybitReply(null, 10001, "Qty or trigger price invalid."),
            AlgoRefusal.WouldTrigger => BybitReply(null, 110093, $"expect {(rises ? "Rising" : "Falling")}, but trigger_price[{D(trigger)}] {(rises ? "<=" : ">=")} current[{D(book.LastPrice)}]"),
            _ => BybitReply(new JsonObject { ["orderId"] = stop.Id.ToString(CultureInfo.InvariantCulture), ["orderLinkId"] = stop.ClientId }),
        };
    }

    /// <summary>The position's stop loss (tpslMode Full): one stop that closes the whole position, set anew by each call (a stopLoss of 0 takes it off).</summary>
    private JsonObject BybitPositionStop(OrderBook book, JsonObject args)
    {
        var held = _positions.GetValueOrDefault(book.Symbol).Amount;
        if (held == 0)
            return BybitReply(null, 10001, "can not set tp/sl/ts for zero position");
        decimal.TryParse(args["stopLoss"]?.ToString(), CultureInfo.InvariantCulture, out var trigger);
        var old = BybitStops(book.Symbol, "StopOrder").Where(o => _bybitStopTypes[o.Id] == "StopLoss").ToList();
        if (trigger == 0)
        {
            old.ForEach(o => CancelAlgo(o));
            return BybitReply(new JsonObject());
        }

        var stop = new Order
        {
            Id = Interlocked.Increment(ref _nextOrderId), ClientId = string.Empty, Symbol = book.Symbol, Buy = held < 0, Type = AlgoType(held < 0, held < 0, false), TimeInForce = "IOC",
            StopPrice = trigger, ClosePosition = true, ReduceOnly = true, IsAccount = true,
        };
        _bybitStopTypes[stop.Id] = "StopLoss";
        if (PlaceAlgo(book, stop) is { } refused)
            return BybitReply(null, 10001, refused == AlgoRefusal.WouldTrigger
                ? $"StopLoss:{D(trigger)} set for {(held > 0 ? "Buy" : "Sell")} position should be {(held > 0 ? "lower" : "higher")} than base_price:{D(book.LastPrice)}"
                : "StopLoss price invalid.");
        old.ForEach(o => CancelAlgo(o));
        return BybitReply(new JsonObject());
    }

    /// <summary>The order keeps its id and link id, at its new price and quantity.</summary>
    private JsonObject BybitAmend(JsonNode args)
    {
        // Only plain orders are found here, and a triggerPrice is ignored. Bybit can also amend a
        // conditional order and its trigger price.
        if (BybitFind(args) is not { } old || !Cancel(old))
            return BybitReply(null, 110001, "Order does not exist.");
        return BybitPlace(_books[old.Symbol].Book, new JsonObject
        {
            ["side"] = old.Buy ? "Buy" : "Sell", ["orderType"] = "Limit", ["orderLinkId"] = old.ClientId,
            ["timeInForce"] = old.TimeInForce switch { "GTX" => "PostOnly", var t => t }, ["reduceOnly"] = old.ReduceOnly ? "true" : "false",
            ["qty"] = args["qty"]?.ToString() ?? D(old.Quantity - old.Filled), ["price"] = args["price"]?.ToString() ?? D(old.Price),
        }, old.Id);
    }

    private JsonObject BybitBatch(JsonObject args, Func<JsonNode, JsonObject> each)
    {
        var replies = (args["request"] as JsonArray ?? []).Select(x => (x!, Reply: each(x!))).ToList();
        var reply = BybitReply(BybitList(replies.Select(r => (JsonNode)new JsonObject
        {
            ["category"] = BybitCategory, ["symbol"] = r.Item1["symbol"]?.DeepClone(),
            ["orderId"] = r.Reply["result"]?["orderId"]?.DeepClone() ?? "", ["orderLinkId"] = r.Reply["result"]?["orderLinkId"]?.DeepClone() ?? "",
        })));
        reply["retExtInfo"] = BybitList(replies.Select(r => (JsonNode)new JsonObject { ["code"] = r.Reply["retCode"]!.DeepClone(), ["msg"] = r.Reply["retMsg"]!.DeepClone() }));
        reply["ext_info"] = reply["retExtInfo"]!.DeepClone();
        return reply;
    }

    private JsonNode BybitTicker(OrderBook book)
    {
        var day = book.Trades.Where(t => t.Time >= Clock.Now - 86_400_000).ToList();
        var open = day.Count > 0 ? day[0].Price : book.LastPrice;
        // The mark and index price are the last price, and the funding rate is a fixed value.
        // Bybit derives the mark price from an index and sets funding from the market.
        return new JsonObject
        {
            ["symbol"] = book.Symbol, ["lastPrice"] = D(book.LastPrice), ["prevPrice24h"] = D(open), ["price24hPcnt"] = D(open == 0 ? 0 : Math.Round((book.LastPrice - open) / open, 4)),
            ["highPrice24h"] = D(day.Count > 0 ? day.Max(t => t.Price) : book.LastPrice), ["lowPrice24h"] = D(day.Count > 0 ? day.Min(t => t.Price) : book.LastPrice),
            ["volume24h"] = D(day.Sum(t => t.Quantity)), ["turnover24h"] = D(day.Sum(t => t.Quantity * t.Price)), ["bid1Price"] = D(book.BestBid ?? 0), ["ask1Price"] = D(book.BestAsk ?? 0),
            ["markPrice"] = _futures ? D(book.LastPrice) : null, ["indexPrice"] = _futures ? D(book.LastPrice) : null, ["fundingRate"] = _futures ? "0.0001" : null,
            ["nextFundingTime"] = _futures ? (Clock.Now / 28_800_000 * 28_800_000 + 28_800_000).ToString(CultureInfo.InvariantCulture) : null,
        };
    }

    /// <summary>The unified wallet: the spot market's coins, with the futures market's result in its USDT (each market's part as its last tick or change left it).</summary>
    private static JsonNode BybitWallet(Market spot, Market futures)
    {
        var coins = spot._bybitWalletPart.Concat(futures._bybitWalletPart).GroupBy(c => c.Coin)
            .Select(g => (Coin: g.Key, Wallet: g.Sum(c => c.Wallet), Locked: g.Sum(c => c.Locked), Unrealized: g.Sum(c => c.Unrealized))).ToList();
        var usdt = coins.FirstOrDefault(c => c.Coin == "USDT");
        // The totals come from USDT alone, and the margin fields are fixed at 0. Bybit values
        // every coin in USD for its totals and reports the margin held by orders and positions.
        return new JsonObject
        {
            ["accountType"] = "UNIFIED", ["totalEquity"] = D(usdt.Wallet + usdt.Unrealized), ["totalWalletBalance"] = D(usdt.Wallet), ["totalMarginBalance"] = D(usdt.Wallet + usdt.Unrealized),
            ["totalAvailableBalance"] = D(usdt.Wallet - usdt.Locked + Math.Min(0, usdt.Unrealized)),
            ["coin"] = new JsonArray(coins.Select(c => (JsonNode)new JsonObject
            {
                ["coin"] = c.Coin, ["equity"] = D(c.Wallet + c.Unrealized), ["walletBalance"] = D(c.Wallet), ["locked"] = D(c.Locked), ["totalOrderIM"] = "0",
                ["totalPositionIM"] = "0", ["unrealisedPnl"] = D(c.Unrealized), ["availableToWithdraw"] = D(c.Wallet - c.Locked),
            }).ToArray()),
        };
    }

    private void BybitUpdateWalletPart() => _bybitWalletPart = _futures
        ? [("USDT", _balances["USDT"] - 100_000m, 0m, _positions.Keys.Sum(Unrealized))]
        : _balances.Select(b => (b.Key, b.Value, Locked(b.Key), 0m)).ToArray();

    private JsonNode BybitPosition(string symbol)
    {
        var (amount, entry, leverage) = _positions.GetValueOrDefault(symbol, (0m, 0m, 20));
        return new JsonObject
        {
            ["category"] = "linear", ["symbol"] = symbol, ["side"] = amount > 0 ? "Buy" : amount < 0 ? "Sell" : "", ["size"] = D(Math.Abs(amount)), ["avgPrice"] = D(entry), ["entryPrice"] = D(entry),
            ["positionValue"] = D(Math.Abs(amount) * entry), ["unrealisedPnl"] = D(Unrealized(symbol)), ["leverage"] = (leverage == 0 ? 20 : leverage).ToString(CultureInfo.InvariantCulture),
            ["markPrice"] = D(_books[symbol].Book.LastPrice), ["positionIdx"] = 0, ["tradeMode"] = 0, ["adlRankIndicator"] = amount == 0 ? 0 : 2, ["positionStatus"] = "Normal",
            ["updatedTime"] = Clock.Now.ToString(CultureInfo.InvariantCulture),
        };
    }

    private JsonNode BybitOrder(Order o) => new JsonObject
    {
        ["category"] = BybitCategory, ["orderId"] = o.Id.ToString(CultureInfo.InvariantCulture), ["orderLinkId"] = o.ClientId, ["symbol"] = o.Symbol, ["price"] = D(o.Price),
        ["qty"] = D(o.Quantity), ["side"] = o.Buy ? "Buy" : "Sell", ["orderType"] = o.Type == "MARKET" ? "Market" : "Limit",
        ["orderStatus"] = o.Status switch { "NEW" => "New", "PARTIALLY_FILLED" => "PartiallyFilled", "FILLED" => "Filled", _ => "Cancelled" },
        ["cancelType"] = o.Status is "CANCELED" or "EXPIRED" ? "CancelByUser" : "UNKNOWN", ["timeInForce"] = o.TimeInForce switch { "GTX" => "PostOnly", var t => t },
        ["cumExecQty"] = D(o.Filled), ["cumExecValue"] = D(o.QuoteFilled), ["avgPrice"] = D(o.Filled == 0 ? 0 : o.QuoteFilled / o.Filled), ["leavesQty"] = D(o.Status is "NEW" or "PARTIALLY_FILLED" ? o.Remaining : 0),
        ["reduceOnly"] = o.ReduceOnly, ["stopOrderType"] = "", ["triggerPrice"] = "", ["positionIdx"] = 0,
        ["createdTime"] = o.Time.ToString(CultureInfo.InvariantCulture), ["updatedTime"] = o.UpdateTime.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>A stop order as Bybit shows it: Untriggered while it waits, then Triggered (its order is placed under an id of its own) or Deactivated.</summary>
    private JsonNode BybitStop(Order o)
    {
        var reply = BybitOrder(o);
        var type = _bybitStopTypes[o.Id];
        reply["orderType"] = AlgoIsLimit(o) ? "Limit" : "Market";
        reply["orderStatus"] = o.Status switch { "NEW" => "Untriggered", "TRIGGERED" or "FINISHED" => "Triggered", _ => "Deactivated" };
        reply["cancelType"] = o.Status == "CANCELED" ? "CancelByUser" : "UNKNOWN";
        reply["leavesQty"] = D(o.Status == "NEW" ? o.Quantity : 0);
        reply["stopOrderType"] = type;
        reply["triggerPrice"] = D(o.StopPrice);
        reply["triggerDirection"] = AlgoRises(o) ? 1 : 2;
        reply["triggerBy"] = "LastPrice";
        reply["closeOnTrigger"] = o.ClosePosition;
        return reply;
    }

    private JsonNode BybitExecution(long id, Order order, Fill fill, long time) => new JsonObject
    {
        ["category"] = BybitCategory, ["symbol"] = order.Symbol, ["orderId"] = order.Id.ToString(CultureInfo.InvariantCulture), ["orderLinkId"] = order.ClientId,
        ["side"] = order.Buy ? "Buy" : "Sell", ["execId"] = id.ToString(CultureInfo.InvariantCulture), ["execPrice"] = D(fill.Price), ["execQty"] = D(fill.Quantity),
        ["execValue"] = D(fill.Price * fill.Quantity), ["execFee"] = "0", ["feeRate"] = "0", ["execType"] = "Trade", ["isMaker"] = fill.Maker == order,
        ["orderPrice"] = D(order.Price), ["orderQty"] = D(order.Quantity), ["leavesQty"] = D(order.Remaining), ["orderType"] = order.Type == "MARKET" ? "Market" : "Limit",
        ["execTime"] = time.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Every 100 ms: the changed levels (against what the sockets were last sent), the new trades and, each second, the tickers.</summary>
    public void BybitTick()
    {
        var second = ++_bybitTicks % 10 == 0;
        lock (Sync)
        {
            BybitUpdateWalletPart();
            foreach (var (book, _, _) in _books.Values)
            {
                var (bids, asks) = (book.Levels(true, 1000).ToDictionary(x => x.Price, x => x.Quantity), book.Levels(false, 1000).ToDictionary(x => x.Price, x => x.Quantity));
                var lastTrade = book.Trades.Count > 0 ? book.Trades[^1].Id : 0;
                if (!_bybitSeen.TryGetValue(book.Symbol, out var seen))
                {
                    _bybitSeen[book.Symbol] = (bids, asks, lastTrade);
                    continue;
                }

                JsonArray Changes(Dictionary<decimal, decimal> before, Dictionary<decimal, decimal> now) => new(before.Keys.Union(now.Keys)
                    .Where(p => before.GetValueOrDefault(p) != now.GetValueOrDefault(p)).Select(p => (JsonNode)new JsonArray(D(p), D(now.GetValueOrDefault(p)))).ToArray());
                var (bidChanges, askChanges) = (Changes(seen.Bids, bids), Changes(seen.Asks, asks));
                // Every depth gets the same changes, from up to 1000 levels a side. Bybit keeps
                // each orderbook.N topic to its top N levels, so orderbook.1 carries only the best
                // bid and ask.
                if (bidChanges.Count + askChanges.Count > 0)
                    foreach (var depth in new[] { 1, 50, 200, 500, 1000 })
                        BybitBroadcast($"orderbook.{depth}.{book.Symbol}", "delta", new JsonObject
                        {
                            ["s"] = book.Symbol, ["b"] = bidChanges.DeepClone(), ["a"] = askChanges.DeepClone(), ["u"] = book.UpdateId, ["seq"] = book.UpdateId,
                        });
                var trades = book.Trades.Where(t => t.Id > seen.LastTrade).Select(t => (JsonNode)new JsonObject
                {
                    ["T"] = t.Time, ["s"] = book.Symbol, ["S"] = t.BuyerIsMaker ? "Sell" : "Buy", ["v"] = D(t.Quantity), ["p"] = D(t.Price),
                    ["i"] = t.Id.ToString(CultureInfo.InvariantCulture), ["BT"] = false,
                }).ToArray();
                if (trades.Length > 0)
                    BybitBroadcast("publicTrade." + book.Symbol, "snapshot", new JsonArray(trades));
                // Tickers go out as a full snapshot once a second, on spot and linear alike.
                // Bybit's linear tickers send deltas after the first snapshot.
                if (second)
                    BybitBroadcast("tickers." + book.Symbol, "snapshot", BybitTicker(book));
                _bybitSeen[book.Symbol] = (bids, asks, lastTrade);
            }
        }
    }

    private void BybitBroadcast(string topic, string type, JsonNode data)
    {
        foreach (var client in _bybitClients.Keys.Where(c => c.Streams.Contains(topic)))
            client.Send(new JsonObject { ["topic"] = topic, ["type"] = type, ["ts"] = Clock.Now, ["data"] = data.DeepClone(), ["cts"] = Clock.Now });
    }

    private JsonNode BybitSnapshot(string topic)
    {
        var parts = topic.Split('.');
        var book = _books[parts[2]].Book;
        JsonArray Side(bool bids) => new(book.Levels(bids, int.Parse(parts[1], CultureInfo.InvariantCulture)).Select(l => (JsonNode)new JsonArray(D(l.Price), D(l.Quantity))).ToArray());
        return new JsonObject
        {
            ["topic"] = topic, ["type"] = "snapshot", ["ts"] = Clock.Now, ["cts"] = Clock.Now,
            ["data"] = new JsonObject { ["s"] = book.Symbol, ["b"] = Side(true), ["a"] = Side(false), ["u"] = book.UpdateId, ["seq"] = book.UpdateId },
        };
    }

    /// <summary>
    /// A public socket of this market, or (with the spot market given) the private socket, whose
    /// client, once authorised, gets both markets' account changes.
    /// </summary>
    public async Task BybitSocketAsync(HttpContext context, Market? spot, Market futures)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var client = new Client(socket, false) { UserStream = spot is not null };
        var markets = spot is null ? [this] : new[] { spot, this };
        Action<Order, Fill?>[] handlers = markets.Select(m => (Action<Order, Fill?>)((order, fill) => m.BybitUserUpdate(client, order, fill, () => BybitWallet(spot!, futures)))).ToArray();
        Action<Order, string?>[] stopHandlers = markets.Select(m => (Action<Order, string?>)((stop, _) => m.BybitStopUpdate(client, stop))).ToArray();
        if (spot is null)
            _bybitClients[client] = 0;
        var sending = client.RunAsync(context.RequestAborted);
        var authorised = false;
        try
        {
            await foreach (var request in socket.RequestsAsync(context.RequestAborted).ConfigureAwait(false))
            {
                var op = request["op"]?.ToString();
                var topics = (request["args"] as JsonArray ?? []).Select(x => x?.ToString() ?? string.Empty).ToArray();
                var reply = new JsonObject { ["success"] = true, ["ret_msg"] = "", ["conn_id"] = "stand-in", ["req_id"] = request["req_id"]?.DeepClone(), ["op"] = op };
                switch (op)
                {
                    case "ping":
                        if (spot is null)
                            reply["ret_msg"] = "pong";
                        else
                            reply = new JsonObject { ["req_id"] = request["req_id"]?.DeepClone(), ["op"] = "pong", ["args"] = new JsonArray(Clock.Now.ToString(CultureInfo.InvariantCulture)), ["conn_id"] = "stand-in" };
                        client.Send(reply);
                        break;
                    case "auth" when spot is not null:
                        authorised = topics.Length == 3 && topics[0] == _options.ApiKey && long.TryParse(topics[1], out var expires) && expires > Clock.Now
                                     && topics[2] == Sign("GET/realtime" + topics[1]);
                        if (authorised && client.Streams.Add("auth"))
                            for (var i = 0; i < markets.Length; i++)
                            {
                                markets[i].AccountChanged += handlers[i];
                                markets[i].AlgoChanged += stopHandlers[i];
                            }
                        reply["success"] = authorised;
                        reply["ret_msg"] = authorised ? "" : "Invalid apikey or signature";
                        client.Send(reply);
                        break;
                    case "subscribe" or "unsubscribe":
                        lock (Sync)
                        {
                            foreach (var topic in topics)
                                _ = op == "subscribe" ? client.Streams.Add(topic) : client.Streams.Remove(topic);
                            reply["success"] = spot is null || authorised;
                            client.Send(reply);
                            if (op == "subscribe" && spot is null)
                                foreach (var topic in topics)
                                    if (topic.StartsWith("orderbook.", StringComparison.Ordinal) && topic.Split('.') is [_, _, var name] && _books.ContainsKey(name))
                                        client.Send(BybitSnapshot(topic));
                                    else if (topic.StartsWith("tickers.", StringComparison.Ordinal) && _books.TryGetValue(topic[8..], out var b))
                                        client.Send(new JsonObject { ["topic"] = topic, ["type"] = "snapshot", ["ts"] = Clock.Now, ["data"] = BybitTicker(b.Book) });
                        }

                        break;
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or System.Text.Json.JsonException)
        {
        }

        for (var i = 0; i < markets.Length; i++)
        {
            markets[i].AccountChanged -= handlers[i];
            markets[i].AlgoChanged -= stopHandlers[i];
        }
        _bybitClients.TryRemove(client, out _);
        client.Complete();
        await sending.ConfigureAwait(false);
    }

    /// <summary>Sends a stop order's change (placed here; a trigger's finish is told by its order) to a private socket's order topic.</summary>
    private void BybitStopUpdate(Client client, Order stop)
    {
        if (client.Streams.Contains("order") && _bybitStopTypes.ContainsKey(stop.Id) && stop.Status != "FINISHED")
            client.Send(new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["topic"] = "order", ["creationTime"] = Clock.Now, ["data"] = new JsonArray(BybitStop(stop)) });
    }

    /// <summary>Sends an order change (and on a fill the execution, position and wallet) to a private socket's subscribed topics.</summary>
    private void BybitUserUpdate(Client client, Order order, Fill? fill, Func<JsonNode> wallet)
    {
        void Send(string topic, params JsonNode[] data)
        {
            if (client.Streams.Contains(topic))
                client.Send(new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["topic"] = topic, ["creationTime"] = Clock.Now, ["data"] = new JsonArray(data) });
        }

        Send("order", BybitOrder(order));
        if (fill is null)
            return;
        Send("execution", BybitExecution(_accountFills.Count, order, fill, Clock.Now));
        if (_futures)
            Send("position", BybitPosition(order.Symbol));
        BybitUpdateWalletPart();
        Send("wallet", wallet());
    }
}

// Stand-in for Bitget's v2 servers (spot under /api/v2/spot, USDT futures under /api/v2/mix),
// served on its own port (--bitget-url) over the stand-in exchange's books, house participant,
// matching and account (ExchangeApp.cs): time, symbols and contracts, fills, candles; the public
// socket (/v2/ws/public: books, trade, ticker, text ping); with the key pair and passphrase it was
// started with (ACCESS-SIGN, base64 HMAC as the connector signs): account info, assets and
// accounts, positions, leverage, pending orders, fills, orders placed, modified and cancelled (one,
// a batch, a symbol's), and the private socket (/v2/ws/private: login, then account, positions,
// orders, orders-algo and fill). Plan orders (spot and futures place-plan-order, the position's
// stop loss or take profit by place-tpsl-order, the pending plan lists, cancel-plan-order and its
// batch) are the shared conditional orders of AlgoOrders.cs.
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class Bitget
{
    public static void Map(WebApplication app, string url, Market spot, Market futures) => ExchangeApp.MapDialect(app, url,
        (context, path) => Market.BitgetSocketAsync(context, spot, futures, path.EndsWith("/public", StringComparison.Ordinal)),
        (context, path, body) => (path.Contains("/mix/", StringComparison.Ordinal) ? futures : spot).BitgetRest(context.Request, path, body, spot),
        () => { spot.BitgetTick(); futures.BitgetTick(); });
}

internal sealed partial class Market
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Client, byte> _bitgetClients = new();
    private readonly Dictionary<string, (Dictionary<decimal, decimal> Bids, Dictionary<decimal, decimal> Asks, long LastTrade, long Seq)> _bitgetSeen = [];
    private int _bitgetTicks;
    /// <summary>The planType of each plan order placed here: normal_plan (futures), amount (spot), pos_loss or pos_profit.</summary>
    private readonly Dictionary<long, string> _bitgetPlanTypes = [];

    private string BitgetType => _futures ? "USDT-FUTURES" : "SPOT";

    private static (int, JsonNode) BitgetReply(JsonNode? data) =>
        (200, new JsonObject { ["code"] = "00000", ["msg"] = "success", ["requestTime"] = Clock.Now, ["data"] = data });

    private static (int, JsonNode) BitgetError(int status, string code, string message) =>
        (status, new JsonObject { ["code"] = code, ["msg"] = message, ["requestTime"] = Clock.Now, ["data"] = null });

    private static string Places(decimal step) => step.Scale.ToString(CultureInfo.InvariantCulture);

    private static string Ms(long time) => time.ToString(CultureInfo.InvariantCulture);

    public (int, JsonNode) BitgetRest(HttpRequest request, string path, string body, Market spot)
    {
        var query = request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        var args = body.Length > 0 ? JsonNode.Parse(body)! : new JsonObject();
        // Some POSTs carry their parameters in the query (futures modify-order).
        foreach (var (key, value) in query)
            if (args is JsonObject fields && !fields.ContainsKey(key))
                fields[key] = value;
        var symbol = query.GetValueOrDefault("symbol") ?? (args as JsonObject)?["symbol"]?.ToString();
        var book = symbol is not null && _books.TryGetValue(symbol, out var entry) ? entry.Book : null;
        var name = path.Replace("/api/v2/spot/", "/", StringComparison.Ordinal).Replace("/api/v2/mix/", "/", StringComparison.Ordinal);
        // Only USDT-margined futures are listed: other product types (USDC-FUTURES) hold nothing.
        if (_futures && query.GetValueOrDefault("productType") is { } productType && !productType.Equals("USDT-FUTURES", StringComparison.OrdinalIgnoreCase)
            && name is "/market/contracts" or "/account/accounts" or "/position/all-position" or "/position/adlRank" or "/order/orders-pending" or "/order/orders-plan-pending")
            return BitgetReply(name.StartsWith("/order/", StringComparison.Ordinal) ? new JsonObject { ["entrustedList"] = null, ["endId"] = "" } : new JsonArray());
        lock (Sync)
        {
            switch (name)
            {
                case "/api/v2/public/time":
                    return BitgetReply(new JsonObject { ["serverTime"] = Ms(Clock.Now) });
                case "/public/symbols" or "/market/contracts":
                    return BitgetReply(new JsonArray(_books.Values.Where(b => symbol is null || b.Book.Symbol == symbol).Select(b => (JsonNode)new JsonObject
                    {
                        // Fees are always zero here, in every fee field, unlike Bitget, which
                        // charges maker and taker fees.
                        ["symbol"] = b.Book.Symbol, ["baseCoin"] = b.Base, ["quoteCoin"] = "USDT", ["openTime"] = "1532454360000", ["takerFeeRate"] = "0", ["makerFeeRate"] = "0",
                        ["minTradeAmount"] = D(b.Book.Step), ["maxTradeAmount"] = "1000", ["minTradeNum"] = D(b.Book.Step), ["minTradeUSDT"] = "5",
                        ["pricePrecision"] = Places(b.Book.Tick), ["pricePlace"] = Places(b.Book.Tick), ["priceEndStep"] = "1", ["quantityPrecision"] = Places(b.Book.Step),
                        ["volumePlace"] = Places(b.Book.Step), ["quotePrecision"] = "8", ["sizeMultiplier"] = D(b.Book.Step), ["status"] = "online", ["symbolStatus"] = "normal",
                        ["symbolType"] = "perpetual", ["minLever"] = "1", ["maxLever"] = "125", ["buyLimitPriceRatio"] = "0.05", ["sellLimitPriceRatio"] = "0.05",
                        ["supportMarginCoins"] = new JsonArray("USDT"),
                    }).ToArray()));
                case "/market/fills" or "/market/fills-history" or "/market/candles" or "/market/history-candles" or "/market/orderbook" or "/market/merge-depth" when book is null:
                    return BitgetError(400, "40034", "Parameter symbol does not exist");
                case "/market/fills" or "/market/fills-history":
                    return BitgetReply(new JsonArray(book!.Trades.TakeLast(int.TryParse(query.GetValueOrDefault("limit"), out var n) ? n : 100).Reverse()
                        .Select(t => BitgetTrade(book.Symbol, t)).ToArray()));
                case "/market/candles" or "/market/history-candles":
                    var granularity = query.GetValueOrDefault("granularity") ?? "1m";
                    var interval = granularity.Replace("min", "m", StringComparison.Ordinal).Replace("day", "d", StringComparison.Ordinal).Replace("week", "w", StringComparison.Ordinal)
                        .Replace("utc", "", StringComparison.OrdinalIgnoreCase);
                    interval = interval[^1] switch { 'H' or 'h' => interval[..^1] + "h", 'D' => interval[..^1] + "d", 'W' => interval[..^1] + "w", 'M' => interval, _ => interval };
                    var klines = Klines(book!, new Dictionary<string, string>
                    {
                        ["interval"] = interval, ["limit"] = query.GetValueOrDefault("limit") ?? "100",
                        ["startTime"] = query.GetValueOrDefault("startTime") ?? "0", ["endTime"] = query.GetValueOrDefault("endTime") ?? long.MaxValue.ToString(CultureInfo.InvariantCulture),
                    }).AsArray();
                    return BitgetReply(new JsonArray(klines.Select(k => (JsonNode)(_futures
                        ? new JsonArray(k![0]!.ToString(), k[1]!.DeepClone(), k[2]!.DeepClone(), k[3]!.DeepClone(), k[4]!.DeepClone(), k[5]!.DeepClone(), k[7]!.DeepClone())
                        : new JsonArray(k![0]!.ToString(), k[1]!.DeepClone(), k[2]!.DeepClone(), k[3]!.DeepClone(), k[4]!.DeepClone(), k[5]!.DeepClone(), k[7]!.DeepClone(), k[7]!.DeepClone()))).ToArray()));
                case "/market/tickers" or "/market/ticker":
                    return BitgetReply(new JsonArray(_books.Keys.Where(s => symbol is null || s == symbol).Select(BitgetTicker).ToArray()));
            }

            if (request.Headers["ACCESS-KEY"] != _options.ApiKey)
                return BitgetError(400, "40037", "Apikey does not exist");
            if (request.Headers["ACCESS-PASSPHRASE"] != _options.Passphrase)
                return BitgetError(400, "40012", "apikey/password is incorrect");
            // REST requests are not checked for an old ACCESS-TIMESTAMP in this stub, unlike
            // Bitget, which refuses expired ones. Only the private socket login checks it here,
            // within 30 seconds.
            if (request.Headers["ACCESS-SIGN"] != SignBase64($"{request.Headers["ACCESS-TIMESTAMP"]}{request.Method}{path}{request.QueryString}{body}"))
                return BitgetError(400, "40009", "sign signature error");
            switch (name)
            {
                case "/account/info":
                    return BitgetReply(new JsonObject
                    {
                        ["userId"] = "1", ["inviterId"] = "", ["ips"] = "", ["authorities"] = new JsonArray("stor", "stow", "coor", "coow", "cpor", "cpow"), ["parentId"] = 1,
                        ["traderType"] = "", ["channelCode"] = "", ["channel"] = "", ["regisTime"] = "1600000000000",
                    });
                case "/account/assets":
                    return BitgetReply(new JsonArray(_balances.Select(b => (JsonNode)new JsonObject
                    {
                        ["coin"] = b.Key, ["available"] = D(b.Value - Locked(b.Key)), ["frozen"] = D(Locked(b.Key)), ["locked"] = "0", ["limitAvailable"] = "0", ["uTime"] = Ms(Clock.Now),
                    }).ToArray()));
                case "/account/accounts":
                    return BitgetReply(new JsonArray(BitgetFuturesAccount()));
                case "/account/account":
                    return BitgetReply(BitgetFuturesAccount(symbol));
                case "/position/all-position" or "/position/single-position":
                    return BitgetReply(new JsonArray(_positions.Where(p => p.Value.Amount != 0 && (symbol is null || p.Key == symbol)).Select(p => BitgetPosition(p.Key)).ToArray()));
                case "/position/adlRank":
                    return BitgetReply(new JsonArray());
                case "/market/query-position-lever":
                    return BitgetReply(new JsonArray(new JsonObject
                    {
                        ["symbol"] = symbol, ["level"] = "1", ["startUnit"] = "0", ["endUnit"] = "1000000", ["leverage"] = "125", ["keepMarginRate"] = "0.004",
                    }));
                case "/trade/unfilled-orders":
                    return BitgetReply(new JsonArray(BitgetOpenOrders(symbol).ToArray()));
                case "/order/orders-pending":
                    return BitgetReply(new JsonObject { ["entrustedList"] = new JsonArray(BitgetOpenOrders(symbol).ToArray()), ["endId"] = "" });
                case "/trade/current-plan-order":
                    // (an empty symbol, as the spot connection sends it, asks for every symbol's)
                    return BitgetReply(new JsonObject { ["nextFlag"] = false, ["idLessThan"] = "", ["orderList"] = new JsonArray(BitgetPlans(symbol is "" ? null : symbol, null).Select(BitgetPlan).ToArray()) });
                case "/order/orders-plan-pending":
                    // The position's stop losses and take profits are asked for as profit_loss.
                    var plans = BitgetPlans(symbol, query.GetValueOrDefault("planType") switch { "profit_loss" => ["pos_loss", "pos_profit"], var t => [t ?? "normal_plan"] })
                        .Select(BitgetPlan).ToArray();
                    return BitgetReply(new JsonObject { ["entrustedList"] = plans.Length == 0 ? null : new JsonArray(plans), ["endId"] = "" });
                case "/trade/fills":
                    return BitgetReply(new JsonArray(_accountFills.Where(f => symbol is null || f.Order.Symbol == symbol).TakeLast(100).Reverse().Select(f => BitgetFill(f.Id, f.Order, f.Fill, f.Time)).ToArray()));
                case "/order/fills" or "/order/fill-history":
                    return BitgetReply(new JsonObject
                    {
                        ["fillList"] = new JsonArray(_accountFills.Where(f => symbol is null || f.Order.Symbol == symbol).TakeLast(100).Reverse().Select(f => BitgetFill(f.Id, f.Order, f.Fill, f.Time)).ToArray()),
                        ["endId"] = "",
                    });
                case "/account/set-leverage" when book is not null:
                    var leverage = (int)decimal.Parse(args["leverage"]?.ToString() ?? "20", CultureInfo.InvariantCulture);
                    _positions[book.Symbol] = _positions.GetValueOrDefault(book.Symbol) with { Leverage = leverage };
                    return BitgetReply(new JsonObject
                    {
                        ["symbol"] = book.Symbol, ["marginCoin"] = "USDT", ["longLeverage"] = Ms(leverage), ["shortLeverage"] = Ms(leverage), ["crossMarginLeverage"] = Ms(leverage), ["marginMode"] = "crossed",
                    });
                case "/trade/place-order" or "/order/place-order" when book is not null:
                    return BitgetPlace(book, args, null) is var (placed, error) && placed is not null
                        ? BitgetReply(new JsonObject { ["orderId"] = Ms(placed.Id), ["clientOid"] = placed.ClientId })
                        : BitgetError(400, error == -2010 ? "43012" : "40808", "Parameter verification exception");
                case "/trade/cancel-order" or "/order/cancel-order":
                    return Find(args["orderId"]?.ToString(), args["clientOid"]?.ToString()) is { } order && Cancel(order)
                        ? BitgetReply(new JsonObject { ["orderId"] = Ms(order.Id), ["clientOid"] = order.ClientId })
                        : BitgetError(400, "43001", "The order does not exist");
                case "/order/batch-cancel-orders" when args["orderList"] is null && args["orderIdList"] is null:
                    // Without a list every order of the symbol is cancelled (the connector's cancel-all).
                    return BitgetReply(BitgetBatch(_orders.Values.Where(o => (symbol is null || o.Symbol == symbol) && Cancel(o)).ToList()
                        .Select(o => ((JsonNode)new JsonObject(), (Order?)o, true)).ToList()));
                case "/trade/batch-cancel-order" or "/order/batch-cancel-orders":
                    var items = (args["orderList"] ?? args["orderIdList"]) as JsonArray ?? [];
                    var results = items.Select(x => (x!, Order: Find(x!["orderId"]?.ToString(), x["clientOid"]?.ToString()))).Select(x => (x.Item1, x.Order, Done: x.Order is not null && Cancel(x.Order))).ToList();
                    return BitgetReply(BitgetBatch(results));
                case "/trade/cancel-symbol-order" or "/order/cancel-all-orders":
                    var all = _orders.Values.Where(o => (symbol is null || o.Symbol == symbol) && Cancel(o)).ToList();
                    return BitgetReply(_futures ? BitgetBatch(all.Select(o => ((JsonNode)new JsonObject(), (Order?)o, true)).ToList()) : new JsonObject { ["symbol"] = symbol });
                case "/trade/batch-cancel-replace-order":
                    return BitgetReply(new JsonArray((args["orderList"] as JsonArray ?? []).Select(x => BitgetModify(x!) is var (o, ok)
                        ? (JsonNode)new JsonObject { ["orderId"] = o is null ? "" : Ms(o.Id), ["clientOid"] = o?.ClientId ?? "", ["success"] = ok ? "success" : "failure", ["msg"] = ok ? "" : "The order does not exist" }
                        : null).ToArray()));
                case "/order/modify-order":
                    return BitgetModify(args) is ({ } modified, true)
                        ? BitgetReply(new JsonObject { ["orderId"] = Ms(modified.Id), ["clientOid"] = modified.ClientId })
                        : BitgetError(400, "43001", "The order does not exist");
                case "/trade/place-plan-order" or "/order/place-plan-order" or "/order/place-tpsl-order" when book is not null:
                    return BitgetPlacePlan(book, args, name == "/order/place-tpsl-order");
                case "/trade/cancel-plan-order" when args["orderId"] is not null || args["clientOid"] is not null:
                    return FindAlgo(args["orderId"]?.ToString(), args["clientOid"]?.ToString()) is { } plan && _bitgetPlanTypes.ContainsKey(plan.Id) && CancelAlgo(plan)
                        ? BitgetReply(new JsonObject { ["result"] = "success" })
                        : BitgetError(400, "43001", "The order does not exist");
                case "/order/cancel-plan-order" when args["orderIdList"] is JsonArray list:
                    var cancels = list.Select(x => (x!, Order: FindAlgo(x!["orderId"]?.ToString(), x["clientOid"]?.ToString())))
                        .Select(x => (x.Item1, x.Order, Done: x.Order is not null && _bitgetPlanTypes.ContainsKey(x.Order.Id) && CancelAlgo(x.Order))).ToList();
                    return BitgetReply(BitgetBatch(cancels));
                case "/order/cancel-plan-order" or "/trade/batch-cancel-plan-order":
                    // A symbol's (or, spot, a list of symbols') plan orders, of the plan type asked for or all.
                    var symbols = (args["symbolList"] as JsonArray)?.Select(x => x!.ToString()).ToList() ?? [symbol];
                    var cancelled = symbols.SelectMany(s => BitgetPlans(s, args["planType"]?.ToString() is { } t ? [t] : null)).ToList().Where(CancelAlgo).ToList();
                    return BitgetReply(BitgetBatch(cancelled.Select(o => ((JsonNode)new JsonObject(), (Order?)o, true)).ToList()));
            }

            return BitgetError(404, "40404", $"{request.Method} {path} is not served by the stand-in exchange.");
        }
    }

    private static JsonObject BitgetBatch(List<(JsonNode Item, Order? Order, bool Done)> results) => new()
    {
        ["successList"] = new JsonArray(results.Where(r => r.Done).Select(r => (JsonNode)new JsonObject { ["orderId"] = Ms(r.Order!.Id), ["clientOid"] = r.Order.ClientId }).ToArray()),
        ["failureList"] = new JsonArray(results.Where(r => !r.Done).Select(r => (JsonNode)new JsonObject
        {
            ["orderId"] = r.Item["orderId"]?.DeepClone() ?? "", ["clientOid"] = r.Item["clientOid"]?.DeepClone() ?? "", ["errorMsg"] = "The order does not exist", ["errorCode"] = "43001",
        }).ToArray()),
    };

    private (Order? Order, int Error) BitgetPlace(OrderBook book, JsonNode args, long? orderId)
    {
        var type = args["orderType"]?.ToString() == "market" ? "MARKET" : "LIMIT";
        var (status, reply) = PlaceOrder(book, new Dictionary<string, string>
        {
            ["side"] = args["side"]?.ToString() == "buy" ? "BUY" : "SELL", ["type"] = type,
            ["timeInForce"] = args["force"]?.ToString() switch { "ioc" => "IOC", "fok" => "FOK", "post_only" => "GTX", _ => type == "LIMIT" ? "GTC" : "IOC" },
            ["quantity"] = args["size"]?.ToString() ?? "0", ["price"] = args["price"]?.ToString() ?? "0",
            ["newClientOrderId"] = args["clientOid"]?.ToString() is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N"),
            ["reduceOnly"] = args["reduceOnly"]?.ToString()?.ToUpperInvariant() == "YES" ? "true" : "false",
        }, orderId);
        return status == 200 ? (_orders[reply["orderId"]!.GetValue<long>()], 0) : (null, reply["code"]?.GetValue<int>() ?? 0);
    }

    /// <summary>The order keeps its id (and its client id, unless a new one is given), at its new price and size.</summary>
    private (Order? Order, bool Done) BitgetModify(JsonNode args)
    {
        if (Find(args["orderId"]?.ToString(), args["clientOid"]?.ToString()) is not { } old || !Cancel(old))
            return (null, false);
        var (order, _) = BitgetPlace(_books[old.Symbol].Book, new JsonObject
        {
            ["side"] = old.Buy ? "buy" : "sell", ["orderType"] = "limit", ["force"] = old.TimeInForce == "GTX" ? "post_only" : "gtc", ["reduceOnly"] = old.ReduceOnly ? "YES" : "NO",
            ["clientOid"] = args["newClientOid"]?.ToString() is { Length: > 0 } id ? id : old.ClientId,
            ["size"] = (args["newSize"] ?? args["newQuantity"] ?? args["size"])?.ToString() ?? D(old.Quantity - old.Filled), ["price"] = (args["newPrice"] ?? args["price"])?.ToString() ?? D(old.Price),
        }, old.Id);
        return (order, order is not null);
    }

    private JsonNode BitgetTrade(string symbol, Trade t) => new JsonObject
    {
        ["symbol"] = symbol, ["tradeId"] = Ms(t.Id), ["side"] = t.BuyerIsMaker ? "sell" : "buy", ["price"] = D(t.Price), ["size"] = D(t.Quantity), ["ts"] = Ms(t.Time),
    };

    private JsonNode BitgetTicker(string symbol)
    {
        var book = _books[symbol].Book;
        var day = book.Trades.Where(t => t.Time >= Clock.Now - 86_400_000).ToList();
        var open = day.Count > 0 ? day[0].Price : book.LastPrice;
        // The mark and index prices are the last price and the funding rate is fixed in this stub,
        // unlike Bitget, where they are worked out apart from the last trade.
        return new JsonObject
        {
            ["instId"] = symbol, ["symbol"] = symbol, ["lastPr"] = D(book.LastPrice), ["open24h"] = D(open), ["high24h"] = D(day.Count > 0 ? day.Max(t => t.Price) : book.LastPrice),
            ["low24h"] = D(day.Count > 0 ? day.Min(t => t.Price) : book.LastPrice), ["change24h"] = D(open == 0 ? 0 : Math.Round((book.LastPrice - open) / open, 4)),
            ["bidPr"] = D(book.BestBid ?? 0), ["askPr"] = D(book.BestAsk ?? 0), ["bidSz"] = D(book.Levels(true, 1).FirstOrDefault().Quantity), ["askSz"] = D(book.Levels(false, 1).FirstOrDefault().Quantity),
            ["baseVolume"] = D(day.Sum(t => t.Quantity)), ["quoteVolume"] = D(day.Sum(t => t.Quantity * t.Price)), ["usdtVolume"] = D(day.Sum(t => t.Quantity * t.Price)),
            ["markPrice"] = _futures ? D(book.LastPrice) : null, ["indexPrice"] = _futures ? D(book.LastPrice) : null, ["fundingRate"] = _futures ? "0.0001" : null,
            ["nextFundingTime"] = _futures ? Ms(Clock.Now / 28_800_000 * 28_800_000 + 28_800_000) : null, ["ts"] = Ms(Clock.Now),
        };
    }

    private JsonObject BitgetFuturesAccount(string? symbol = null)
    {
        var unrealized = _positions.Keys.Sum(Unrealized);
        var leverage = symbol is null ? 20 : _positions.GetValueOrDefault(symbol, (0m, 0m, 20)).Item3;
        return new JsonObject
        {
            ["marginCoin"] = "USDT", ["locked"] = "0", ["available"] = D(_balances["USDT"] + Math.Min(0, unrealized)), ["crossedMaxAvailable"] = D(_balances["USDT"] + Math.Min(0, unrealized)),
            ["maxTransferOut"] = D(_balances["USDT"]), ["accountEquity"] = D(_balances["USDT"] + unrealized), ["usdtEquity"] = D(_balances["USDT"] + unrealized), ["unrealizedPL"] = D(unrealized),
            ["crossedMarginLeverage"] = leverage == 0 ? 20 : leverage, ["isolatedLongLever"] = 20, ["isolatedShortLever"] = 20, ["marginMode"] = "crossed", ["posMode"] = "one_way_mode",
        };
    }

    private JsonNode BitgetPosition(string symbol)
    {
        var (amount, entry, leverage) = _positions.GetValueOrDefault(symbol, (0m, 0m, 20));
        // The liquidation price and achieved profits are always 0 in this stub, unlike Bitget,
        // which works both out.
        return new JsonObject
        {
            ["posId"] = symbol, ["symbol"] = symbol, ["instId"] = symbol, ["marginCoin"] = "USDT", ["holdSide"] = amount < 0 ? "short" : "long", ["posMode"] = "one_way_mode", ["marginMode"] = "crossed",
            ["total"] = D(Math.Abs(amount)), ["available"] = D(Math.Abs(amount)), ["frozen"] = "0", ["locked"] = "0", ["openPriceAvg"] = D(entry), ["leverage"] = Ms(leverage == 0 ? 20 : leverage),
            ["unrealizedPL"] = D(Unrealized(symbol)), ["achievedProfits"] = "0", ["marginSize"] = D(Math.Abs(amount) * entry / (leverage == 0 ? 20 : leverage)),
            ["markPrice"] = D(_books[symbol].Book.LastPrice), ["liquidationPrice"] = "0", ["cTime"] = Ms(Clock.Now), ["uTime"] = Ms(Clock.Now),
        };
    }

    /// <summary>The waiting plan orders placed here (of one symbol or all) of the plan types given (none: all).</summary>
    private IEnumerable<Order> BitgetPlans(string? symbol, string?[]? planTypes) =>
        OpenAlgos(symbol).Where(o => _bitgetPlanTypes.TryGetValue(o.Id, out var type) && (planTypes is null || planTypes.Contains(type))).Reverse();

    /// <summary>
    /// A plan order: normal_plan and spot's amount fire once the price reaches triggerPrice from the side it lies on now, traded at
    /// market or at price (spot: executePrice); a position's pos_loss or pos_profit (holdSide the position's side) closes all of it.
    /// </summary>
    private (int, JsonNode) BitgetPlacePlan(OrderBook book, JsonNode args, bool positionStop)
    {
        decimal.TryParse(args["triggerPrice"]?.ToString(), CultureInfo.InvariantCulture, out var trigger);
        decimal.TryParse((args["executePrice"] ?? args["price"])?.ToString(), CultureInfo.InvariantCulture, out var price);
        decimal.TryParse(args["size"]?.ToString(), CultureInfo.InvariantCulture, out var quantity);
        var planType = args["planType"]?.ToString() ?? (_futures ? "normal_plan" : "amount");
        var buy = positionStop ? args["holdSide"]?.ToString() == "sell" : args["side"]?.ToString() == "buy";
        var limit = !positionStop && args["orderType"]?.ToString() == "limit";
        var rises = positionStop ? buy == (planType == "pos_loss") : trigger > book.LastPrice;
        var plan = new Order
        {
            Id = Interlocked.Increment(ref _nextOrderId), ClientId = args["clientOid"]?.ToString() is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N"), Symbol = book.Symbol, Buy = buy,
            Type = AlgoType(buy, rises, limit), TimeInForce = limit ? "GTC" : "IOC", Price = limit ? price : 0, Quantity = positionStop ? 0 : quantity, StopPrice = trigger,
            ClosePosition = positionStop, ReduceOnly = positionStop || args["reduceOnly"]?.ToString() == "YES", IsAccount = true,
        };
        _bitgetPlanTypes[plan.Id] = planType;
        return PlaceAlgo(book, plan) switch
        {
            AlgoRefusal.Filter => BitgetError(400, "40808", "Parameter verification exception"),
            AlgoRefusal.WouldTrigger => BitgetError(400, "43035", "The trigger price should be " + (rises ? "greater" : "less") + " than the current price"),
            _ => BitgetReply(new JsonObject { ["orderId"] = Ms(plan.Id), ["clientOid"] = plan.ClientId }),
        };
    }

    /// <summary>A plan order as the pending lists and orders-algo show it: live while it waits, then executed or cancelled.</summary>
    private JsonNode BitgetPlan(Order o)
    {
        var price = AlgoIsLimit(o) ? D(o.Price) : "0";
        return new JsonObject
        {
            ["symbol"] = o.Symbol, ["instId"] = o.Symbol, ["orderId"] = Ms(o.Id), ["clientOid"] = o.ClientId, ["price"] = price, ["priceAvg"] = price, ["executePrice"] = price,
            ["triggerPrice"] = D(o.StopPrice), ["size"] = D(o.Quantity), ["baseVolume"] = "0", ["accBaseVolume"] = "0", ["orderType"] = AlgoIsLimit(o) ? "limit" : "market",
            ["side"] = o.Buy ? "buy" : "sell", ["status"] = o.Status switch { "NEW" => "live", "TRIGGERED" or "FINISHED" => "executed", _ => "cancelled" },
            ["planType"] = _bitgetPlanTypes[o.Id], ["triggerType"] = "fill_price", ["force"] = "gtc", ["marginCoin"] = "USDT", ["marginMode"] = "crossed", ["posMode"] = "one_way_mode",
            ["posSide"] = "net", ["tradeSide"] = _futures ? (o.ClosePosition ? "close" : "open") : null, ["reduceOnly"] = o.ReduceOnly ? "yes" : "no",
            ["cTime"] = Ms(o.Time), ["uTime"] = Ms(o.UpdateTime),
        };
    }

    private IEnumerable<JsonNode> BitgetOpenOrders(string? symbol) =>
        _orders.Values.Where(o => o.Status is "NEW" or "PARTIALLY_FILLED" && (symbol is null || o.Symbol == symbol)).Reverse().Select(o => BitgetOrder(o, null));

    /// <summary>
    /// The order's leverage is always 20 here, whatever set-leverage stored, unlike Bitget, which
    /// reports the leverage actually in use.
    /// </summary>
    private JsonNode BitgetOrder(Order o, Fill? fill) => new JsonObject
    {
        ["symbol"] = o.Symbol, ["instId"] = o.Symbol, ["orderId"] = Ms(o.Id), ["clientOid"] = o.ClientId, ["price"] = D(o.Price), ["priceAvg"] = _futures ? D(o.Filled == 0 ? 0 : o.QuoteFilled / o.Filled) : D(o.Price),
        ["size"] = D(o.Quantity), ["newSize"] = D(o.Quantity), ["baseVolume"] = D(o.Filled), ["accBaseVolume"] = D(o.Filled), ["quoteVolume"] = D(o.QuoteFilled),
        ["orderType"] = o.Type == "MARKET" ? "market" : "limit", ["side"] = o.Buy ? "buy" : "sell", ["force"] = o.TimeInForce switch { "IOC" => "ioc", "FOK" => "fok", "GTX" => "post_only", _ => "gtc" },
        ["status"] = o.Status switch { "NEW" => "live", "PARTIALLY_FILLED" => "partially_filled", "FILLED" => "filled", _ => "cancelled" },
        ["fillPrice"] = fill is null ? "0" : D(fill.Price), ["executePrice"] = fill is null ? "0" : D(fill.Price), ["fillTime"] = Ms(Clock.Now), ["tradeId"] = fill is null ? "" : Ms(_accountFills.Count),
        ["fillFee"] = "0", ["fillFeeCoin"] = "USDT", ["marginCoin"] = "USDT", ["marginMode"] = "crossed", ["posMode"] = "one_way_mode", ["posSide"] = "net", ["tradeSide"] = _futures ? "open" : null,
        ["reduceOnly"] = o.ReduceOnly ? "yes" : "no", ["leverage"] = "20", ["triggerPrice"] = "0", ["planType"] = null, ["enterPointSource"] = "API",
        ["feeDetail"] = new JsonArray(new JsonObject { ["feeCoin"] = "USDT", ["fee"] = "0", ["totalFee"] = "0", ["deduction"] = "no", ["totalDeductionFee"] = "0" }),
        ["cTime"] = Ms(o.Time), ["uTime"] = Ms(o.UpdateTime),
    };

    private JsonNode BitgetFill(long id, Order order, Fill fill, long time) => new JsonObject
    {
        ["symbol"] = order.Symbol, ["orderId"] = Ms(order.Id), ["tradeId"] = Ms(id), ["orderType"] = order.Type == "MARKET" ? "market" : "limit", ["side"] = order.Buy ? "buy" : "sell",
        ["priceAvg"] = D(fill.Price), ["price"] = D(fill.Price), ["size"] = D(fill.Quantity), ["baseVolume"] = D(fill.Quantity), ["amount"] = D(fill.Price * fill.Quantity),
        ["quoteVolume"] = D(fill.Price * fill.Quantity), ["profit"] = "0", ["tradeSide"] = _futures ? "open" : null, ["posMode"] = "one_way_mode",
        ["tradeScope"] = fill.Maker == order ? "maker" : "taker",
        ["feeDetail"] = _futures
            ? new JsonArray(new JsonObject { ["feeCoin"] = "USDT", ["deduction"] = "no", ["totalDeductionFee"] = "0", ["totalFee"] = "0" })
            : new JsonObject { ["feeCoin"] = "USDT", ["deduction"] = "no", ["totalDeductionFee"] = "0", ["totalFee"] = "0" },
        ["cTime"] = Ms(time), ["uTime"] = Ms(time),
    };

    /// <summary>Every 100 ms: the changed levels, the new trades and, each second, the tickers, to the public sockets.</summary>
    public void BitgetTick()
    {
        var second = ++_bitgetTicks % 10 == 0;
        lock (Sync)
            foreach (var (book, _, _) in _books.Values)
            {
                var (bids, asks) = (book.Levels(true, 1000).ToDictionary(x => x.Price, x => x.Quantity), book.Levels(false, 1000).ToDictionary(x => x.Price, x => x.Quantity));
                var lastTrade = book.Trades.Count > 0 ? book.Trades[^1].Id : 0;
                if (!_bitgetSeen.TryGetValue(book.Symbol, out var seen))
                {
                    _bitgetSeen[book.Symbol] = (bids, asks, lastTrade, book.UpdateId);
                    continue;
                }

                JsonArray Changes(Dictionary<decimal, decimal> before, Dictionary<decimal, decimal> now) => new(before.Keys.Union(now.Keys)
                    .Where(p => before.GetValueOrDefault(p) != now.GetValueOrDefault(p)).Select(p => (JsonNode)new JsonArray(D(p), D(now.GetValueOrDefault(p)))).ToArray());
                var (bidChanges, askChanges) = (Changes(seen.Bids, bids), Changes(seen.Asks, asks));
                var seq = seen.Seq;
                if (bidChanges.Count + askChanges.Count > 0)
                {
                    // The checksum is always 0 in this stub, unlike Bitget, which sends a CRC32 of
                    // the top levels for the client to check its book against.
                    BitgetBroadcast("books", book.Symbol, "update", new JsonArray(new JsonObject
                    {
                        ["asks"] = askChanges, ["bids"] = bidChanges, ["checksum"] = 0, ["seq"] = book.UpdateId, ["pseq"] = seen.Seq, ["ts"] = Ms(Clock.Now),
                    }));
                    seq = book.UpdateId;
                }

                var trades = book.Trades.Where(t => t.Id > seen.LastTrade).Select(t => BitgetTrade(book.Symbol, t)).ToArray();
                if (trades.Length > 0)
                    BitgetBroadcast("trade", book.Symbol, "update", new JsonArray(trades));
                if (second)
                    BitgetBroadcast("ticker", book.Symbol, "snapshot", new JsonArray(BitgetTicker(book.Symbol)));
                _bitgetSeen[book.Symbol] = (bids, asks, lastTrade, seq);
            }
    }

    private void BitgetBroadcast(string channel, string symbol, string action, JsonArray data)
    {
        foreach (var client in _bitgetClients.Keys.Where(c => c.Streams.Contains(channel + ":" + symbol)))
            client.Send(new JsonObject
            {
                ["action"] = action, ["arg"] = new JsonObject { ["instType"] = BitgetType, ["channel"] = channel, ["instId"] = symbol }, ["data"] = data.DeepClone(), ["ts"] = Clock.Now,
            });
    }

    private JsonObject BitgetBookSnapshot(string symbol, int depth)
    {
        var book = _books[symbol].Book;
        JsonArray Side(bool bids) => new(book.Levels(bids, depth).Select(l => (JsonNode)new JsonArray(D(l.Price), D(l.Quantity))).ToArray());
        return new JsonObject
        {
            ["asks"] = Side(false), ["bids"] = Side(true), ["checksum"] = 0, ["pseq"] = 0,
            ["seq"] = _bitgetSeen.TryGetValue(symbol, out var seen) ? seen.Seq : book.UpdateId, ["ts"] = Ms(Clock.Now),
        };
    }

    /// <summary>
    /// The public socket (each argument's channel goes to its instType's market), or the private
    /// one, whose client, once logged in, gets both markets' account changes.
    /// </summary>
    public static async Task BitgetSocketAsync(HttpContext context, Market spot, Market futures, bool isPublic)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var client = new Client(socket, false);
        var markets = new[] { spot, futures };
        Action<Order, Fill?>[] handlers = markets.Select(m => (Action<Order, Fill?>)((order, fill) => m.BitgetUserUpdate(client, order, fill))).ToArray();
        Action<Order, string?>[] planHandlers = markets.Select(m => (Action<Order, string?>)((plan, _) => m.BitgetPlanUpdate(client, plan))).ToArray();
        var sending = client.RunAsync(context.RequestAborted);
        var loggedIn = false;
        try
        {
            var buffer = new byte[64 * 1024];
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, context.RequestAborted).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
                var text = Encoding.UTF8.GetString(buffer, 0, received.Count);
                if (text == "ping")
                {
                    client.SendText("pong");
                    continue;
                }

                if (JsonNode.Parse(text) is not JsonObject request)
                    continue;
                var op = request["op"]?.ToString();
                var args = request["args"] as JsonArray ?? [];
                if (op == "login" && !isPublic)
                {
                    var a = args.FirstOrDefault() ?? new JsonObject();
                    loggedIn = a["apiKey"]?.ToString() == spot._options.ApiKey && a["passphrase"]?.ToString() == spot._options.Passphrase
                        && long.TryParse(a["timestamp"]?.ToString(), out var seconds) && Math.Abs(seconds - Clock.Now / 1000) < 30
                        && a["sign"]?.ToString() == spot.SignBase64(a["timestamp"] + "GET/user/verify");
                    if (loggedIn && client.Streams.Add("login"))
                        for (var i = 0; i < markets.Length; i++)
                        {
                            markets[i].AccountChanged += handlers[i];
                            markets[i].AlgoChanged += planHandlers[i];
                        }
                    client.Send(loggedIn
                        ? new JsonObject { ["event"] = "login", ["code"] = 0, ["msg"] = "" }
                        : new JsonObject { ["event"] = "error", ["code"] = 30005, ["msg"] = "Invalid ACCESS_KEY, passphrase or signature" });
                    continue;
                }

                if (op is not ("subscribe" or "unsubscribe"))
                {
                    client.Send(new JsonObject { ["event"] = "error", ["code"] = 30001, ["msg"] = $"Invalid request: {text}" });
                    continue;
                }

                foreach (var arg in args.OfType<JsonObject>())
                {
                    if (!isPublic && !loggedIn)
                    {
                        client.Send(new JsonObject { ["event"] = "error", ["arg"] = arg.DeepClone(), ["code"] = 30002, ["msg"] = "Illegal request: not logged in" });
                        continue;
                    }

                    var channel = arg["channel"]?.ToString() ?? string.Empty;
                    var market = arg["instType"]?.ToString() is "SPOT" ? spot : futures;
                    var instId = arg["instId"]?.ToString() ?? arg["coin"]?.ToString() ?? "default";
                    var key = isPublic ? channel.TrimEnd('1', '5') + ":" + instId : channel + ":" + market.BitgetType;
                    lock (market.Sync)
                    {
                        if (op == "unsubscribe")
                            client.Streams.Remove(key);
                        else
                            client.Streams.Add(key);
                        client.Send(new JsonObject { ["event"] = op, ["arg"] = arg.DeepClone() });
                        if (op != "subscribe" || !isPublic || !market._books.ContainsKey(instId))
                            continue;
                        market._bitgetClients[client] = 0;
                        if (channel.StartsWith("books", StringComparison.Ordinal))
                            client.Send(new JsonObject
                            {
                                ["action"] = "snapshot", ["arg"] = arg.DeepClone(), ["ts"] = Clock.Now,
                                ["data"] = new JsonArray(market.BitgetBookSnapshot(instId, channel == "books" ? 1000 : int.Parse(channel[5..], CultureInfo.InvariantCulture))),
                            });
                    }
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or System.Text.Json.JsonException)
        {
        }

        for (var i = 0; i < markets.Length; i++)
        {
            markets[i].AccountChanged -= handlers[i];
            markets[i].AlgoChanged -= planHandlers[i];
        }

        foreach (var market in markets)
            market._bitgetClients.TryRemove(client, out _);
        client.Complete();
        await sending.ConfigureAwait(false);
    }

    /// <summary>Sends a plan order's change (placed here; a trigger told once) to a private socket's orders-algo channel.</summary>
    private void BitgetPlanUpdate(Client client, Order plan)
    {
        if (plan.Status != "FINISHED" && _bitgetPlanTypes.ContainsKey(plan.Id) && client.Streams.Contains("orders-algo:" + BitgetType))
            client.Send(new JsonObject
            {
                ["action"] = "snapshot", ["arg"] = new JsonObject { ["instType"] = BitgetType, ["channel"] = "orders-algo", ["instId"] = "default" },
                ["data"] = new JsonArray(BitgetPlan(plan)), ["ts"] = Clock.Now,
            });
    }

    /// <summary>Sends an order change (and on a fill the fill, the position and the account) to a private socket's subscribed channels.</summary>
    private void BitgetUserUpdate(Client client, Order order, Fill? fill)
    {
        void Send(string channel, JsonNode data)
        {
            if (client.Streams.Contains(channel + ":" + BitgetType))
                client.Send(new JsonObject
                {
                    ["action"] = "snapshot", ["arg"] = new JsonObject { ["instType"] = BitgetType, ["channel"] = channel, ["instId"] = "default" }, ["data"] = data, ["ts"] = Clock.Now,
                });
        }

        var update = BitgetOrder(order, fill);
        // The spot socket gives a priced buy's size in the quote coin (the connector divides it by the price).
        if (!_futures && order.Buy && order.Price != 0)
            update["size"] = D(order.Quantity * order.Price);
        Send("orders", new JsonArray(update));
        if (fill is null)
            return;
        var filled = BitgetFill(_accountFills.Count, order, fill, Clock.Now);
        // The spot socket's fill carries its fee detail in an array (REST's, one object).
        if (!_futures)
            filled["feeDetail"] = new JsonArray(filled["feeDetail"]!.DeepClone());
        Send("fill", new JsonArray(filled));
        if (_futures)
        {
            // The socket's positions carry the leverage as a number (REST as text).
            Send("positions", new JsonArray(_positions.Where(p => p.Value.Amount != 0).Select(p => BitgetPosition(p.Key)).Select(p => { p["leverage"] = int.Parse(p["leverage"]!.ToString(), CultureInfo.InvariantCulture); return p; }).ToArray()));
            Send("account", new JsonArray(BitgetFuturesAccount()));
        }
        else
            Send("account", new JsonArray(_balances.Select(b => (JsonNode)new JsonObject
            {
                ["coin"] = b.Key, ["available"] = D(b.Value - Locked(b.Key)), ["frozen"] = D(Locked(b.Key)), ["locked"] = "0", ["limitAvailable"] = "0", ["uTime"] = Ms(Clock.Now),
            }).ToArray()));
    }
}

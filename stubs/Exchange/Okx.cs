// Stand-in for OKX's v5 servers (spot as SPOT, futures as SWAP instruments such as BTC-USDT-SWAP,
// one contract = one coin), served on its own port (--okx-url) over the stand-in exchange's books,
// house participant, matching and account (ExchangeApp.cs): time (also the region probe),
// instruments, books, trades, candles, tickers, funding rate; the public socket (/ws/v5/public:
// books, trades, tickers, funding-rate, text ping); with the key pair and passphrase it was
// started with (OK-ACCESS-SIGN, base64 HMAC as the connector signs): account config, fee,
// balance, positions, leverage, pending orders, fills, orders placed, amended and cancelled, and
// the private and business sockets (/ws/v5/private and /ws/v5/business: login, then account,
// positions, orders and orders-algo). Algo orders (order-algo's conditional stops, closeFraction
// closing the position, orders-algo-pending, cancel-algos) are the shared conditional orders of AlgoOrders.cs.
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class Okx
{
    public static void Map(WebApplication app, string url, Market spot, Market futures) => ExchangeApp.MapDialect(app, url,
        (context, path) => Market.OkxSocketAsync(context, spot, futures, path.EndsWith("/public", StringComparison.Ordinal)),
        (context, path, body) => Market.OkxRest(context.Request, path, body, spot, futures), () => { spot.OkxTick(); futures.OkxTick(); });
}

internal sealed partial class Market
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Client, byte> _okxClients = new();
    private readonly Dictionary<string, (Dictionary<decimal, decimal> Bids, Dictionary<decimal, decimal> Asks, long LastTrade, long Seq)> _okxSeen = [];
    private int _okxTicks;

    private string OkxType => _futures ? "SWAP" : "SPOT";

    private string OkxId(string symbol) => _books[symbol].Base + "-USDT" + (_futures ? "-SWAP" : "");

    private static (int, JsonNode) OkxReply(IEnumerable<JsonNode> data, string code = "0", string message = "") =>
        (200, new JsonObject { ["code"] = code, ["msg"] = message, ["data"] = new JsonArray(data.ToArray()) });

    private static (int, JsonNode) OkxError(int status, string code, string message) => (status, new JsonObject { ["code"] = code, ["msg"] = message, ["data"] = new JsonArray() });

    /// <summary>The market of an instrument id (or instrument type) and the book's symbol in it.</summary>
    private static (Market Market, string? Symbol) OkxOf(string? instId, string? instType, Market spot, Market futures)
    {
        var market = instType is "SWAP" or "FUTURES" || instId?.EndsWith("-SWAP", StringComparison.Ordinal) == true ? futures : spot;
        var symbol = instId?.Replace("-SWAP", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal);
        return (market, symbol is not null && market._books.ContainsKey(symbol) ? symbol : null);
    }

    public static (int, JsonNode) OkxRest(HttpRequest request, string path, string body, Market spot, Market futures)
    {
        var query = request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        var (market, symbol) = OkxOf(query.GetValueOrDefault("instId"), query.GetValueOrDefault("instType"), spot, futures);
        var all = query.ContainsKey("instType") ? new[] { market } : [spot, futures];
        switch (path)
        {
            case "/api/v5/public/time":
                return OkxReply([new JsonObject { ["ts"] = Clock.Now.ToString(CultureInfo.InvariantCulture) }]);
            case "/api/v5/public/instruments":
                return OkxReply(query.GetValueOrDefault("instType") is "SPOT" or "SWAP" ? market.Locked(m => m.OkxInstruments()) : []);
            case "/api/v5/market/books-full" or "/api/v5/market/books" or "/api/v5/market/trades" or "/api/v5/market/history-trades"
                or "/api/v5/market/candles" or "/api/v5/market/history-candles" or "/api/v5/public/funding-rate" when symbol is null:
                return OkxError(400, "51001", "Instrument ID does not exist.");
            case "/api/v5/market/books-full" or "/api/v5/market/books":
                return OkxReply([market.Locked(m => m.OkxBook(symbol!, int.TryParse(query.GetValueOrDefault("sz"), out var sz) ? sz : 400, "bids", "asks"))]);
            case "/api/v5/market/trades" or "/api/v5/market/history-trades":
                return OkxReply(market.Locked(m => m._books[symbol!].Book.Trades.TakeLast(int.TryParse(query.GetValueOrDefault("limit"), out var n) ? n : 100).Reverse()
                    .Select(t => m.OkxTrade(symbol!, t)).ToList()));
            case "/api/v5/market/candles" or "/api/v5/market/history-candles":
                return OkxReply(market.Locked(m => m.OkxCandles(symbol!, query)));
            case "/api/v5/market/ticker" or "/api/v5/market/tickers":
                return OkxReply(all.SelectMany(m => m.Locked(x => x._books.Keys.Where(s => symbol is null || s == symbol).Select(x.OkxTicker).ToList())));
            case "/api/v5/public/funding-rate":
                return OkxReply([OkxFunding(market.OkxId(symbol!))]);
        }

        if (request.Headers["OK-ACCESS-KEY"] != spot._options.ApiKey)
            return OkxError(401, "50111", "Invalid OK-ACCESS-KEY.");
        if (request.Headers["OK-ACCESS-PASSPHRASE"] != spot._options.Passphrase)
            return OkxError(401, "50105", "Your OK-ACCESS-PASSPHRASE is incorrect.");
        // The timestamp is only signed, never checked for age, unlike OKX, which refuses a request
        // whose timestamp is more than 30 seconds off its clock.
        if (request.Headers["OK-ACCESS-SIGN"] != spot.SignBase64($"{request.Headers["OK-ACCESS-TIMESTAMP"]}{request.Method}{path}{request.QueryString}{body}"))
            return OkxError(401, "50113", "Invalid Sign.");
        var args = body.Length > 0 ? JsonNode.Parse(body)! : new JsonObject();
        (Market, string?) Of(JsonNode? a) => OkxOf(a?["instId"]?.ToString(), null, spot, futures);
        switch (path)
        {
            case "/api/v5/account/config":
                // These settings are fixed here (net mode, account level 2, uid 1) whatever the
                // account was set to, unlike OKX, which returns the account's own configuration.
                return OkxReply([new JsonObject { ["uid"] = "1", ["acctLv"] = "2", ["posMode"] = "net_mode", ["level"] = "Lv1", ["autoLoan"] = false, ["perm"] = "read_only,trade" }]);
            case "/api/v5/account/trade-fee":
                // Fees are always "0" here, in this reply and in orders and fills, unlike OKX,
                // which reports the account's fee rates and the fee each fill charged.
                return OkxReply([new JsonObject { ["instType"] = query.GetValueOrDefault("instType") ?? "SPOT", ["level"] = "Lv1", ["taker"] = "0", ["maker"] = "0", ["ts"] = Clock.Now.ToString(CultureInfo.InvariantCulture) }]);
            case "/api/v5/account/balance":
                return OkxReply([OkxBalance(spot, futures)]);
            case "/api/v5/account/positions":
                return OkxReply(futures.Locked(m => m._positions.Where(p => p.Value.Amount != 0).Select(p => m.OkxPosition(p.Key)).ToList()));
            case "/api/v5/trade/orders-pending":
                return OkxReply(all.SelectMany(m => m.Locked(x => x._orders.Values.Where(o => o.Status is "NEW" or "PARTIALLY_FILLED").Reverse().Select(x.OkxOrder).ToList())));
            case "/api/v5/trade/orders-algo-pending":
                return OkxReply(all.SelectMany(m => m.Locked(x => x.OpenAlgos(null).Reverse().Select(a => x.OkxAlgo(a, null)).ToList())));
            case "/api/v5/trade/order-algo":
                return OkxBatch(args, a => Of(a) is (var m, { } s) ? m.Locked(x => x.OkxPlaceAlgo(s, a)) : OkxResult("51001", "Instrument ID does not exist."));
            case "/api/v5/trade/fills-history" or "/api/v5/trade/fills":
                return OkxReply(all.SelectMany(m => m.Locked(x => x._accountFills.TakeLast(100).Reverse().Select(f => x.OkxFill(f.Id, f.Order, f.Fill, f.Time)).ToList())));
            case "/api/v5/account/leverage-info":
                return OkxReply((query.GetValueOrDefault("instId") ?? string.Empty).Split(',').Select(id => OkxOf(id, null, spot, futures)).Where(x => x.Symbol is not null)
                    .Select(x => (JsonNode)new JsonObject
                    {
                        ["instId"] = x.Market.OkxId(x.Symbol!), ["mgnMode"] = query.GetValueOrDefault("mgnMode") ?? "cross", ["posSide"] = "net",
                        ["lever"] = x.Market.Locked(m => m._positions.GetValueOrDefault(x.Symbol!, (0m, 0m, 20)).Item3).ToString(CultureInfo.InvariantCulture),
                    }));
            case "/api/v5/account/set-leverage":
                var (leverMarket, leverSymbol) = Of(args);
                if (leverSymbol is null)
                    return OkxError(400, "51001", "Instrument ID does not exist.");
                var lever = (int)decimal.Parse(args["lever"]?.ToString() ?? "20", CultureInfo.InvariantCulture);
                leverMarket.Locked(m => m._positions[leverSymbol] = m._positions.GetValueOrDefault(leverSymbol) with { Leverage = lever });
                return OkxReply([new JsonObject { ["instId"] = args["instId"]?.DeepClone(), ["lever"] = lever.ToString(CultureInfo.InvariantCulture), ["mgnMode"] = args["mgnMode"]?.DeepClone(), ["posSide"] = "net" }]);
            case "/api/v5/trade/order" or "/api/v5/trade/batch-orders":
                return OkxBatch(args, a => Of(a) is (var m, { } s) ? m.Locked(x => x.OkxPlace(s, a, null)) : OkxResult("51001", "Instrument ID does not exist."));
            case "/api/v5/trade/cancel-order" or "/api/v5/trade/cancel-batch-orders":
                return OkxBatch(args, a => Of(a).Item1.Locked(x => x.Find(a["ordId"]?.ToString(), a["clOrdId"]?.ToString()) is { } o && x.Cancel(o)
                    ? OkxResult("0", "", o) : OkxResult("51400", "Order cancellation failed as the order has been filled, canceled or does not exist.")));
            case "/api/v5/trade/amend-order" or "/api/v5/trade/amend-batch-orders":
                return OkxBatch(args, a => Of(a).Item1.Locked(x => x.OkxAmend(a)));
            case "/api/v5/trade/close-position":
                var (closeMarket, closeSymbol) = Of(args);
                var amount = closeSymbol is null ? 0 : closeMarket.Locked(m => m._positions.GetValueOrDefault(closeSymbol).Amount);
                if (amount == 0)
                    return OkxError(400, "51023", "Position does not exist.");
                closeMarket.Locked(m => m.OkxPlace(closeSymbol!, new JsonObject { ["side"] = amount > 0 ? "sell" : "buy", ["ordType"] = "market", ["sz"] = D(Math.Abs(amount)), ["clOrdId"] = args["clOrdId"]?.DeepClone() }, null));
                return OkxReply([new JsonObject { ["instId"] = args["instId"]?.DeepClone(), ["posSide"] = "net", ["clOrdId"] = args["clOrdId"]?.DeepClone() ?? "" }]);
            case "/api/v5/trade/cancel-algos":
                return OkxBatch(args, a => Of(a).Item1.Locked(x => x.FindAlgo(a["algoId"]?.ToString(), a["algoClOrdId"]?.ToString()) is { } o && x.CancelAlgo(o)
                    ? OkxAlgoResult("0", "", o) : OkxAlgoResult("51603", "Order does not exist.")));
        }

        return OkxError(404, "50004", $"{request.Method} {path} is not served by the stand-in exchange.");
    }

    private T Locked<T>(Func<Market, T> read)
    {
        lock (Sync)
            return read(this);
    }

    private string SignBase64(string text) => Convert.ToBase64String(System.Security.Cryptography.HMACSHA256.HashData(Encoding.UTF8.GetBytes(_options.SecretKey), Encoding.UTF8.GetBytes(text)));

    private static JsonObject OkxResult(string code, string message, Order? order = null) => new()
    {
        ["ordId"] = order?.Id.ToString(CultureInfo.InvariantCulture) ?? "", ["clOrdId"] = order?.ClientId ?? "", ["tag"] = "", ["sCode"] = code, ["sMsg"] = message,
    };

    /// <summary>A call made with one object or an array of them: each answered in its result, the call failing when all did.</summary>
    private static (int, JsonNode) OkxBatch(JsonNode args, Func<JsonNode, JsonObject> each)
    {
        var results = (args as JsonArray ?? [args]).Select(a => each(a!)).ToList();
        var failed = results.Count(r => r["sCode"]!.ToString() != "0");
        return OkxReply(results, failed == 0 ? "0" : failed == results.Count ? "1" : "2", failed == 0 ? "" : results.First(r => r["sCode"]!.ToString() != "0")["sMsg"]!.ToString());
    }

    private JsonObject OkxPlace(string symbol, JsonNode args, long? orderId)
    {
        var type = args["ordType"]?.ToString() ?? "limit";
        var (status, reply) = PlaceOrder(_books[symbol].Book, new Dictionary<string, string>
        {
            ["side"] = args["side"]?.ToString() == "buy" ? "BUY" : "SELL", ["type"] = type is "market" or "optimal_limit_ioc" ? "MARKET" : "LIMIT",
            ["timeInForce"] = type switch { "ioc" => "IOC", "fok" => "FOK", "post_only" => "GTX", "market" or "optimal_limit_ioc" => "IOC", _ => "GTC" },
            ["quantity"] = args["sz"]?.ToString() ?? "0", ["price"] = args["px"]?.ToString() ?? "0",
            ["newClientOrderId"] = args["clOrdId"]?.ToString() is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N"),
            ["reduceOnly"] = args["reduceOnly"]?.ToString() == "true" ? "true" : "false",
        }, orderId);
        return status == 200
            ? OkxResult("0", "Order placed", _orders[reply["orderId"]!.GetValue<long>()])
            : OkxResult(reply["code"]?.GetValue<int>() == -2010 ? "51008" : "51000", reply["msg"]?.ToString() ?? "rejected");
    }

    private static JsonObject OkxAlgoResult(string code, string message, Order? algo = null) => new()
    {
        ["algoId"] = algo?.Id.ToString(CultureInfo.InvariantCulture) ?? "", ["algoClOrdId"] = algo?.ClientId ?? "", ["clOrdId"] = "", ["tag"] = "", ["sCode"] = code, ["sMsg"] = message,
    };

    /// <summary>
    /// A conditional algo order (its stop loss: a sell once the price falls to slTriggerPx, a buy once it rises to it), traded at
    /// slOrdPx or at market (-1); closeFraction 1 closes the whole position.
    /// </summary>
    private JsonObject OkxPlaceAlgo(string symbol, JsonNode args)
    {
        if (args["ordType"]?.ToString() != "conditional")
            return OkxAlgoResult("51000", "Parameter ordType error.");
        var book = _books[symbol].Book;
        decimal.TryParse(args["slTriggerPx"]?.ToString(), CultureInfo.InvariantCulture, out var trigger);
        decimal.TryParse(args["slOrdPx"]?.ToString(), CultureInfo.InvariantCulture, out var price);
        decimal.TryParse(args["sz"]?.ToString(), CultureInfo.InvariantCulture, out var quantity);
        var buy = args["side"]?.ToString() == "buy";
        var closePosition = args["closeFraction"]?.ToString() == "1";
        var algo = new Order
        {
            Id = Interlocked.Increment(ref _nextOrderId), ClientId = args["algoClOrdId"]?.ToString() is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N"), Symbol = symbol, Buy = buy,
            Type = AlgoType(buy, buy, price > 0), TimeInForce = price > 0 ? "GTC" : "IOC", Price = Math.Max(price, 0), Quantity = closePosition ? 0 : quantity, StopPrice = trigger,
            ClosePosition = closePosition, ReduceOnly = args["reduceOnly"]?.ToString() == "true", IsAccount = true,
        };
        return PlaceAlgo(book, algo) switch
        {
            AlgoRefusal.Filter => OkxAlgoResult("51000", "Parameter sz or slTriggerPx error."),
            AlgoRefusal.WouldTrigger => OkxAlgoResult("51280", $"SL trigger price must be {(buy ? "greater" : "less")} than the last price."),
            _ => OkxAlgoResult("0", "Order placed", algo),
        };
    }

    /// <summary>An algo order as its pending list and its channel show it: live while it waits, then effective (with the order it placed) or canceled.</summary>
    private JsonNode OkxAlgo(Order a, string? placedId)
    {
        var reply = new JsonObject
        {
            ["instType"] = OkxType, ["instId"] = OkxId(a.Symbol), ["algoId"] = a.Id.ToString(CultureInfo.InvariantCulture), ["algoClOrdId"] = a.ClientId, ["clOrdId"] = "",
            ["ordId"] = placedId ?? "", ["ordType"] = "conditional", ["side"] = a.Buy ? "buy" : "sell", ["posSide"] = "net", ["tdMode"] = _futures ? "cross" : "cash",
            ["sz"] = a.ClosePosition ? "" : D(a.Quantity), ["actualSz"] = placedId is null ? "" : D(a.Quantity), ["closeFraction"] = a.ClosePosition ? "1" : "",
            ["slTriggerPx"] = D(a.StopPrice), ["slOrdPx"] = AlgoIsLimit(a) ? D(a.Price) : "-1",
            ["tpTriggerPx"] = "", ["slTriggerPxType"] = "last", ["reduceOnly"] = a.ReduceOnly ? "true" : "false",
            ["state"] = a.Status switch { "NEW" => "live", "TRIGGERED" or "FINISHED" => "effective", _ => "canceled" },
            ["cTime"] = a.Time.ToString(CultureInfo.InvariantCulture), ["uTime"] = a.UpdateTime.ToString(CultureInfo.InvariantCulture),
            ["triggerTime"] = a.UpdateTime.ToString(CultureInfo.InvariantCulture),
        };
        // A market stop has no px (an empty one reads as a limit price).
        if (AlgoIsLimit(a))
        {
            reply["px"] = D(a.Price);
            reply["ordPx"] = D(a.Price);
        }
        return reply;
    }

    /// <summary>The order keeps its id and client id, at its new price and size.</summary>
    private JsonObject OkxAmend(JsonNode args)
    {
        if (Find(args["ordId"]?.ToString(), args["clOrdId"]?.ToString()) is not { } old || !Cancel(old))
            return OkxResult("51503", "Order modification failed as the order has been filled, canceled or does not exist.");
        var result = OkxPlace(old.Symbol, new JsonObject
        {
            ["side"] = old.Buy ? "buy" : "sell", ["ordType"] = old.TimeInForce == "GTX" ? "post_only" : "limit", ["clOrdId"] = old.ClientId,
            ["reduceOnly"] = old.ReduceOnly ? "true" : "false", ["sz"] = args["newSz"]?.ToString() ?? D(old.Quantity - old.Filled), ["px"] = args["newPx"]?.ToString() ?? D(old.Price),
        }, old.Id);
        result["reqId"] = args["reqId"]?.DeepClone() ?? "";
        return result;
    }

    private List<JsonNode> OkxInstruments() => _books.Values.Select(b => (JsonNode)new JsonObject
    {
        ["instType"] = OkxType, ["instId"] = OkxId(b.Book.Symbol), ["uly"] = _futures ? b.Base + "-USDT" : "", ["instFamily"] = _futures ? b.Base + "-USDT" : "",
        ["baseCcy"] = _futures ? "" : b.Base, ["quoteCcy"] = _futures ? "" : "USDT", ["settleCcy"] = _futures ? "USDT" : "", ["ctValCcy"] = _futures ? b.Base : "",
        ["ctVal"] = _futures ? "1" : "", ["ctMult"] = _futures ? "1" : "", ["ctType"] = _futures ? "linear" : "", ["lotSz"] = D(b.Book.Step), ["minSz"] = D(b.Book.Step),
        ["tickSz"] = D(b.Book.Tick), ["lever"] = _futures ? "100" : "", ["state"] = "live", ["listTime"] = "1606468572000", ["expTime"] = "",
        ["maxLmtSz"] = "1000", ["maxMktSz"] = "100",
    }).ToList();

    private JsonNode OkxBook(string symbol, int depth, string bidsName, string asksName)
    {
        var book = _books[symbol].Book;
        JsonArray Side(bool bids) => new(book.Levels(bids, depth).Select(l => (JsonNode)new JsonArray(D(l.Price), D(l.Quantity), "0", "1")).ToArray());
        return new JsonObject { [asksName] = Side(false), [bidsName] = Side(true), ["ts"] = Clock.Now.ToString(CultureInfo.InvariantCulture), ["seqId"] = book.UpdateId };
    }

    private JsonNode OkxTrade(string symbol, Trade t) => new JsonObject
    {
        ["instId"] = OkxId(symbol), ["tradeId"] = t.Id.ToString(CultureInfo.InvariantCulture), ["px"] = D(t.Price), ["sz"] = D(t.Quantity),
        ["side"] = t.BuyerIsMaker ? "sell" : "buy", ["ts"] = t.Time.ToString(CultureInfo.InvariantCulture), ["count"] = "1",
    };

    /// <summary>Candles newest first, before the time "after" names and after the one "before" names.</summary>
    private List<JsonNode> OkxCandles(string symbol, Dictionary<string, string> query)
    {
        var bar = (query.GetValueOrDefault("bar") ?? "1m").Replace("utc", "", StringComparison.Ordinal);
        var klines = Klines(_books[symbol].Book, new Dictionary<string, string>
        {
            ["interval"] = bar[^1] switch { 'H' => bar[..^1] + "h", 'D' => bar[..^1] + "d", 'W' => bar[..^1] + "w", 'M' => bar, _ => bar },
            ["limit"] = query.GetValueOrDefault("limit") ?? "100",
            ["endTime"] = long.TryParse(query.GetValueOrDefault("after"), out var after) ? (after - 1).ToString(CultureInfo.InvariantCulture) : long.MaxValue.ToString(CultureInfo.InvariantCulture),
            ["startTime"] = long.TryParse(query.GetValueOrDefault("before"), out var before) ? (before + 1).ToString(CultureInfo.InvariantCulture) : "0",
        }).AsArray();
        var now = Clock.Now;
        // Index 6 repeats the base volume, which matches OKX for swaps (one contract is one coin)
        // but not for spot, where OKX gives the quote-currency volume there.
        return klines.Reverse().Select(k => (JsonNode)new JsonArray(k![0]!.ToString(), k[1]!.DeepClone(), k[2]!.DeepClone(), k[3]!.DeepClone(), k[4]!.DeepClone(),
            k[5]!.DeepClone(), k[5]!.DeepClone(), k[7]!.DeepClone(), k[6]!.GetValue<long>() < now ? "1" : "0")).ToList();
    }

    private JsonNode OkxTicker(string symbol)
    {
        var book = _books[symbol].Book;
        var day = book.Trades.Where(t => t.Time >= Clock.Now - 86_400_000).ToList();
        return new JsonObject
        {
            ["instType"] = OkxType, ["instId"] = OkxId(symbol), ["last"] = D(book.LastPrice), ["lastSz"] = D(book.Trades.Count > 0 ? book.Trades[^1].Quantity : 0),
            ["askPx"] = D(book.BestAsk ?? 0), ["askSz"] = D(book.Levels(false, 1).FirstOrDefault().Quantity), ["bidPx"] = D(book.BestBid ?? 0), ["bidSz"] = D(book.Levels(true, 1).FirstOrDefault().Quantity),
            ["open24h"] = D(day.Count > 0 ? day[0].Price : book.LastPrice), ["high24h"] = D(day.Count > 0 ? day.Max(t => t.Price) : book.LastPrice),
            ["low24h"] = D(day.Count > 0 ? day.Min(t => t.Price) : book.LastPrice), ["vol24h"] = D(day.Sum(t => t.Quantity)), ["volCcy24h"] = D(_futures ? day.Sum(t => t.Quantity) : day.Sum(t => t.Quantity * t.Price)),
            ["ts"] = Clock.Now.ToString(CultureInfo.InvariantCulture),
        };
    }

    private static JsonNode OkxFunding(string instId)
    {
        // The rate is fixed at 0.0001 here, unlike OKX, where it moves with the market; only the
        // 8-hour funding times follow OKX's schedule.
        var next = Clock.Now / 28_800_000 * 28_800_000 + 28_800_000;
        return new JsonObject
        {
            ["instType"] = "SWAP", ["instId"] = instId, ["fundingRate"] = "0.0001", ["nextFundingRate"] = "0.0001", ["fundingTime"] = next.ToString(CultureInfo.InvariantCulture),
            ["nextFundingTime"] = (next + 28_800_000).ToString(CultureInfo.InvariantCulture), ["method"] = "current_period",
        };
    }

    /// <summary>The unified account: the spot market's coins, with the futures market's result in its USDT.</summary>
    private static JsonNode OkxBalance(Market spot, Market futures)
    {
        var coins = spot.Locked(m => m._balances.Select(b => (Coin: b.Key, Cash: b.Value, Frozen: m.Locked(b.Key), Upl: 0m)).ToList());
        var (realized, unrealized) = futures.Locked(m => (m._balances["USDT"] - 100_000m, m._positions.Keys.Sum(m.Unrealized)));
        coins = coins.Select(c => c.Coin == "USDT" ? c with { Cash = c.Cash + realized, Upl = unrealized } : c).ToList();
        return new JsonObject
        {
            ["uTime"] = Clock.Now.ToString(CultureInfo.InvariantCulture), ["totalEq"] = D(coins.Single(c => c.Coin == "USDT").Cash + unrealized),
            ["details"] = new JsonArray(coins.Select(c => (JsonNode)new JsonObject
            {
                ["ccy"] = c.Coin, ["cashBal"] = D(c.Cash), ["eq"] = D(c.Cash + c.Upl), ["availBal"] = D(c.Cash - c.Frozen), ["availEq"] = D(c.Cash - c.Frozen + Math.Min(0, c.Upl)),
                ["frozenBal"] = D(c.Frozen), ["ordFrozen"] = D(c.Frozen), ["upl"] = D(c.Upl), ["uTime"] = Clock.Now.ToString(CultureInfo.InvariantCulture),
            }).ToArray()),
        };
    }

    private JsonNode OkxPosition(string symbol)
    {
        var (amount, entry, leverage) = _positions.GetValueOrDefault(symbol, (0m, 0m, 20));
        // markPx is the last trade price here, unlike OKX, whose mark price is derived from its
        // index. cTime is the time of the call, not when the position opened.
        return new JsonObject
        {
            ["instType"] = "SWAP", ["instId"] = OkxId(symbol), ["posSide"] = "net", ["pos"] = D(amount), ["avgPx"] = D(entry), ["upl"] = D(Unrealized(symbol)),
            ["uplLastPx"] = D(Unrealized(symbol)), ["lever"] = (leverage == 0 ? 20 : leverage).ToString(CultureInfo.InvariantCulture), ["mgnMode"] = "cross", ["ccy"] = "USDT",
            ["adl"] = amount == 0 ? "" : "2", ["markPx"] = D(_books[symbol].Book.LastPrice), ["posId"] = symbol, ["cTime"] = Clock.Now.ToString(CultureInfo.InvariantCulture),
            ["uTime"] = Clock.Now.ToString(CultureInfo.InvariantCulture),
        };
    }

    private JsonNode OkxOrder(Order o) => OkxOrder(o, null);

    private JsonNode OkxOrder(Order o, Fill? fill) => new JsonObject
    {
        ["instType"] = OkxType, ["instId"] = OkxId(o.Symbol), ["ordId"] = o.Id.ToString(CultureInfo.InvariantCulture), ["clOrdId"] = o.ClientId, ["algoId"] = "", ["algoClOrdId"] = "",
        ["px"] = o.Type == "MARKET" ? "" : D(o.Price), ["sz"] = D(o.Quantity), ["side"] = o.Buy ? "buy" : "sell", ["posSide"] = "net", ["tdMode"] = _futures ? "cross" : "cash",
        ["ordType"] = o.Type == "MARKET" ? "market" : o.TimeInForce switch { "IOC" => "ioc", "FOK" => "fok", "GTX" => "post_only", _ => "limit" },
        ["state"] = o.Status switch { "NEW" => "live", "PARTIALLY_FILLED" => "partially_filled", "FILLED" => "filled", _ => "canceled" },
        ["accFillSz"] = D(o.Filled), ["avgPx"] = D(o.Filled == 0 ? 0 : o.QuoteFilled / o.Filled), ["fillPx"] = fill is null ? "" : D(fill.Price), ["fillSz"] = fill is null ? "0" : D(fill.Quantity),
        ["tradeId"] = fill is null ? "" : _accountFills.Count.ToString(CultureInfo.InvariantCulture), ["fillTime"] = fill is null ? "" : Clock.Now.ToString(CultureInfo.InvariantCulture),
        ["fee"] = "0", ["feeCcy"] = "USDT", ["fillFee"] = "0", ["fillFeeCcy"] = "USDT", ["execType"] = fill is null ? "" : fill.Maker == o ? "M" : "T", ["source"] = "",
        ["category"] = "normal", ["reduceOnly"] = o.ReduceOnly ? "true" : "false", ["tpTriggerPx"] = "", ["slTriggerPx"] = "",
        ["cTime"] = o.Time.ToString(CultureInfo.InvariantCulture), ["uTime"] = o.UpdateTime.ToString(CultureInfo.InvariantCulture),
    };

    private JsonNode OkxFill(long id, Order order, Fill fill, long time) => new JsonObject
    {
        ["instType"] = OkxType, ["instId"] = OkxId(order.Symbol), ["tradeId"] = id.ToString(CultureInfo.InvariantCulture), ["billId"] = id.ToString(CultureInfo.InvariantCulture),
        ["ordId"] = order.Id.ToString(CultureInfo.InvariantCulture), ["clOrdId"] = order.ClientId, ["side"] = order.Buy ? "buy" : "sell", ["posSide"] = "net",
        ["fillPx"] = D(fill.Price), ["fillSz"] = D(fill.Quantity), ["fee"] = "0", ["feeCcy"] = "USDT", ["execType"] = fill.Maker == order ? "M" : "T",
        ["fillTime"] = time.ToString(CultureInfo.InvariantCulture), ["ts"] = time.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Every 100 ms: the changed levels, the new trades and, each second, the tickers and funding rates, to the public sockets.</summary>
    public void OkxTick()
    {
        var second = ++_okxTicks % 10 == 0;
        lock (Sync)
            foreach (var (book, _, _) in _books.Values)
            {
                var (bids, asks) = (book.Levels(true, 1000).ToDictionary(x => x.Price, x => x.Quantity), book.Levels(false, 1000).ToDictionary(x => x.Price, x => x.Quantity));
                var lastTrade = book.Trades.Count > 0 ? book.Trades[^1].Id : 0;
                var id = OkxId(book.Symbol);
                if (!_okxSeen.TryGetValue(book.Symbol, out var seen))
                {
                    _okxSeen[book.Symbol] = (bids, asks, lastTrade, book.UpdateId);
                    continue;
                }

                JsonArray Changes(Dictionary<decimal, decimal> before, Dictionary<decimal, decimal> now) => new(before.Keys.Union(now.Keys)
                    .Where(p => before.GetValueOrDefault(p) != now.GetValueOrDefault(p)).Select(p => (JsonNode)new JsonArray(D(p), D(now.GetValueOrDefault(p)), "0", now.ContainsKey(p) ? "1" : "0")).ToArray());
                var (bidChanges, askChanges) = (Changes(seen.Bids, bids), Changes(seen.Asks, asks));
                var seq = seen.Seq;
                if (bidChanges.Count + askChanges.Count > 0)
                {
                    // The checksum is always 0 in these updates and in the snapshot, unlike OKX,
                    // which sends a CRC32 of the top 25 levels so a client can verify its book.
                    foreach (var client in _okxClients.Keys.Where(c => c.Streams.Contains("books:" + id)))
                        client.Send(new JsonObject
                        {
                            ["arg"] = new JsonObject { ["channel"] = "books", ["instId"] = id }, ["action"] = "update",
                            ["data"] = new JsonArray(new JsonObject
                            {
                                ["asks"] = askChanges.DeepClone(), ["bids"] = bidChanges.DeepClone(), ["ts"] = Clock.Now.ToString(CultureInfo.InvariantCulture),
                                ["checksum"] = 0, ["prevSeqId"] = seen.Seq, ["seqId"] = book.UpdateId,
                            }),
                        });
                    seq = book.UpdateId;
                }

                var trades = book.Trades.Where(t => t.Id > seen.LastTrade).Select(t => OkxTrade(book.Symbol, t)).ToArray();
                foreach (var trade in trades)
                    OkxBroadcast("trades", id, trade);
                if (second)
                {
                    OkxBroadcast("tickers", id, OkxTicker(book.Symbol));
                    if (_futures)
                        OkxBroadcast("funding-rate", id, OkxFunding(id));
                }

                _okxSeen[book.Symbol] = (bids, asks, lastTrade, seq);
            }
    }

    private void OkxBroadcast(string channel, string instId, JsonNode data)
    {
        foreach (var client in _okxClients.Keys.Where(c => c.Streams.Contains(channel + ":" + instId)))
            client.Send(new JsonObject { ["arg"] = new JsonObject { ["channel"] = channel, ["instId"] = instId }, ["data"] = new JsonArray(data.DeepClone()) });
    }

    /// <summary>
    /// A public socket (each instrument's channels go to the market it belongs to), or a private
    /// or business one, whose client, once logged in, gets both markets' account changes.
    /// </summary>
    public static async Task OkxSocketAsync(HttpContext context, Market spot, Market futures, bool isPublic)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var client = new Client(socket, false);
        var markets = new[] { spot, futures };
        Action<Order, Fill?>[] handlers = markets.Select(m => (Action<Order, Fill?>)((order, fill) => m.OkxUserUpdate(client, order, fill, spot, futures))).ToArray();
        Action<Order, string?>[] algoHandlers = markets.Select(m => (Action<Order, string?>)((algo, placedId) => m.OkxAlgoUpdate(client, algo, placedId))).ToArray();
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
                        && a["sign"]?.ToString() == spot.SignBase64(a["timestamp"] + "GET/users/self/verify");
                    if (loggedIn && client.Streams.Add("login"))
                        for (var i = 0; i < markets.Length; i++)
                        {
                            markets[i].AccountChanged += handlers[i];
                            markets[i].AlgoChanged += algoHandlers[i];
                        }
                    client.Send(loggedIn
                        ? new JsonObject { ["event"] = "login", ["code"] = "0", ["msg"] = "", ["connId"] = "stand-in" }
                        : new JsonObject { ["event"] = "error", ["code"] = "60009", ["msg"] = "Login failed.", ["connId"] = "stand-in" });
                    continue;
                }

                if (op is not ("subscribe" or "unsubscribe"))
                {
                    client.Send(new JsonObject { ["event"] = "error", ["code"] = "60012", ["msg"] = $"Invalid request: {text}", ["connId"] = "stand-in" });
                    continue;
                }

                foreach (var arg in args.OfType<JsonObject>())
                {
                    var channel = arg["channel"]?.ToString() ?? string.Empty;
                    if (!isPublic && !loggedIn)
                    {
                        client.Send(new JsonObject { ["event"] = "error", ["code"] = "60011", ["msg"] = "Please log in.", ["connId"] = "stand-in" });
                        continue;
                    }

                    var (market, symbol) = OkxOf(arg["instId"]?.ToString(), arg["instType"]?.ToString(), spot, futures);
                    var key = isPublic ? channel + ":" + arg["instId"] : channel + ":" + (arg["instType"]?.ToString() ?? "ANY");
                    lock (market.Sync)
                    {
                        if (op == "unsubscribe")
                        {
                            client.Streams.Remove(key);
                            client.Send(new JsonObject { ["event"] = "unsubscribe", ["arg"] = arg.DeepClone(), ["connId"] = "stand-in" });
                            continue;
                        }

                        client.Streams.Add(key);
                        client.Send(new JsonObject { ["event"] = "subscribe", ["arg"] = arg.DeepClone(), ["connId"] = "stand-in" });
                        if (isPublic && symbol is not null)
                        {
                            market._okxClients[client] = 0;
                            if (channel.StartsWith("books", StringComparison.Ordinal))
                            {
                                // Only the books channel gets updates from the tick, so a books5
                                // subscriber gets just this snapshot, unlike OKX, which keeps
                                // pushing five-level snapshots as the book changes.
                                var data = market.OkxBook(symbol, channel == "books5" ? 5 : 400, "bids", "asks");
                                data["prevSeqId"] = -1;
                                data["seqId"] = market._okxSeen.TryGetValue(symbol, out var seen) ? seen.Seq : market._books[symbol].Book.UpdateId;
                                data["checksum"] = 0;
                                client.Send(new JsonObject { ["arg"] = arg.DeepClone(), ["action"] = "snapshot", ["data"] = new JsonArray(data) });
                            }
                        }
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
            markets[i].AlgoChanged -= algoHandlers[i];
        }

        foreach (var market in markets)
            market._okxClients.TryRemove(client, out _);
        client.Complete();
        await sending.ConfigureAwait(false);
    }

    /// <summary>Sends an algo order's change (a trigger told once, when its order is placed) to a socket's orders-algo channel.</summary>
    private void OkxAlgoUpdate(Client client, Order algo, string? placedId)
    {
        if (algo.Status != "FINISHED" && (client.Streams.Contains("orders-algo:" + OkxType) || client.Streams.Contains("orders-algo:ANY")))
            client.Send(new JsonObject { ["arg"] = new JsonObject { ["channel"] = "orders-algo", ["instType"] = OkxType, ["uid"] = "1" }, ["data"] = new JsonArray(OkxAlgo(algo, placedId)) });
    }

    /// <summary>Sends an order change (and on a fill the position and account) to a private socket's subscribed channels.</summary>
    private void OkxUserUpdate(Client client, Order order, Fill? fill, Market spot, Market futures)
    {
        bool Subscribed(string channel) => client.Streams.Contains(channel + ":" + OkxType) || client.Streams.Contains(channel + ":ANY");
        if (Subscribed("orders"))
            client.Send(new JsonObject { ["arg"] = new JsonObject { ["channel"] = "orders", ["instType"] = OkxType, ["uid"] = "1" }, ["data"] = new JsonArray(OkxOrder(order, fill)) });
        if (fill is null)
            return;
        if (_futures && Subscribed("positions"))
            client.Send(new JsonObject { ["arg"] = new JsonObject { ["channel"] = "positions", ["instType"] = "SWAP", ["uid"] = "1" }, ["data"] = new JsonArray(OkxPosition(order.Symbol)) });
        if (client.Streams.Contains("account:ANY"))
        {
            // The other market's part is read under its lock from outside this one's: on the socket's own thread.
            _ = Task.Run(() => client.Send(new JsonObject { ["arg"] = new JsonObject { ["channel"] = "account", ["uid"] = "1" }, ["data"] = new JsonArray(OkxBalance(spot, futures)) }));
        }
    }
}

// Stand-in for KuCoin's spot and futures servers (spot pairs such as BTC-USDT, futures contracts
// such as BTCUSDTM of 0.001 coin each), served on one port of its own (--kucoin-url) over the stand-in
// exchange's books, house participant, matching and account (ExchangeApp.cs): the two markets' paths
// differ (/api/v1/hf/orders and /api/v1/orders, ...), and where they are the same (time, bullets) the
// answer is. Time, symbols and contracts, order book snapshots, trades, candles; the bullet-public
// token with this server's socket address, on which the public topics (level2 with sequences, match
// and execution, snapshots, instrument) are pushed; with the key pair and passphrase it was started
// with (KC-API-SIGN and KC-API-PASSPHRASE, base64 HMAC as the connector signs): the key's permissions,
// accounts, fees, positions, cross leverage and risk limits, margin mode, orders placed, listed and
// cancelled (one, a batch or all), fills, and the bullet-private token whose socket (the same address)
// takes the private topics (orders, balance and wallet, positions, stop orders). Stop orders (spot stop-order, futures
// orders with stop and stopOrders) are held, triggered, listed and cancelled by the conditional orders' core (AlgoOrders.cs).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class Kucoin
{
    public static void Map(WebApplication app, string url, Market spot, Market futures) => ExchangeApp.MapDialect(app, url,
        (context, _) => Market.KucoinSocketAsync(context, spot, futures), (context, _, body) => Market.KucoinRest(context.Request, body, spot, futures),
        () => { spot.KucoinTick(); futures.KucoinTick(); });
}

internal sealed partial class Market
{
    private readonly ConcurrentDictionary<Client, HashSet<string>> _kcClients = new();
    private readonly Dictionary<string, (Dictionary<decimal, decimal> Bids, Dictionary<decimal, decimal> Asks, long LastTrade, long Seq)> _kcSeen = [];
    /// <summary>The bullet tokens given out (kept on the spot market), each with whether it opens the private topics.</summary>
    private readonly ConcurrentDictionary<string, bool> _kcTokens = new();
    private int _kcTicks;

    private string KcName(string symbol) => _books[symbol].Base + (_futures ? "USDTM" : "-USDT");

    /// <summary>A futures quantity in contracts (one step each).</summary>
    private long Kc(string symbol, decimal quantity) => (long)(quantity / _books[symbol].Book.Step);

    /// <summary>Order ids of the two markets kept apart (each market numbers its orders from 1).</summary>
    private string KcId(Order o) => ((_futures ? 2 : 1) * 1_000_000_000_000L + o.Id).ToString(CultureInfo.InvariantCulture);

    private Order? KcFind(string? id) => long.TryParse(id, out var n) ? _orders.GetValueOrDefault(n % 1_000_000_000_000L) : null;

    private Order? KcFindStop(string? id) => long.TryParse(id, out var n) ? FindAlgo((n % 1_000_000_000_000L).ToString(CultureInfo.InvariantCulture), null) : null;

    private static (Market Market, string? Symbol) KcOf(string? name, Market spot, Market futures)
    {
        var market = name?.EndsWith("USDTM", StringComparison.Ordinal) == true ? futures : spot;
        var symbol = name is null ? null : market._futures ? name[..^1] : name.Replace("-", "", StringComparison.Ordinal);
        return (market, symbol is not null && market._books.ContainsKey(symbol) ? symbol : null);
    }

    private static (int, JsonNode) KcOk(JsonNode? data) => (200, new JsonObject { ["code"] = "200000", ["data"] = data });

    private static (int, JsonNode) KcError(int status, string code, string message) => (status, new JsonObject { ["code"] = code, ["msg"] = message });

    private static JsonObject KcPage(IEnumerable<JsonNode> items)
    {
        var list = items.ToArray();
        // Every list comes back as a single page, whatever currentPage or pageSize was asked for,
        // whereas KuCoin pages its results and reports the true page count.
        return new JsonObject { ["currentPage"] = 1, ["pageSize"] = 1000, ["totalNum"] = list.Length, ["totalPage"] = 1, ["items"] = new JsonArray(list) };
    }

    public static (int, JsonNode) KucoinRest(HttpRequest request, string body, Market spot, Market futures)
    {
        var path = request.Path.Value ?? string.Empty;
        var query = request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        var (market, symbol) = KcOf(query.GetValueOrDefault("symbol"), spot, futures);
        switch (request.Method, path)
        {
            case ("GET", "/api/v1/timestamp"):
                return KcOk(Clock.Now);
            case ("POST", "/api/v1/bullet-public"):
                return KcOk(spot.KcToken(request, false));
            case ("GET", "/api/v2/symbols"):
                return KcOk(spot.Locked(m => m.KcSymbols()));
            case ("GET", "/api/v1/contracts/active"):
                return KcOk(futures.Locked(m => m.KcSymbols()));
            case ("GET", "/api/v1/market/orderbook/level2_100" or "/api/v1/level2/snapshot" or "/api/v1/market/histories" or "/api/v1/trade/history"
                or "/api/v1/market/candles" or "/api/v1/kline/query") when symbol is null:
                return KcError(400, "900001", "Symbol not exists");
            case ("GET", "/api/v1/market/orderbook/level2_100" or "/api/v1/level2/snapshot"):
                return KcOk(market.Locked(m => m.KcBook(symbol!)));
            case ("GET", "/api/v1/market/histories" or "/api/v1/trade/history"):
                return KcOk(market.Locked(m => new JsonArray(m._books[symbol!].Book.Trades.TakeLast(100).Select(t => (JsonNode)m.KcTrade(symbol!, t, false)).ToArray())));
            case ("GET", "/api/v1/market/candles" or "/api/v1/kline/query"):
                return KcOk(market.Locked(m => m.KcCandles(symbol!, query)));
        }

        if (request.Headers["KC-API-KEY"] != spot._options.ApiKey)
            return KcError(401, "400003", "KC-API-KEY not exists");
        if (request.Headers["KC-API-SIGN"] != spot.SignBase64($"{request.Headers["KC-API-TIMESTAMP"]}{request.Method}{path}{request.QueryString}{body}"))
            return KcError(401, "400005", "Signature verification failed");
        if (request.Headers["KC-API-PASSPHRASE"] != spot.SignBase64(spot._options.Passphrase))
            return KcError(401, "400004", "Invalid KC-API-PASSPHRASE");
        var args = body.Length > 0 && JsonNode.Parse(body) is JsonObject o ? o : new JsonObject();
        if (args["symbol"]?.ToString() is { } bodySymbol)
            (market, symbol) = KcOf(bodySymbol, spot, futures);
        switch (request.Method, path)
        {
            case ("GET", "/api/v1/user/api-key"):
                return KcOk(new JsonObject { ["apiKey"] = spot._options.ApiKey, ["permission"] = "General,Spot,Futures", ["isMaster"] = true, ["uid"] = 1, ["createdAt"] = 1_569_398_400_000 });
            case ("POST", "/api/v1/bullet-private"):
                return KcOk(spot.KcToken(request, true));
            case ("GET", "/api/v1/base-fee" or "/api/v1/trade-fees"):
                // Fee rates are always zero in this stub and fills carry a zero fee, whereas
                // KuCoin gives the account's own maker and taker rates.
                return KcOk(new JsonObject { ["symbol"] = query.GetValueOrDefault("symbol"), ["takerFeeRate"] = "0", ["makerFeeRate"] = "0" });
            case ("GET", "/api/v1/accounts"):
                return KcOk(spot.Locked(m => new JsonArray(m._balances.Keys.Select(a => (JsonNode)m.KcBalance(a, "balance", "holds")).ToArray())));
            case ("GET", "/api/v1/hf/orders/active/symbols"):
                return KcOk(new JsonObject { ["symbols"] = new JsonArray(spot.Locked(m => m.KcOpen(null).Select(x => m.KcName(x.Symbol)).Distinct().Select(x => (JsonNode)x!).ToArray())) });
            case ("GET", "/api/v1/hf/orders/active"):
                return KcOk(new JsonArray(spot.Locked(m => m.KcOpen(symbol).Select(m.KcOrder).ToArray())));
            case ("GET", "/api/v1/orders"):
                return KcOk(KcPage(futures.Locked(m => m.KcOpen(symbol).Select(m.KcOrder).ToList())));
            case ("GET", "/api/v1/stop-order" or "/api/v1/stopOrders"):
                var listed = path == "/api/v1/stopOrders" ? futures : spot;
                return KcOk(KcPage(listed.Locked(m => m.OpenAlgos(symbol is null || market != listed ? null : symbol).Select(m.KcStop).ToList())));
            case ("GET", "/api/v1/hf/fills"):
                // lastId is always 0 here, so it cannot be used to page on, whereas KuCoin returns
                // the id to continue from.
                return KcOk(new JsonObject { ["items"] = new JsonArray(spot.Locked(m => m.KcFills(symbol))), ["lastId"] = 0 });
            case ("GET", "/api/v1/fills"):
                return KcOk(KcPage(futures.Locked(m => m.KcFills(symbol))));
            case ("POST", "/api/v1/stop-order" or "/api/v1/orders") when args["stop"] is not null && symbol is not null && market._futures == (path == "/api/v1/orders"):
                return market.Locked(m => m.KcPlaceStop(symbol, args));
            case ("POST", "/api/v1/hf/orders" or "/api/v1/orders") when symbol is null || market._futures != (path == "/api/v1/orders"):
                return KcError(400, "400100", "Unsupported trading pair.");
            case ("POST", "/api/v1/hf/orders" or "/api/v1/orders"):
                return market.Locked(m => m.KcPlace(symbol!, args));
            case ("DELETE", "/api/v1/orders/multi-cancel"):
                return KcOk(new JsonArray(futures.Locked(m => (args["orderIdsList"] as JsonArray ?? []).Select(id => (JsonNode)(m.KcFind(id?.ToString()) is { } x && m.Cancel(x)
                    ? new JsonObject { ["orderId"] = id!.ToString(), ["clientOid"] = x.ClientId, ["code"] = "200", ["msg"] = "success" }
                    : new JsonObject { ["orderId"] = id?.ToString(), ["clientOid"] = null, ["code"] = "400100", ["msg"] = "order_not_exist_or_not_allow_to_cancel" })).ToArray())));
            case ("DELETE", "/api/v1/hf/orders/cancelAll" or "/api/v3/orders"):
                var all = path == "/api/v3/orders" ? futures : spot;
                var cancelled = all.Locked(m => m.KcOpen(symbol is null || market != all ? null : symbol).Where(m.Cancel).Select(x => (JsonNode)m.KcId(x)).ToArray());
                return KcOk(new JsonObject { ["cancelledOrderIds"] = new JsonArray(cancelled), ["succeedSymbols"] = new JsonArray(), ["failedSymbols"] = new JsonArray() });
            case ("DELETE", "/api/v1/stop-order/cancel" or "/api/v1/stopOrders"):
                var stops = path == "/api/v1/stopOrders" ? futures : spot;
                return KcOk(new JsonObject { ["cancelledOrderIds"] = new JsonArray(stops.Locked(m => m.CancelAlgos(symbol is null || market != stops ? null : symbol).Select(x => (JsonNode)m.KcId(x)).ToArray())) });
            case ("DELETE", _) when path.StartsWith("/api/v1/stop-order/", StringComparison.Ordinal):
                var stopId = path[(path.LastIndexOf('/') + 1)..];
                return spot.Locked(m => m.KcFindStop(stopId) is { } x && m.CancelAlgo(x)
                    ? KcOk(new JsonObject { ["cancelledOrderIds"] = new JsonArray(stopId) })
                    : KcError(400, "400100", "order_not_exist_or_not_allow_to_cancel"));
            case ("DELETE", _) when path.StartsWith("/api/v1/hf/orders/", StringComparison.Ordinal) || path.StartsWith("/api/v1/orders/", StringComparison.Ordinal):
                var id = path[(path.LastIndexOf('/') + 1)..];
                // A futures stop order is cancelled on the same path as the other orders.
                return (path.StartsWith("/api/v1/hf/", StringComparison.Ordinal) ? spot : futures).Locked(m => m.KcFind(id) is { } x && m.Cancel(x) || m.KcFindStop(id) is { } s && m.CancelAlgo(s)
                    ? KcOk(new JsonObject { ["orderId"] = id, ["cancelledOrderIds"] = new JsonArray(id) })
                    : KcError(400, "400100", "order_not_exist_or_not_allow_to_cancel"));
            case ("GET", "/api/v1/account-overview"):
                var account = futures.Locked(m => m.KcFuturesAccount());
                return KcOk(query.ContainsKey("currency") ? account : new JsonArray(account));
            case ("GET", "/api/v1/positions"):
                return KcOk(new JsonArray(futures.Locked(m => m._positions.Keys.Where(s => symbol is null || s == symbol).Select(s => (JsonNode)m.KcPosition(s)).ToArray())));
            case ("GET", "/api/v2/getCrossUserLeverage") when symbol is not null:
                return KcOk(new JsonObject { ["symbol"] = query["symbol"], ["leverage"] = futures.Locked(m => m._positions.GetValueOrDefault(symbol, (0m, 0m, 20)).Item3).ToString(CultureInfo.InvariantCulture) });
            case ("POST", "/api/v2/changeCrossUserLeverage") when symbol is not null && market._futures:
                var leverage = (int)decimal.Parse(args["leverage"]?.ToString() ?? "20", CultureInfo.InvariantCulture);
                futures.Locked(m => m._positions[symbol] = m._positions.GetValueOrDefault(symbol) with { Leverage = leverage });
                return KcOk(true);
            case ("GET", "/api/v2/batchGetCrossOrderLimit") when symbol is not null:
                return KcOk(new JsonArray(new JsonObject { ["symbol"] = query["symbol"], ["maxOpenValue"] = "1000000", ["leverage"] = "125" },
                    new JsonObject { ["symbol"] = query["symbol"], ["maxOpenValue"] = "5000000", ["leverage"] = "50" }));
            case ("GET", _) when path.StartsWith("/api/v1/contracts/risk-limit/", StringComparison.Ordinal):
                // A single fixed level is given for any contract, whereas KuCoin returns the
                // contract's ladder of risk limit levels.
                return KcOk(new JsonArray(new JsonObject { ["symbol"] = path[(path.LastIndexOf('/') + 1)..], ["level"] = 1, ["maxRiskLimit"] = 1_000_000, ["minRiskLimit"] = 0, ["maxLeverage"] = 125 }));
            case ("POST", "/api/v2/position/batchChangeMarginMode"):
                // The request is ignored, so nothing changes and marginMode comes back empty,
                // whereas KuCoin switches the listed symbols and names their new mode.
                return KcOk(new JsonObject { ["marginMode"] = new JsonObject(), ["errors"] = new JsonArray() });
        }

        return KcError(404, "400100", $"{request.Method} {path} is not served by the stand-in exchange.");
    }

    private JsonObject KcToken(HttpRequest request, bool isPrivate)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        _kcTokens[token] = isPrivate;
        return new JsonObject
        {
            ["token"] = token,
            ["instanceServers"] = new JsonArray(new JsonObject
            {
                ["endpoint"] = $"{(request.IsHttps ? "wss" : "ws")}://{request.Host}/", ["encrypt"] = request.IsHttps, ["protocol"] = "websocket",
                ["pingInterval"] = 18000, ["pingTimeout"] = 10000,
            }),
        };
    }

    private JsonArray KcSymbols() => new(_books.Values.Select(b => (JsonNode)(_futures
        ? new JsonObject
        {
            ["symbol"] = KcName(b.Book.Symbol), ["rootSymbol"] = "USDT", ["type"] = "FFWCSX", ["baseCurrency"] = b.Base, ["quoteCurrency"] = "USDT", ["settleCurrency"] = "USDT",
            ["isInverse"] = false, ["status"] = "Open", ["multiplier"] = b.Book.Step, ["lotSize"] = 1, ["tickSize"] = b.Book.Tick, ["maxOrderQty"] = 1_000_000,
            ["firstOpenDate"] = 1_569_398_400_000, ["fundingRateGranularity"] = 28_800_000, ["maxLeverage"] = 125,
        }
        : new JsonObject
        {
            ["symbol"] = KcName(b.Book.Symbol), ["name"] = KcName(b.Book.Symbol), ["baseCurrency"] = b.Base, ["quoteCurrency"] = "USDT", ["baseMinSize"] = D(b.Book.Step),
            ["baseMaxSize"] = "1000", ["baseIncrement"] = D(b.Book.Step), ["priceIncrement"] = D(b.Book.Tick), ["quoteIncrement"] = D(b.Book.Tick), ["enableTrading"] = true,
            ["callauctionIsEnabled"] = false,
        })).ToArray());

    /// <summary>The levels and sequence the sockets have been told so far (a snapshot taken between two pushes lies within the next one).</summary>
    private (Dictionary<decimal, decimal> Bids, Dictionary<decimal, decimal> Asks, long LastTrade, long Seq) KcSeen(string symbol)
    {
        if (!_kcSeen.TryGetValue(symbol, out var seen))
        {
            var book = _books[symbol].Book;
            _kcSeen[symbol] = seen = (book.Levels(true, 1000).ToDictionary(x => x.Price, x => x.Quantity), book.Levels(false, 1000).ToDictionary(x => x.Price, x => x.Quantity),
                book.Trades.Count > 0 ? book.Trades[^1].Id : 0, 1);
        }

        return seen;
    }

    private JsonObject KcBook(string symbol)
    {
        var seen = KcSeen(symbol);
        JsonArray Side(IEnumerable<KeyValuePair<decimal, decimal>> levels) => new(levels.Take(100)
            .Select(l => (JsonNode)(_futures ? new JsonArray(l.Key, Kc(symbol, l.Value)) : new JsonArray(D(l.Key), D(l.Value)))).ToArray());
        return new JsonObject
        {
            ["symbol"] = KcName(symbol), ["sequence"] = _futures ? seen.Seq : seen.Seq.ToString(CultureInfo.InvariantCulture), ["time"] = Clock.Now, ["ts"] = Clock.Now * 1_000_000,
            ["bids"] = Side(seen.Bids.OrderByDescending(x => x.Key)), ["asks"] = Side(seen.Asks.OrderBy(x => x.Key)),
        };
    }

    private JsonObject KcTrade(string symbol, Trade t, bool socket) => _futures
        ? new JsonObject
        {
            ["symbol"] = KcName(symbol), ["sequence"] = t.Id, ["tradeId"] = t.Id.ToString(CultureInfo.InvariantCulture), ["side"] = t.BuyerIsMaker ? "sell" : "buy",
            ["size"] = Kc(symbol, t.Quantity), ["price"] = D(t.Price), ["ts"] = t.Time * 1_000_000, ["makerOrderId"] = "0", ["takerOrderId"] = "0",
        }
        : new JsonObject
        {
            ["symbol"] = KcName(symbol), ["sequence"] = t.Id.ToString(CultureInfo.InvariantCulture), ["tradeId"] = t.Id.ToString(CultureInfo.InvariantCulture),
            ["side"] = t.BuyerIsMaker ? "sell" : "buy", ["size"] = D(t.Quantity), ["price"] = D(t.Price), ["type"] = "match", ["makerOrderId"] = "0", ["takerOrderId"] = "0",
            ["time"] = socket ? (t.Time * 1_000_000).ToString(CultureInfo.InvariantCulture) : t.Time * 1_000_000,
        };

    /// <summary>Spot candles (type 1min ..., startAt/endAt in seconds, newest first, all text) or futures ones (granularity in minutes, from/to in ms, oldest first).</summary>
    private JsonArray KcCandles(string symbol, Dictionary<string, string> query)
    {
        long? Ms(string key, long unit) => long.TryParse(query.GetValueOrDefault(key), out var x) ? x * unit : null;
        var interval = _futures ? query.GetValueOrDefault("granularity", "1") + "m"
            : query.GetValueOrDefault("type", "1min").Replace("min", "m").Replace("hour", "h").Replace("day", "d").Replace("week", "w").Replace("month", "M");
        var (start, end) = _futures ? (Ms("from", 1), Ms("to", 1)) : (Ms("startAt", 1000), Ms("endAt", 1000));
        var candles = Klines(_books[symbol].Book, new Dictionary<string, string>
        {
            ["interval"] = interval, ["limit"] = "1500", ["startTime"] = (start ?? 0).ToString(CultureInfo.InvariantCulture),
            ["endTime"] = (end ?? long.MaxValue).ToString(CultureInfo.InvariantCulture),
        }).AsArray().Select(x => x!.AsArray()).ToList();
        decimal V(JsonNode? x) => decimal.Parse(x!.ToString(), CultureInfo.InvariantCulture);
        return _futures
            ? new(candles.Select(k => (JsonNode)new JsonArray(k[0]!.GetValue<long>(), V(k[1]), V(k[2]), V(k[3]), V(k[4]), Kc(symbol, V(k[5])), V(k[7]))).ToArray())
            : new(Enumerable.Reverse(candles).Select(k => (JsonNode)new JsonArray((k[0]!.GetValue<long>() / 1000).ToString(CultureInfo.InvariantCulture),
                k[1]!.ToString(), k[4]!.ToString(), k[2]!.ToString(), k[3]!.ToString(), k[5]!.ToString(), k[7]!.ToString())).ToArray());
    }

    private IEnumerable<Order> KcOpen(string? symbol) => _orders.Values.Where(o => o.Status is "NEW" or "PARTIALLY_FILLED" && (symbol is null || o.Symbol == symbol)).ToList();

    private JsonObject KcBalance(string asset, string total, string hold) => new()
    {
        ["id"] = asset, ["currency"] = asset, ["type"] = "trade", [total] = D(_balances[asset]), ["available"] = D(_balances[asset] - Locked(asset)), [hold] = D(Locked(asset)),
    };

    private JsonNode KcOrder(Order o)
    {
        var open = o.Status is "NEW" or "PARTIALLY_FILLED";
        var order = new JsonObject
        {
            ["id"] = KcId(o), ["symbol"] = KcName(o.Symbol), ["clientOid"] = o.ClientId, ["type"] = o.Type.ToLowerInvariant(), ["side"] = o.Buy ? "buy" : "sell",
            ["price"] = D(o.Price), ["timeInForce"] = o.TimeInForce == "GTX" ? "GTC" : o.TimeInForce, ["postOnly"] = o.TimeInForce == "GTX", ["createdAt"] = o.Time,
        };
        if (_futures)
        {
            order["size"] = Kc(o.Symbol, o.Quantity);
            order["filledSize"] = Kc(o.Symbol, o.Filled);
            order["stopPrice"] = "";
            order["status"] = open ? "open" : "done";
            order["isActive"] = open;
            order["reduceOnly"] = o.ReduceOnly;
            order["marginMode"] = "CROSS";
            order["updatedAt"] = o.UpdateTime;
        }
        else
        {
            order["size"] = D(o.Quantity);
            order["funds"] = "0";
            order["dealSize"] = D(o.Filled);
            order["remainSize"] = D(o.Remaining);
            order["dealFunds"] = D(o.QuoteFilled);
            order["active"] = open;
            order["inOrderBook"] = open;
            order["lastUpdatedAt"] = o.UpdateTime;
        }

        return order;
    }

    private JsonNode[] KcFills(string? symbol) => _accountFills.Where(f => symbol is null || f.Order.Symbol == symbol).TakeLast(100).Reverse().Select(f => (JsonNode)new JsonObject
    {
        ["symbol"] = KcName(f.Order.Symbol), ["tradeId"] = f.Id.ToString(CultureInfo.InvariantCulture), ["orderId"] = KcId(f.Order), ["side"] = f.Order.Buy ? "buy" : "sell",
        ["liquidity"] = f.Fill.Maker == f.Order ? "maker" : "taker", ["price"] = D(f.Fill.Price), ["size"] = _futures ? Kc(f.Order.Symbol, f.Fill.Quantity) : D(f.Fill.Quantity),
        ["fee"] = "0", ["feeCurrency"] = "USDT", ["createdAt"] = f.Time, ["tradeTime"] = f.Time * 1_000_000, ["tradeType"] = "trade",
    }).ToArray();

    private (int, JsonNode) KcPlace(string symbol, JsonObject args)
    {
        var market = args["type"]?.ToString() == "market";
        decimal.TryParse(args["size"]?.ToString(), CultureInfo.InvariantCulture, out var size);
        var (status, reply) = PlaceOrder(_books[symbol].Book, new Dictionary<string, string>
        {
            ["side"] = args["side"]?.ToString() == "buy" ? "BUY" : "SELL", ["type"] = market ? "MARKET" : "LIMIT",
            ["timeInForce"] = market ? "IOC" : args["postOnly"]?.ToString() == "true" ? "GTX" : args["timeInForce"]?.ToString() ?? "GTC",
            ["quantity"] = D(_futures ? size * _books[symbol].Book.Step : size), ["price"] = args["price"]?.ToString() ?? "0",
            ["newClientOrderId"] = args["clientOid"]?.ToString() is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N"),
            ["reduceOnly"] = args["reduceOnly"]?.ToString() == "true" || args["closeOrder"]?.ToString() == "true" ? "true" : "false",
        });
        return status == 200
            ? KcOk(new JsonObject { ["orderId"] = KcId(_orders[reply["orderId"]!.GetValue<long>()]), ["clientOid"] = reply["clientOrderId"]?.DeepClone() })
            : KcError(400, reply["code"]?.GetValue<int>() == -2010 ? "200004" : "400100", reply["msg"]?.ToString() ?? "rejected");
    }

    /// <summary>
    /// A stop order (spot stop-order, or a futures order with stop): "entry" and "up" fire once the price rises to
    /// stopPrice, "loss" and "down" once it falls to it; a limit one then goes to the book at its price (AlgoOrders.cs).
    /// </summary>
    private (int, JsonNode) KcPlaceStop(string symbol, JsonObject args)
    {
        var book = _books[symbol].Book;
        decimal.TryParse(args["size"]?.ToString(), CultureInfo.InvariantCulture, out var size);
        decimal.TryParse(args["price"]?.ToString(), CultureInfo.InvariantCulture, out var price);
        decimal.TryParse(args["stopPrice"]?.ToString(), CultureInfo.InvariantCulture, out var trigger);
        var (buy, limit) = (args["side"]?.ToString() == "buy", args["type"]?.ToString() == "limit");
        var order = new Order
        {
            Id = Interlocked.Increment(ref _nextOrderId), ClientId = args["clientOid"]?.ToString() is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N"), Symbol = symbol, Buy = buy,
            Type = AlgoType(buy, args["stop"]?.ToString() is "entry" or "up", limit), TimeInForce = args["timeInForce"]?.ToString() ?? "GTC", Price = limit ? price : 0,
            Quantity = _futures ? size * book.Step : size, StopPrice = trigger, ReduceOnly = args["reduceOnly"]?.ToString() == "true", IsAccount = true,
        };
        return PlaceAlgo(book, order) switch
        {
            null => KcOk(new JsonObject { ["orderId"] = KcId(order), ["clientOid"] = order.ClientId }),
            AlgoRefusal.WouldTrigger => KcError(400, "400100", "The stop price would trigger immediately"),
            _ => KcError(400, "400100", "Invalid size or price"),
        };
    }

    private string KcStopSide(Order stop) => (AlgoRises(stop), _futures) switch { (true, true) => "up", (false, true) => "down", (true, false) => "entry", _ => "loss" };

    /// <summary>A waiting stop order as the stop-order lists carry it (a spot stop, or a futures order with its stop price).</summary>
    private JsonNode KcStop(Order stop)
    {
        var order = (JsonObject)KcOrder(stop);
        order["type"] = AlgoIsLimit(stop) ? "limit" : "market";
        order["stop"] = KcStopSide(stop);
        order["stopPrice"] = D(stop.StopPrice);
        // This is always TP, whatever stopPriceType the order was placed with, whereas KuCoin
        // futures keeps the TP, MP or IP it was given.
        order["stopPriceType"] = "TP";
        if (!_futures)
            order["status"] = "NEW";
        return order;
    }

    private JsonObject KcFuturesAccount()
    {
        var unrealized = _positions.Keys.Sum(Unrealized);
        // positionMargin, orderMargin and frozenFunds are always zero here, and availableBalance
        // leaves out margin in use, whereas KuCoin subtracts the margin held by positions and open
        // orders.
        return new JsonObject
        {
            ["currency"] = "USDT", ["accountEquity"] = _balances["USDT"] + unrealized, ["unrealisedPNL"] = unrealized, ["marginBalance"] = _balances["USDT"],
            ["positionMargin"] = 0m, ["orderMargin"] = 0m, ["frozenFunds"] = 0m, ["availableBalance"] = _balances["USDT"] + Math.Min(0, unrealized),
        };
    }

    private JsonObject KcPosition(string symbol)
    {
        var (amount, entry, leverage) = _positions.GetValueOrDefault(symbol, (0m, 0m, 20));
        // delevPercentage and adl are a fixed 0.2 for any open position, whereas KuCoin ranks each
        // position for auto-deleveraging.
        return new JsonObject
        {
            ["symbol"] = KcName(symbol), ["currentQty"] = Kc(symbol, amount), ["avgEntryPrice"] = entry, ["unrealisedPnl"] = Unrealized(symbol),
            ["markPrice"] = _books[symbol].Book.LastPrice, ["delevPercentage"] = amount == 0 ? 0 : 0.2, ["adl"] = amount == 0 ? "0" : "0.2",
            ["leverage"] = leverage == 0 ? 20 : leverage, ["realLeverage"] = leverage == 0 ? 20 : leverage, ["marginMode"] = "CROSS", ["crossMode"] = true,
            ["isOpen"] = amount != 0, ["settleCurrency"] = "USDT",
        };
    }

    private static JsonObject KcMessage(string topic, string subject, JsonNode data, bool isPrivate = false)
    {
        var message = new JsonObject { ["type"] = "message", ["topic"] = topic, ["subject"] = subject, ["data"] = data };
        if (isPrivate)
            message["channelType"] = "private";
        return message;
    }

    /// <summary>Every 100 ms: the changed levels (each with its sequence), the new trades and, each second, the tickers and funding, to the market sockets.</summary>
    public void KucoinTick()
    {
        var second = ++_kcTicks % 10 == 0;
        lock (Sync)
            foreach (var (book, _, _) in _books.Values)
            {
                var symbol = book.Symbol;
                var name = KcName(symbol);
                var seen = KcSeen(symbol);
                var (bids, asks) = (book.Levels(true, 1000).ToDictionary(x => x.Price, x => x.Quantity), book.Levels(false, 1000).ToDictionary(x => x.Price, x => x.Quantity));
                IEnumerable<(decimal Price, decimal Quantity)> Changes(Dictionary<decimal, decimal> before, Dictionary<decimal, decimal> now) => before.Keys.Union(now.Keys)
                    .Where(p => before.GetValueOrDefault(p) != now.GetValueOrDefault(p)).Select(p => (p, now.GetValueOrDefault(p)));
                var (bidChanges, askChanges) = (Changes(seen.Bids, bids).ToList(), Changes(seen.Asks, asks).ToList());
                var seq = seen.Seq;
                if (_futures)
                    foreach (var (price, quantity, side) in bidChanges.Select(c => (c.Price, c.Quantity, "buy")).Concat(askChanges.Select(c => (c.Price, c.Quantity, "sell"))))
                        KcBroadcast("/contractMarket/level2:" + name, "level2",
                            new JsonObject { ["sequence"] = ++seq, ["change"] = $"{D(price)},{side},{Kc(symbol, quantity)}", ["timestamp"] = Clock.Now });
                else if (bidChanges.Count + askChanges.Count > 0)
                {
                    var first = seq + 1;
                    JsonArray Levels(List<(decimal Price, decimal Quantity)> changes) =>
                        new(changes.Select(c => (JsonNode)new JsonArray(D(c.Price), D(c.Quantity), (++seq).ToString(CultureInfo.InvariantCulture))).ToArray());
                    var changed = new JsonObject { ["asks"] = Levels(askChanges), ["bids"] = Levels(bidChanges) };
                    KcBroadcast("/market/level2:" + name, "trade.l2update",
                        new JsonObject { ["changes"] = changed, ["sequenceEnd"] = seq, ["sequenceStart"] = first, ["symbol"] = name, ["time"] = Clock.Now });
                }

                foreach (var trade in book.Trades.Where(t => t.Id > seen.LastTrade))
                    KcBroadcast((_futures ? "/contractMarket/execution:" : "/market/match:") + name, _futures ? "match" : "trade.l3match", KcTrade(symbol, trade, true));
                _kcSeen[symbol] = (bids, asks, book.Trades.Count > 0 ? book.Trades[^1].Id : 0, seq);
                if (!second)
                    continue;
                var day = book.Trades.Where(t => t.Time >= Clock.Now - 86_400_000).ToList();
                var open = day.Count > 0 ? day[0].Price : book.LastPrice;
                if (_futures)
                {
                    KcBroadcast("/contractMarket/snapshot:" + name, "snapshot.24h", new JsonObject
                    {
                        ["symbol"] = name, ["lastPrice"] = book.LastPrice, ["price24HoursBefore"] = open, ["priceChgPct"] = open == 0 ? 0 : Math.Round((book.LastPrice - open) / open, 4),
                        ["turnover"] = day.Sum(t => t.Quantity * t.Price), ["volume"] = day.Sum(t => t.Quantity), ["ts"] = Clock.Now * 1_000_000,
                    });
                    // The mark and index prices are both the last trade price in this stub,
                    // whereas KuCoin derives them from its index.
                    KcBroadcast("/contract/instrument:" + name, "mark.index.price", new JsonObject { ["markPrice"] = book.LastPrice, ["indexPrice"] = book.LastPrice, ["granularity"] = 1000, ["timestamp"] = Clock.Now });
                    // The funding rate is a fixed 0.0001, whereas KuCoin sends the current rate.
                    KcBroadcast("/contract/instrument:" + name, "funding.rate", new JsonObject { ["fundingRate"] = 0.0001m, ["granularity"] = 28_800_000, ["timestamp"] = Clock.Now });
                }
                else
                    KcBroadcast("/market/snapshot:" + name, "trade.snapshot", new JsonObject
                    {
                        ["sequence"] = seq.ToString(CultureInfo.InvariantCulture), ["data"] = new JsonObject
                        {
                            ["symbol"] = name, ["lastTradedPrice"] = book.LastPrice, ["buy"] = book.BestBid ?? 0, ["sell"] = book.BestAsk ?? 0, ["datetime"] = Clock.Now,
                            ["marketChange24h"] = new JsonObject
                            {
                                ["changeRate"] = open == 0 ? 0 : Math.Round((book.LastPrice - open) / open, 4), ["open"] = open, ["high"] = day.Count > 0 ? day.Max(t => t.Price) : open,
                                ["low"] = day.Count > 0 ? day.Min(t => t.Price) : open, ["vol"] = day.Sum(t => t.Quantity), ["volValue"] = day.Sum(t => t.Quantity * t.Price),
                            },
                        },
                    });
            }
    }

    private void KcBroadcast(string topic, string subject, JsonNode data)
    {
        foreach (var (client, topics) in _kcClients)
            if (topics.Contains(topic))
                client.Send(KcMessage(topic, subject, data.DeepClone()));
    }

    /// <summary>
    /// A socket opened with a bullet token: after the welcome, its public topics (each symbol of a
    /// comma list to the market it belongs to) and, with a bullet-private token, the private topics,
    /// which hear of both markets' account changes; pings are answered.
    /// </summary>
    public static async Task KucoinSocketAsync(HttpContext context, Market spot, Market futures)
    {
        if (!spot._kcTokens.TryGetValue(context.Request.Query["token"].ToString(), out var isPrivate))
        {
            context.Response.StatusCode = 401;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var client = new Client(socket, false);
        var privateTopics = new ConcurrentDictionary<string, byte>();
        var markets = new[] { spot, futures };
        Action<Order, Fill?>[] handlers = markets.Select(m => (Action<Order, Fill?>)((order, fill) => m.KcUserUpdate(client, privateTopics, order, fill))).ToArray();
        Action<Order, string?>[] stopHandlers = markets.Select(m => (Action<Order, string?>)((stop, _) => m.KcStopUpdate(client, privateTopics, stop))).ToArray();
        var sending = client.RunAsync(context.RequestAborted);
        client.Send(new JsonObject { ["id"] = context.Request.Query["connectId"].ToString(), ["type"] = "welcome" });
        try
        {
            var buffer = new byte[64 * 1024];
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, context.RequestAborted).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
                if (JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count)) is not JsonObject request)
                    continue;
                var id = request["id"]?.ToString();
                var type = request["type"]?.ToString();
                if (type == "ping")
                {
                    client.Send(new JsonObject { ["id"] = id, ["type"] = "pong", ["timestamp"] = Clock.Now * 1000 });
                    continue;
                }

                var topic = request["topic"]?.ToString() ?? string.Empty;
                if (type is not ("subscribe" or "unsubscribe") || topic.Length == 0)
                {
                    client.Send(new JsonObject { ["id"] = id, ["type"] = "error", ["code"] = 400, ["data"] = "Unsupported request" });
                    continue;
                }

                var colon = topic.IndexOf(':', StringComparison.Ordinal);
                if (colon < 0)
                {
                    if (!isPrivate)
                    {
                        client.Send(new JsonObject { ["id"] = id, ["type"] = "error", ["code"] = 401, ["data"] = "token is not valid" });
                        continue;
                    }

                    if (type == "subscribe" && privateTopics.IsEmpty)
                        for (var i = 0; i < markets.Length; i++)
                        {
                            markets[i].AccountChanged += handlers[i];
                            markets[i].AlgoChanged += stopHandlers[i];
                        }

                    _ = type == "subscribe" ? privateTopics.TryAdd(topic, 0) : privateTopics.TryRemove(topic, out _);
                }
                else
                    foreach (var name in topic[(colon + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var market = KcOf(name, spot, futures).Market;
                        lock (market.Sync)
                        {
                            var topics = market._kcClients.GetOrAdd(client, _ => []);
                            _ = type == "subscribe" ? topics.Add(topic[..colon] + ":" + name) : topics.Remove(topic[..colon] + ":" + name);
                        }
                    }

                if (request["response"]?.ToString() == "true")
                    client.Send(new JsonObject { ["id"] = id, ["type"] = "ack" });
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

        foreach (var market in markets)
            market._kcClients.TryRemove(client, out _);
        client.Complete();
        await sending.ConfigureAwait(false);
    }

    /// <summary>A stop order's change (open, triggered, cancel) to a private socket's stop-order topic; runs under this market's lock.</summary>
    private void KcStopUpdate(Client client, ConcurrentDictionary<string, byte> topics, Order stop)
    {
        var topic = _futures ? "/contractMarket/advancedOrders" : "/spotMarket/advancedOrders";
        var type = stop.Status switch { "NEW" => "open", "TRIGGERED" => "triggered", "CANCELED" or "EXPIRED" => "cancel", _ => null };
        if (type is null || !topics.ContainsKey(topic))
            return;
        client.Send(KcMessage(topic, "stopOrder", new JsonObject
        {
            ["symbol"] = KcName(stop.Symbol), ["side"] = stop.Buy ? "buy" : "sell", ["orderId"] = KcId(stop), ["type"] = type, ["orderType"] = "stop",
            ["size"] = _futures ? Kc(stop.Symbol, stop.Quantity) : D(stop.Quantity), ["orderPrice"] = D(stop.Price), ["stopPrice"] = D(stop.StopPrice),
            ["stop"] = KcStopSide(stop), ["stopPriceType"] = "TP", ["createdAt"] = stop.Time, ["ts"] = Clock.Now * 1_000_000,
        }, true));
    }

    /// <summary>An account order change (and on a fill the position and balances) to a private socket's subscribed topics; runs under this market's lock.</summary>
    private void KcUserUpdate(Client client, ConcurrentDictionary<string, byte> topics, Order order, Fill? fill)
    {
        var ordersTopic = _futures ? "/contractMarket/tradeOrders" : "/spotMarket/tradeOrdersV2";
        if (topics.ContainsKey(ordersTopic))
        {
            string[] types = fill is not null ? order.Status == "FILLED" ? ["match", "filled"] : ["match"]
                : order.Status switch { "NEW" => [order.Type == "MARKET" ? "received" : "open"], "CANCELED" or "EXPIRED" => ["canceled"], _ => [] };
            foreach (var type in types)
            {
                string Size(decimal quantity) => _futures ? Kc(order.Symbol, quantity).ToString(CultureInfo.InvariantCulture) : D(quantity);
                var data = new JsonObject
                {
                    ["symbol"] = KcName(order.Symbol), ["orderType"] = order.Type.ToLowerInvariant(), ["side"] = order.Buy ? "buy" : "sell", ["type"] = type,
                    ["status"] = type switch { "received" => "new", "open" => "open", "match" => "match", _ => "done" }, ["orderId"] = KcId(order), ["clientOid"] = order.ClientId,
                    ["orderTime"] = _futures ? order.Time * 1_000_000 : order.Time, ["price"] = D(order.Price), ["filledSize"] = Size(order.Filled),
                    ["remainSize"] = Size(order.Remaining), ["ts"] = Clock.Now * 1_000_000, [_futures ? "size" : "originSize"] = Size(order.Quantity),
                };
                if (type == "match")
                {
                    data["matchSize"] = Size(fill!.Quantity);
                    data["matchPrice"] = D(fill.Price);
                    data["tradeId"] = _accountFills.Count.ToString(CultureInfo.InvariantCulture);
                    data["liquidity"] = fill.Maker == order ? "maker" : "taker";
                }

                if (_futures)
                {
                    data["tradeType"] = "trade";
                    data["marginMode"] = "CROSS";
                }

                client.Send(KcMessage(ordersTopic, "orderChange", data, true));
            }
        }

        if (_futures)
        {
            if (fill is not null && topics.ContainsKey("/contract/positionAll"))
                client.Send(KcMessage("/contract/positionAll", "position.change", KcPosition(order.Symbol), true));
            if (fill is not null && topics.ContainsKey("/contractAccount/wallet"))
            {
                var unrealized = _positions.Keys.Sum(Unrealized);
                client.Send(KcMessage("/contractAccount/wallet", "walletBalance.change", new JsonObject
                {
                    ["currency"] = "USDT", ["walletBalance"] = D(_balances["USDT"]), ["availableBalance"] = D(_balances["USDT"] + Math.Min(0, unrealized)),
                    ["holdBalance"] = "0", ["isolatedPosMargin"] = "0", ["crossPosMargin"] = "0", ["timestamp"] = Clock.Now.ToString(CultureInfo.InvariantCulture),
                }, true));
            }
        }
        else if (topics.ContainsKey("/account/balance"))
            foreach (var asset in new[] { _books[order.Symbol].Base, "USDT" })
            {
                var balance = KcBalance(asset, "total", "hold");
                balance["relationEvent"] = fill is null ? "trade.hold" : "trade.setted";
                balance["time"] = Clock.Now.ToString(CultureInfo.InvariantCulture);
                client.Send(KcMessage("/account/balance", "account.balance", balance, true));
            }
    }
}

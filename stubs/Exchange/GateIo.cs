// Stand-in for Gate.io's v4 servers (spot under /api/v4/spot, USDT-settled futures under
// /api/v4/futures/usdt; the BTC settlement lists nothing), served on its own port (--gateio-url) over
// the stand-in exchange's books, house participant, matching and account (ExchangeApp.cs): server
// time, currency pairs and contracts (one contract is one step of the book), trades, candles; the
// spot socket (/ws/v4/) and the futures sockets (/v4/ws/usdt, /v4/ws/btc): ping, order book (a full
// book first, then numbered updates), trades and tickers; with the key pair it was started with
// (KEY, Timestamp and SIGN, hex HMAC-SHA512 as the connector signs; any other key refused):
// balances, accounts, positions, leverage, risk tiers and fees, open orders, own trades, orders placed,
// amended and cancelled (one, a batch, a contract's), price orders (held, triggered, listed and cancelled
// by the conditional orders' core, AlgoOrders.cs), and the private channels on the same sockets, each
// subscription signed (channel=..&event=..&time=..): orders, own trades, balances, positions and price orders.
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal static class GateIo
{
    public static void Map(WebApplication app, string url, Market spot, Market futures) => ExchangeApp.MapDialect(app, url,
        (context, path) => Market.GateIoSocketAsync(context, spot, futures, path.StartsWith("/v4/ws/usdt", StringComparison.Ordinal) ? futures
            : path.StartsWith("/ws/v4", StringComparison.Ordinal) ? spot : null),
        (context, path, body) => (path.StartsWith("/api/v4/futures/", StringComparison.Ordinal) ? futures : spot).GateIoRest(context.Request, path, body),
        () => { spot.GateIoTick(); futures.GateIoTick(); });
}

internal sealed partial class Market
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Client, byte> _gateClients = new();
    private readonly Dictionary<string, (Dictionary<decimal, decimal> Bids, Dictionary<decimal, decimal> Asks, long LastTrade, long Seq)> _gateSeen = [];
    private decimal _gateBalance = 100_000m;
    private int _gateTicks;

    private static string GateName(string symbol) => symbol[..^4] + "_" + symbol[^4..];

    private static (int, JsonNode) GateError(int status, string label, string message) => (status, new JsonObject { ["label"] = label, ["message"] = message });

    /// <summary>Contracts of a futures quantity (one contract is one step of the book); spot keeps base units.</summary>
    private decimal Size(string symbol, decimal quantity) => _futures ? quantity / _books[symbol].Book.Step : quantity;

    /// <summary>Futures order ids are told apart from spot ones (each market counts from 1), as the exchange's ids never meet.</summary>
    private long GateId(Order order) => order.Id + (_futures ? 1_000_000_000 : 0);

    private Order? GateFind(string? id, string? clientId) =>
        Find(long.TryParse(id, out var n) ? (n - (_futures ? 1_000_000_000 : 0)).ToString(CultureInfo.InvariantCulture) : null, clientId);

    private string HmacSha512(string text) => Convert.ToHexStringLower(HMACSHA512.HashData(Encoding.UTF8.GetBytes(_options.SecretKey), Encoding.UTF8.GetBytes(text)));

    public (int, JsonNode) GateIoRest(HttpRequest request, string path, string body)
    {
        var query = request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        var settle = _futures ? path.Split('/')[4] : "spot";
        var name = _futures ? path[("/api/v4/futures/" + settle).Length..] : path.Replace("/api/v4/spot", "", StringComparison.Ordinal);
        var pair = (query.GetValueOrDefault("currency_pair") ?? query.GetValueOrDefault("contract") ?? query.GetValueOrDefault("market"))?.Replace("_", "", StringComparison.Ordinal);
        var book = pair is not null && _books.TryGetValue(pair, out var entry) ? entry.Book : null;
        // Only USDT-settled contracts are listed: the BTC settlement holds nothing.
        var empty = _futures && settle != "usdt";
        lock (Sync)
        {
            switch (request.Method, name)
            {
                case ("GET", "/time"): return (200, new JsonObject { ["server_time"] = Clock.Now });
                case ("GET", "/currency_pairs"):
                    return (200, new JsonArray(_books.Values.Select(b => (JsonNode)new JsonObject
                    {
                        ["id"] = GateName(b.Book.Symbol), ["base"] = b.Base, ["quote"] = "USDT", ["fee"] = "0.2", ["min_base_amount"] = D(b.Book.Step), ["min_quote_amount"] = "3",
                        ["max_base_amount"] = "1000", ["amount_precision"] = b.Book.Step.Scale, ["precision"] = b.Book.Tick.Scale, ["trade_status"] = "tradable", ["sell_start"] = 0, ["buy_start"] = 0,
                    }).ToArray()));
                case ("GET", "/contracts"):
                    return (200, new JsonArray(empty ? [] : _books.Values.Select(b => (JsonNode)new JsonObject
                    {
                        // The funding rate is fixed at "0.0001" and the mark price is the book's
                        // last trade. On Gate.io the funding rate changes from one interval to the
                        // next, and the mark price follows the index.
                        ["name"] = GateName(b.Book.Symbol), ["type"] = "direct", ["quanto_multiplier"] = D(b.Book.Step), ["order_price_round"] = D(b.Book.Tick), ["order_size_min"] = "1",
                        ["order_size_max"] = "1000000", ["status"] = "trading", ["leverage_min"] = "1", ["leverage_max"] = "125", ["enable_decimal"] = false, ["funding_interval"] = 28_800,
                        ["mark_price"] = D(b.Book.LastPrice), ["funding_rate"] = "0.0001", ["in_delisting"] = false,
                    }).ToArray()));
                case ("GET", "/trades" or "/candlesticks") when book is null:
                    return GateError(400, "INVALID_CURRENCY_PAIR", "Invalid currency pair");
                case ("GET", "/trades"):
                    // Only limit is honoured here; Gate.io also pages the public trades by
                    // last_id, page, from and to.
                    return (200, new JsonArray(book!.Trades.TakeLast(int.TryParse(query.GetValueOrDefault("limit"), out var n) ? n : 100).Reverse().Select(t => GateIoTrade(book.Symbol, t)).ToArray()));
                case ("GET", "/candlesticks"):
                    var from = long.TryParse(query.GetValueOrDefault("from"), out var f) ? f * 1000 : 0;
                    var to = long.TryParse(query.GetValueOrDefault("to"), out var t2) ? t2 * 1000 + 999 : long.MaxValue;
                    var interval = query.GetValueOrDefault("interval") ?? "1m";
                    var klines = Klines(book!, new Dictionary<string, string>
                    {
                        ["interval"] = interval, ["limit"] = query.GetValueOrDefault("limit") ?? "1000",
                        ["startTime"] = from.ToString(CultureInfo.InvariantCulture), ["endTime"] = to.ToString(CultureInfo.InvariantCulture),
                    }).AsArray();
                    string Field(JsonNode k, int i) => k[i]!.ToString();
                    return (200, new JsonArray(klines.Select(k => (JsonNode)(_futures
                        ? new JsonObject
                        {
                            ["t"] = (long)k![0]! / 1000, ["v"] = (long)Size(book!.Symbol, decimal.Parse(Field(k, 5), CultureInfo.InvariantCulture)),
                            ["o"] = Field(k, 1), ["h"] = Field(k, 2), ["l"] = Field(k, 3), ["c"] = Field(k, 4), ["sum"] = Field(k, 7),
                        }
                        : new JsonArray(((long)k![0]! / 1000).ToString(CultureInfo.InvariantCulture), Field(k, 7), Field(k, 4), Field(k, 2), Field(k, 3), Field(k, 1), Field(k, 5),
                            (long)k[6]! < Clock.Now ? "true" : "false"))).ToArray()));
            }

            if (request.Headers["KEY"] != _options.ApiKey)
                return GateError(401, "INVALID_KEY", "Invalid key provided");
            if (!long.TryParse(request.Headers["Timestamp"], out var timestamp) || Math.Abs(timestamp - Clock.Now / 1000) > 60)
                return GateError(401, "REQUEST_EXPIRED", "Request timestamp expired");
            var signed = $"{request.Method}\n{path}\n{Uri.UnescapeDataString(request.QueryString.Value?.TrimStart('?') ?? string.Empty)}\n{Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(body)))}\n{timestamp}";
            if (request.Headers["SIGN"] != HmacSha512(signed))
                return GateError(401, "INVALID_SIGNATURE", "Signature mismatch");
            var args = body.Length > 0 ? JsonNode.Parse(body)! : new JsonObject();
            var id = name.Split('/') is [_, "orders", var last] ? last : null;
            switch (request.Method, name)
            {
                case ("GET", "/accounts") when !_futures:
                    return (200, new JsonArray(_balances.Select(b => (JsonNode)new JsonObject { ["currency"] = b.Key, ["available"] = D(b.Value - Locked(b.Key)), ["locked"] = D(Locked(b.Key)) }).ToArray()));
                case ("GET", "/accounts"):
                    return (200, GateIoFuturesAccount(empty));
                case ("GET", "/open_orders"):
                    return (200, new JsonArray(GateIoOpen(null).GroupBy(o => o.Symbol).Select(g => (JsonNode)new JsonObject
                    {
                        ["currency_pair"] = GateName(g.Key), ["total"] = g.Count(), ["orders"] = new JsonArray(g.Select(o => GateIoOrder(o)).ToArray()),
                    }).ToArray()));
                case ("GET", "/orders") when _futures:
                    return (200, new JsonArray(empty ? [] : GateIoOpen(book?.Symbol).Select(o => GateIoOrder(o)).ToArray()));
                case ("POST", "/price_orders"):
                    return GateIoPlaceTrigger(args);
                case ("GET", "/price_orders"):
                    // Listed a page at a time (offset, limit), as the connector pages through them.
                    return (200, new JsonArray(empty ? [] : OpenAlgos(book?.Symbol).Skip(int.TryParse(query.GetValueOrDefault("offset"), out var skip) ? skip : 0)
                        .Take(int.TryParse(query.GetValueOrDefault("limit"), out var take) ? take : 100).Select(GateIoTrigger).ToArray()));
                case ("DELETE", "/price_orders"):
                    return (200, new JsonArray(empty ? [] : CancelAlgos(book?.Symbol).Select(GateIoTrigger).ToArray()));
                case ("DELETE", _) when name.Split('/') is [_, "price_orders", var triggerId]:
                    return GateFindTrigger(triggerId) is { } trigger && CancelAlgo(trigger) ? (200, GateIoTrigger(trigger)) : GateError(404, "AUTO_ORDER_NOT_FOUND", "Auto order not found");
                case ("GET", "/positions"):
                    return (200, new JsonArray(empty ? [] : _positions.Where(p => p.Value.Amount != 0).Select(p => GateIoPosition(p.Key)).ToArray()));
                case ("GET", "/risk_limit_tiers"):
                    return (200, new JsonArray(empty ? [] : _books.Keys.Where(s => book is null || s == book.Symbol).Select(s => (JsonNode)new JsonObject
                    {
                        // Each contract gets one tier with fixed rates here, where Gate.io lists
                        // several risk limit tiers per contract.
                        ["tier"] = 1, ["contract"] = GateName(s), ["risk_limit"] = "1000000", ["initial_rate"] = "0.008", ["maintenance_rate"] = "0.004", ["leverage_max"] = "125",
                    }).ToArray()));
                case ("GET", "/fee"):
                    // Every contract's maker and taker fee is "0" here, and orders and own trades
                    // carry a fee of "0" as well. Gate.io charges fees by the account's tier.
                    return (200, new JsonObject(empty ? [] : _books.Keys.Select(s => KeyValuePair.Create(GateName(s), (JsonNode?)new JsonObject { ["taker_fee"] = "0", ["maker_fee"] = "0" }))));
                // Always the latest 100 own trades (of the pair, if one is named); limit, page,
                // from, to and order_id are ignored here, while Gate.io honours them.
                case ("GET", "/my_trades"):
                    return (200, new JsonArray(_accountFills.Where(x => book is null || x.Order.Symbol == book.Symbol).TakeLast(100).Reverse()
                        .Select(x => GateIoUserTrade(x.Id, x.Order, x.Fill, x.Time, false)).ToArray()));
                case ("POST", _) when name.StartsWith("/positions/", StringComparison.Ordinal) && name.EndsWith("/leverage", StringComparison.Ordinal):
                    var contract = name.Split('/')[2].Replace("_", "", StringComparison.Ordinal);
                    if (!_books.ContainsKey(contract))
                        return GateError(400, "CONTRACT_NOT_FOUND", "Contract not found");
                    // The leverage is stored as given, with no check against leverage_min or
                    // leverage_max, unlike Gate.io, which refuses a leverage outside the
                    // contract's range. A leverage of 0 is kept here but shown as 20, where
                    // Gate.io takes 0 to mean cross margin.
                    var leverage = (int)decimal.Parse(query.GetValueOrDefault("leverage") ?? "20", CultureInfo.InvariantCulture);
                    _positions[contract] = _positions.GetValueOrDefault(contract) with { Leverage = leverage };
                    return (200, GateIoPosition(contract));
                case ("POST", "/orders"):
                    return GateIoPlace(args, null);
                case ("PUT", _) when id is not null:
                    // An amendment keeps the order's id: the old one is taken off the book and placed anew at the new price and size.
                    if (GateFind(id, null) is not { } amended || !Cancel(amended))
                        return GateError(404, "ORDER_NOT_FOUND", "Order not found");
                    var price = args["price"]?.ToString() ?? D(amended.Price);
                    var size = args["size"]?.ToString() is { } s ? D(decimal.Parse(s, CultureInfo.InvariantCulture) * _books[amended.Symbol].Book.Step)
                        : args["amount"]?.ToString() ?? D(amended.Quantity);
                    return GateIoPlace(new JsonObject
                    {
                        ["currency_pair"] = amended.Symbol, ["side"] = amended.Buy ? "buy" : "sell", ["text"] = args["amend_text"]?.ToString() ?? amended.ClientId, ["price"] = price,
                        ["amount"] = size, ["time_in_force"] = "gtc",
                    }, amended.Id, true);
                case ("POST", "/amend_batch_orders"):
                    return (200, new JsonArray((args as JsonArray ?? []).Select(x =>
                    {
                        if (GateFind(x!["order_id"]?.ToString(), null) is not { } old || !Cancel(old))
                            return (JsonNode)new JsonObject { ["succeeded"] = false, ["label"] = "ORDER_NOT_FOUND", ["message"] = "Order not found", ["id"] = x!["order_id"]?.ToString() };
                        var (status, placed) = GateIoPlace(new JsonObject
                        {
                            ["currency_pair"] = old.Symbol, ["side"] = old.Buy ? "buy" : "sell", ["text"] = x["amend_text"]?.ToString() ?? old.ClientId,
                            ["price"] = x["price"]?.ToString() ?? D(old.Price), ["amount"] = x["amount"]?.ToString() ?? D(old.Quantity), ["time_in_force"] = "gtc",
                        }, old.Id, true);
                        placed["succeeded"] = status == 200;
                        return placed;
                    }).ToArray()));
                case ("DELETE", _) when id is not null:
                    return GateFind(id, null) is { } order && Cancel(order) ? (200, GateIoOrder(order)) : GateError(404, "ORDER_NOT_FOUND", "Order not found");
                case ("DELETE", "/orders"):
                    return (200, new JsonArray(_orders.Values.Where(o => (book is null || o.Symbol == book.Symbol) && Cancel(o)).ToList().Select(o => GateIoOrder(o)).ToArray()));
                case ("POST", "/cancel_batch_orders"):
                    return (200, new JsonArray((args as JsonArray ?? []).Select(x => GateFind(x!["id"]?.ToString(), x["id"]?.ToString()) is { } o && Cancel(o)
                        ? (JsonNode)new JsonObject { ["currency_pair"] = GateName(o.Symbol), ["id"] = GateId(o).ToString(CultureInfo.InvariantCulture), ["text"] = o.ClientId, ["succeeded"] = true }
                        : new JsonObject { ["currency_pair"] = x!["currency_pair"]?.ToString(), ["id"] = x["id"]?.ToString(), ["succeeded"] = false, ["label"] = "ORDER_NOT_FOUND", ["message"] = "Order not found" }).ToArray()));
                case ("POST", "/batch_cancel_orders"):
                    return (200, new JsonArray((args as JsonArray ?? []).Select(x => GateFind(x!.ToString(), null) is { } o && Cancel(o)
                        ? (JsonNode)new JsonObject { ["id"] = GateId(o).ToString(CultureInfo.InvariantCulture), ["succeeded"] = true }
                        : new JsonObject { ["id"] = x!.ToString(), ["succeeded"] = false, ["message"] = "ORDER_NOT_FOUND" }).ToArray()));
            }

            return GateError(404, "NOT_FOUND", $"{request.Method} {path} is not served by the stand-in exchange.");
        }
    }

    /// <summary>Places a spot order (amount in base units; a market buy's in USDT) or a futures one (size in contracts, negative to sell; price 0 for market).</summary>
    private (int, JsonNode) GateIoPlace(JsonNode args, long? orderId, bool baseUnits = false)
    {
        var symbol = (args["currency_pair"] ?? args["contract"])?.ToString().Replace("_", "", StringComparison.Ordinal);
        if (symbol is null || !_books.TryGetValue(symbol, out var entry))
            return GateError(400, "INVALID_CURRENCY_PAIR", "Invalid currency pair");
        var book = entry.Book;
        decimal.TryParse(args["price"]?.ToString(), CultureInfo.InvariantCulture, out var price);
        bool buy;
        decimal quantity;
        string type;
        if (_futures && !baseUnits)
        {
            decimal.TryParse(args["size"]?.ToString(), CultureInfo.InvariantCulture, out var size);
            (buy, quantity, type) = (size > 0, Math.Abs(size) * book.Step, price == 0 ? "MARKET" : "LIMIT");
        }
        else
        {
            decimal.TryParse(args["amount"]?.ToString(), CultureInfo.InvariantCulture, out quantity);
            buy = args["side"]?.ToString() == "buy";
            type = args["type"]?.ToString() == "market" ? "MARKET" : "LIMIT";
            // A spot market buy names what it spends in USDT.
            if (type == "MARKET" && buy && !_futures)
                quantity = book.BestAsk is { } ask ? Math.Floor(quantity / ask / book.Step) * book.Step : 0;
        }

        var timeInForce = (args["tif"] ?? args["time_in_force"])?.ToString() switch { "ioc" => "IOC", "fok" => "FOK", "poc" => "GTX", _ => type == "MARKET" ? "IOC" : "GTC" };
        var (status, reply) = PlaceOrder(book, new Dictionary<string, string>
        {
            ["side"] = buy ? "BUY" : "SELL", ["type"] = type, ["timeInForce"] = timeInForce, ["quantity"] = D(quantity), ["price"] = D(price),
            ["newClientOrderId"] = args["text"]?.ToString() ?? "", ["reduceOnly"] = args["reduce_only"]?.ToString() ?? "false",
        }, orderId);
        if (status != 200)
            return reply["code"]?.GetValue<int>() == -2010 ? GateError(400, "BALANCE_NOT_ENOUGH", "Not enough balance") : GateError(400, "INVALID_PARAM_VALUE", reply["msg"]?.ToString() ?? "");
        return (201, GateIoOrder(_orders[(long)reply["orderId"]!]));
    }

    private Order? GateFindTrigger(string id) =>
        long.TryParse(id, out var n) ? FindAlgo((n - (_futures ? 1_000_000_000 : 0)).ToString(CultureInfo.InvariantCulture), null) : null;

    /// <summary>
    /// A price (trigger) order: spot's put (amount in base units) fires by its rule (">=": once the price rises to
    /// the trigger), futures' initial (size in contracts, negative to sell; close for the whole position, its side
    /// by the rule: 1, ">=", buys) by rule 1 or 2; price 0 goes to the book at market (AlgoOrders.cs).
    /// </summary>
    private (int, JsonNode) GateIoPlaceTrigger(JsonNode args)
    {
        var put = args[_futures ? "initial" : "put"];
        var symbol = (_futures ? put?["contract"] : args["market"])?.ToString().Replace("_", "", StringComparison.Ordinal);
        if (symbol is null || !_books.TryGetValue(symbol, out var entry))
            return GateError(400, "INVALID_CURRENCY_PAIR", "Invalid currency pair");
        var book = entry.Book;
        decimal.TryParse(args["trigger"]?["price"]?.ToString(), CultureInfo.InvariantCulture, out var trigger);
        decimal.TryParse(put?["price"]?.ToString(), CultureInfo.InvariantCulture, out var price);
        decimal.TryParse((put?["size"] ?? put?["amount"])?.ToString(), CultureInfo.InvariantCulture, out var size);
        var rises = args["trigger"]?["rule"]?.ToString() is ">=" or "1";
        var close = _futures && put?["close"]?.ToString() == "true";
        var buy = _futures ? size == 0 ? rises : size > 0 : put?["side"]?.ToString() == "buy";
        var limit = _futures ? price > 0 : put?["type"]?.ToString() == "limit";
        var order = new Order
        {
            Id = Interlocked.Increment(ref _nextOrderId), ClientId = put?["text"]?.ToString() ?? string.Empty, Symbol = symbol, Buy = buy, Type = AlgoType(buy, rises, limit),
            TimeInForce = limit ? "GTC" : "IOC", Price = limit ? price : 0, Quantity = close ? 0 : _futures ? Math.Abs(size) * book.Step : size, StopPrice = trigger,
            ClosePosition = close, ReduceOnly = put?["reduce_only"]?.ToString() == "true", IsAccount = true,
        };
        return PlaceAlgo(book, order) switch
        {
            null => (201, new JsonObject { ["id"] = GateId(order) }),
            AlgoRefusal.WouldTrigger => GateError(400, "INVALID_PARAM_VALUE", "Trigger price would trigger immediately"),
            _ => GateError(400, "INVALID_PARAM_VALUE", "Invalid trigger price or size"),
        };
    }

    private static string GateTriggerFinish(Order o) => o.Status switch { "NEW" => "", "TRIGGERED" or "FINISHED" => "succeeded", "EXPIRED" => "expired", _ => "cancelled" };

    /// <summary>A price order as the REST replies carry it (spot: market, trigger, put; futures: initial, trigger), times in seconds.</summary>
    private JsonNode GateIoTrigger(Order o)
    {
        var rises = AlgoRises(o);
        var open = o.Status == "NEW";
        if (_futures)
            return new JsonObject
            {
                ["id"] = GateId(o), ["user"] = 1, ["create_time"] = o.Time / 1000, ["finish_time"] = open ? null : o.UpdateTime / 1000, ["status"] = open ? "open" : "finished",
                ["finish_as"] = GateTriggerFinish(o), ["reason"] = "",
                ["initial"] = new JsonObject
                {
                    ["contract"] = GateName(o.Symbol), ["size"] = (long)Size(o.Symbol, o.Buy ? o.Quantity : -o.Quantity), ["price"] = D(o.Price),
                    ["tif"] = AlgoIsLimit(o) ? "gtc" : "ioc", ["text"] = o.ClientId, ["close"] = o.ClosePosition, ["is_close"] = o.ClosePosition, ["reduce_only"] = o.ReduceOnly,
                },
                ["trigger"] = new JsonObject { ["strategy_type"] = 0, ["price_type"] = 0, ["price"] = D(o.StopPrice), ["rule"] = rises ? 1 : 2, ["expiration"] = 0 },
            };
        return new JsonObject
        {
            ["id"] = GateId(o), ["user"] = 1, ["market"] = GateName(o.Symbol), ["ctime"] = o.Time / 1000, ["ftime"] = open ? 0 : o.UpdateTime / 1000,
            ["status"] = GateTriggerReason(o), ["reason"] = GateTriggerReason(o),
            ["trigger"] = new JsonObject { ["price"] = D(o.StopPrice), ["rule"] = rises ? ">=" : "<=", ["expiration"] = 0 },
            ["put"] = new JsonObject
            {
                ["type"] = AlgoIsLimit(o) ? "limit" : "market", ["side"] = o.Buy ? "buy" : "sell", ["price"] = D(o.Price), ["amount"] = D(o.Quantity), ["account"] = "normal",
                ["time_in_force"] = AlgoIsLimit(o) ? "gtc" : "ioc", ["text"] = o.ClientId,
            },
        };
    }

    private static string GateTriggerReason(Order o) => o.Status switch { "NEW" => "open", "TRIGGERED" or "FINISHED" => "finish", "EXPIRED" => "failed", _ => "canceled" };

    /// <summary>A price order's change (placed, fired, cancelled) to a socket's spot.priceorders (one object) or futures.autoorders (an array) channel.</summary>
    private void GateIoTriggerUpdate(Client client, Order o)
    {
        if (o.Status == "FINISHED")
            return;
        if (_futures)
        {
            if (client.Streams.Contains("futures.autoorders"))
                client.Send(GateFrame("futures.autoorders", "update", new JsonArray(GateIoTrigger(o))));
            return;
        }

        if (client.Streams.Contains("spot.priceorders"))
            client.Send(GateFrame("spot.priceorders", "update", new JsonObject
            {
                ["id"] = GateId(o).ToString(CultureInfo.InvariantCulture), ["market"] = GateName(o.Symbol), ["ctime"] = (o.Time / 1000).ToString(CultureInfo.InvariantCulture),
                ["order_type"] = AlgoIsLimit(o) ? "limit" : "market", ["side"] = o.Buy ? "buy" : "sell", ["reason"] = GateTriggerReason(o), ["amount"] = D(o.Quantity),
                ["price"] = D(o.Price), ["trigger_price"] = D(o.StopPrice), ["trigger_rule"] = AlgoRises(o) ? ">=" : "<=",
            }));
    }

    private IEnumerable<Order> GateIoOpen(string? symbol) =>
        _orders.Values.Where(o => o.Status is "NEW" or "PARTIALLY_FILLED" && (symbol is null || o.Symbol == symbol));

    private static string GateFinish(Order o) => o.Status switch
    {
        "NEW" or "PARTIALLY_FILLED" => "open", "FILLED" => "filled", "EXPIRED" when o.Filled > 0 => "ioc", _ => "cancelled",
    };

    /// <summary>An order as the REST replies and the orders channel carry it (spot or futures form).</summary>
    private JsonObject GateIoOrder(Order o, string? spotEvent = null)
    {
        var open = o.Status is "NEW" or "PARTIALLY_FILLED";
        var id = GateId(o).ToString(CultureInfo.InvariantCulture);
        if (_futures)
        {
            var order = new JsonObject
            {
                ["id"] = GateId(o), ["contract"] = GateName(o.Symbol), ["create_time"] = o.Time / 1000.0, ["update_time"] = o.UpdateTime / 1000.0,
                ["size"] = (long)Size(o.Symbol, o.Buy ? o.Quantity : -o.Quantity), ["left"] = (long)Size(o.Symbol, o.Buy ? o.Remaining : -o.Remaining),
                ["price"] = D(o.Type == "MARKET" ? 0 : o.Price), ["fill_price"] = D(o.Filled == 0 ? 0 : o.QuoteFilled / o.Filled), ["tif"] = o.TimeInForce switch { "IOC" => "ioc", "FOK" => "fok", "GTX" => "poc", _ => "gtc" },
                ["iceberg"] = 0, ["is_reduce_only"] = o.ReduceOnly, ["is_close"] = false, ["is_liq"] = false, ["text"] = o.ClientId, ["amend_text"] = "-",
                ["status"] = open ? "open" : "finished", ["mkfr"] = "0", ["tkfr"] = "0", ["refu"] = 0,
            };
            if (!open)
            {
                order["finish_as"] = GateFinish(o);
                order["finish_time"] = o.UpdateTime / 1000.0;
            }

            return order;
        }

        var spot = new JsonObject
        {
            ["id"] = id, ["text"] = o.ClientId, ["amend_text"] = "-", ["currency_pair"] = GateName(o.Symbol), ["type"] = o.Type == "MARKET" ? "market" : "limit", ["account"] = "spot",
            ["side"] = o.Buy ? "buy" : "sell", ["amount"] = D(o.Quantity), ["price"] = D(o.Price), ["left"] = D(o.Remaining), ["filled_amount"] = D(o.Filled),
            ["filled_total"] = D(o.QuoteFilled), ["avg_deal_price"] = D(o.Filled == 0 ? 0 : o.QuoteFilled / o.Filled), ["fee"] = "0", ["fee_currency"] = "USDT",
            ["time_in_force"] = o.TimeInForce switch { "IOC" => "ioc", "FOK" => "fok", "GTX" => "poc", _ => "gtc" }, ["finish_as"] = GateFinish(o),
        };
        if (spotEvent is null)
        {
            spot["status"] = open ? "open" : o.Status == "FILLED" || o.Filled > 0 ? "closed" : "cancelled";
            spot["create_time_ms"] = o.Time;
            spot["update_time_ms"] = o.UpdateTime;
        }
        else
        {
            spot["event"] = spotEvent;
            spot["create_time"] = (o.Time / 1000).ToString(CultureInfo.InvariantCulture);
            spot["create_time_ms"] = o.Time.ToString(CultureInfo.InvariantCulture);
            spot["update_time_ms"] = o.UpdateTime.ToString(CultureInfo.InvariantCulture);
        }

        return spot;
    }

    /// <summary>An own trade, as the REST reply (socket: false) or the usertrades channel carries it.</summary>
    private JsonObject GateIoUserTrade(long id, Order order, Fill fill, long time, bool socket)
    {
        var role = fill.Maker == order ? "maker" : "taker";
        if (_futures)
            return new JsonObject
            {
                ["id"] = socket ? id.ToString(CultureInfo.InvariantCulture) : id, ["contract"] = GateName(order.Symbol), ["create_time"] = time,
                ["order_id"] = GateId(order).ToString(CultureInfo.InvariantCulture), ["size"] = (long)Size(order.Symbol, order.Buy ? fill.Quantity : -fill.Quantity), ["price"] = D(fill.Price),
                ["role"] = role, ["text"] = order.ClientId, ["fee"] = 0, ["point_fee"] = 0,
            };
        return new JsonObject
        {
            ["id"] = id, ["order_id"] = GateId(order).ToString(CultureInfo.InvariantCulture), ["text"] = order.ClientId, ["currency_pair"] = GateName(order.Symbol),
            ["create_time"] = time / 1000, ["create_time_ms"] = time.ToString(CultureInfo.InvariantCulture),
            ["side"] = order.Buy ? "buy" : "sell", ["role"] = role, ["amount"] = D(fill.Quantity), ["price"] = D(fill.Price), ["fee"] = "0", ["fee_currency"] = "USDT", ["point_fee"] = "0", ["gt_fee"] = "0",
        };
    }

    private JsonObject GateIoFuturesAccount(bool empty)
    {
        var unrealized = empty ? 0 : _positions.Keys.Sum(Unrealized);
        var total = empty ? 0 : _balances["USDT"];
        return new JsonObject
        {
            ["currency"] = empty ? "BTC" : "USDT", ["total"] = total, ["available"] = total + Math.Min(0, unrealized), ["unrealised_pnl"] = D(unrealized), ["in_dual_mode"] = false,
            ["position_margin"] = "0", ["order_margin"] = "0",
        };
    }

    private JsonObject GateIoPosition(string symbol)
    {
        var (amount, entry, leverage) = _positions.GetValueOrDefault(symbol, (0m, 0m, 20));
        return new JsonObject
        {
            ["contract"] = GateName(symbol), ["size"] = (long)Size(symbol, amount), ["entry_price"] = D(entry), ["unrealised_pnl"] = Unrealized(symbol), ["adl_ranking"] = 5,
            ["leverage"] = (leverage == 0 ? 20 : leverage).ToString(CultureInfo.InvariantCulture), ["cross_leverage_limit"] = "0", ["leverage_max"] = "125", ["risk_limit"] = "1000000",
            ["mark_price"] = D(_books[symbol].Book.LastPrice), ["mode"] = "single",
        };
    }

    /// <summary>A public trade, as the REST reply (socket: false) or the trades channel carries it; futures sizes are signed contracts (negative: the taker sold).</summary>
    private JsonNode GateIoTrade(string symbol, Trade t) => _futures
        ? new JsonObject
        {
            ["id"] = t.Id, ["create_time"] = t.Time / 1000, ["create_time_ms"] = t.Time, ["contract"] = GateName(symbol),
            ["size"] = (long)Size(symbol, t.BuyerIsMaker ? -t.Quantity : t.Quantity), ["price"] = D(t.Price),
        }
        : new JsonObject
        {
            ["id"] = t.Id, ["create_time"] = t.Time / 1000, ["create_time_ms"] = t.Time.ToString(CultureInfo.InvariantCulture), ["currency_pair"] = GateName(symbol),
            ["side"] = t.BuyerIsMaker ? "sell" : "buy", ["amount"] = D(t.Quantity), ["price"] = D(t.Price),
        };

    private JsonNode GateIoTicker(string symbol)
    {
        var book = _books[symbol].Book;
        var day = book.Trades.Where(t => t.Time >= Clock.Now - 86_400_000).ToList();
        var open = day.Count > 0 ? day[0].Price : book.LastPrice;
        var change = D(open == 0 ? 0 : Math.Round((book.LastPrice - open) / open * 100, 3));
        return _futures
            ? new JsonObject
            {
                ["contract"] = GateName(symbol), ["last"] = D(book.LastPrice), ["change_percentage"] = change, ["volume_24h_quote"] = D(day.Sum(t => t.Quantity * t.Price)),
                ["mark_price"] = D(book.LastPrice), ["index_price"] = D(book.LastPrice), ["funding_rate"] = "0.0001",
            }
            : new JsonObject
            {
                ["currency_pair"] = GateName(symbol), ["last"] = D(book.LastPrice), ["change_percentage"] = change, ["quote_volume"] = D(day.Sum(t => t.Quantity * t.Price)),
                ["base_volume"] = D(day.Sum(t => t.Quantity)), ["highest_bid"] = D(book.BestBid ?? 0), ["lowest_ask"] = D(book.BestAsk ?? 0),
            };
    }

    private JsonObject GateIoBook(string symbol, bool full, long first, long last, IEnumerable<(decimal Price, decimal Quantity)> bids, IEnumerable<(decimal Price, decimal Quantity)> asks)
    {
        JsonArray Side(IEnumerable<(decimal Price, decimal Quantity)> levels) => new(levels.Select(l => (JsonNode)new JsonArray(D(l.Price), D(Size(symbol, l.Quantity)))).ToArray());
        var result = new JsonObject { ["t"] = Clock.Now, ["s"] = $"ob.{GateName(symbol)}.400", ["U"] = first, ["u"] = last, ["b"] = Side(bids), ["a"] = Side(asks) };
        if (full)
            result["full"] = true;
        return result;
    }

    private string GatePrefix => _futures ? "futures." : "spot.";

    /// <summary>Every 100 ms: the changed levels (one update number a tick), the new trades and, each second, the tickers, to the subscribed sockets.</summary>
    public void GateIoTick()
    {
        var second = ++_gateTicks % 10 == 0;
        lock (Sync)
            foreach (var (book, _, _) in _books.Values)
            {
                var (bids, asks) = (book.Levels(true, 400).ToDictionary(x => x.Price, x => x.Quantity), book.Levels(false, 400).ToDictionary(x => x.Price, x => x.Quantity));
                var lastTrade = book.Trades.Count > 0 ? book.Trades[^1].Id : 0;
                if (!_gateSeen.TryGetValue(book.Symbol, out var seen))
                {
                    _gateSeen[book.Symbol] = (bids, asks, lastTrade, 1);
                    continue;
                }

                IEnumerable<(decimal, decimal)> Changes(Dictionary<decimal, decimal> before, Dictionary<decimal, decimal> now) =>
                    before.Keys.Union(now.Keys).Where(p => before.GetValueOrDefault(p) != now.GetValueOrDefault(p)).Select(p => (p, now.GetValueOrDefault(p))).ToList();
                var (bidChanges, askChanges) = (Changes(seen.Bids, bids), Changes(seen.Asks, asks));
                var seq = seen.Seq;
                if (bidChanges.Any() || askChanges.Any())
                {
                    seq++;
                    GateIoBroadcast("obu", $"ob.{GateName(book.Symbol)}.400", GateIoBook(book.Symbol, false, seq, seq, bidChanges, askChanges));
                }

                foreach (var trade in book.Trades.Where(t => t.Id > seen.LastTrade))
                    GateIoBroadcast("trades", GateName(book.Symbol), _futures ? new JsonArray(GateIoTrade(book.Symbol, trade)) : GateIoTrade(book.Symbol, trade));
                if (second)
                    GateIoBroadcast("tickers", GateName(book.Symbol), _futures ? new JsonArray(GateIoTicker(book.Symbol)) : GateIoTicker(book.Symbol));
                _gateSeen[book.Symbol] = (bids, asks, lastTrade, seq);
            }
    }

    private static JsonObject GateFrame(string channel, string @event, JsonNode? result) => new()
    {
        ["time"] = Clock.Now / 1000, ["time_ms"] = Clock.Now, ["channel"] = channel, ["event"] = @event, ["result"] = result,
    };

    private void GateIoBroadcast(string channel, string key, JsonNode result)
    {
        foreach (var client in _gateClients.Keys.Where(c => c.Streams.Contains(GatePrefix + channel + ":" + key)))
            client.Send(GateFrame(GatePrefix + channel, "update", result.DeepClone()));
    }

    /// <summary>
    /// One of the sockets: pings, public subscriptions (each channel to its prefix's market) and, on
    /// the spot socket and the USDT futures socket, private ones signed with the key pair, whose
    /// client then gets that market's account changes.
    /// </summary>
    public static async Task GateIoSocketAsync(HttpContext context, Market spot, Market futures, Market? account)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var client = new Client(socket, false);
        Action<Order, Fill?> handler = (order, fill) => account?.GateIoUserUpdate(client, order, fill);
        Action<Order, string?> triggerHandler = (trigger, _) => account?.GateIoTriggerUpdate(client, trigger);
        var listening = false;
        var sending = client.RunAsync(context.RequestAborted);
        try
        {
            await foreach (var request in socket.RequestsAsync(context.RequestAborted).ConfigureAwait(false))
            {
                var channel = request["channel"]?.ToString() ?? string.Empty;
                var @event = request["event"]?.ToString() ?? string.Empty;
                var market = channel.StartsWith("futures.", StringComparison.Ordinal) ? futures : spot;
                if (channel.EndsWith(".ping", StringComparison.Ordinal))
                {
                    client.Send(GateFrame(channel[..^5] + ".pong", "", null));
                    continue;
                }

                var reply = GateFrame(channel, @event, new JsonObject { ["status"] = "success" });
                reply["id"] = request["id"]?.DeepClone();
                var payload = (request["payload"] as JsonArray ?? []).Select(x => x!.ToString()).DefaultIfEmpty("!all").ToList();
                if (channel is "spot.orders" or "spot.usertrades" or "spot.balances" or "spot.priceorders"
                    or "futures.orders" or "futures.usertrades" or "futures.balances" or "futures.autoorders" or "futures.positions")
                {
                    var auth = request["auth"];
                    if (auth?["KEY"]?.ToString() != spot._options.ApiKey
                        || auth["SIGN"]?.ToString() != spot.HmacSha512($"channel={channel}&event={@event}&time={request["time"]}"))
                    {
                        reply["error"] = new JsonObject { ["code"] = 2, ["message"] = "Invalid key or signature" };
                        reply["result"] = new JsonObject { ["status"] = "failed" };
                        client.Send(reply);
                        continue;
                    }

                    lock (market.Sync)
                    {
                        _ = @event == "subscribe" ? client.Streams.Add(channel) : client.Streams.Remove(channel);
                        if (account is not null && !listening)
                        {
                            account.AccountChanged += handler;
                            account.AlgoChanged += triggerHandler;
                        }

                        listening = true;
                        client.Send(reply);
                    }

                    continue;
                }

                lock (market.Sync)
                {
                    market._gateClients[client] = 0;
                    foreach (var item in payload)
                        _ = @event == "subscribe" ? client.Streams.Add(channel + ":" + item) : client.Streams.Remove(channel + ":" + item);
                    client.Send(reply);
                    // The order book channel starts with the whole book at the number its updates go on from.
                    if (@event == "subscribe" && channel.EndsWith(".obu", StringComparison.Ordinal))
                        foreach (var item in payload)
                            if (item.Split('.') is [_, var pair, _] && market._books.TryGetValue(pair.Replace("_", "", StringComparison.Ordinal), out var entry)
                                && market._gateSeen.TryGetValue(entry.Book.Symbol, out var seen))
                                client.Send(GateFrame(channel, "update", market.GateIoBook(entry.Book.Symbol, true, seen.Seq, seen.Seq,
                                    seen.Bids.Select(x => (x.Key, x.Value)), seen.Asks.Select(x => (x.Key, x.Value)))));
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or System.Text.Json.JsonException)
        {
        }

        if (account is not null)
        {
            account.AccountChanged -= handler;
            account.AlgoChanged -= triggerHandler;
        }

        spot._gateClients.TryRemove(client, out _);
        futures._gateClients.TryRemove(client, out _);
        client.Complete();
        await sending.ConfigureAwait(false);
    }

    /// <summary>Sends an order change (and on a fill the own trade, the balances or the position) to a socket's private channels.</summary>
    private void GateIoUserUpdate(Client client, Order order, Fill? fill)
    {
        void Send(string channel, JsonNode result)
        {
            if (client.Streams.Contains(GatePrefix + channel))
                client.Send(GateFrame(GatePrefix + channel, "update", result));
        }

        var open = order.Status is "NEW" or "PARTIALLY_FILLED";
        Send("orders", new JsonArray(GateIoOrder(order, open ? fill is null ? "put" : "update" : "finish")));
        if (fill is null)
            return;
        Send("usertrades", new JsonArray(GateIoUserTrade(_accountFills.Count, order, fill, Clock.Now, true)));
        if (_futures)
        {
            var change = _balances["USDT"] - _gateBalance;
            _gateBalance = _balances["USDT"];
            Send("balances", new JsonArray(new JsonObject
            {
                ["balance"] = _balances["USDT"], ["change"] = change, ["currency"] = "USDT", ["text"] = order.Symbol, ["time"] = Clock.Now / 1000, ["time_ms"] = Clock.Now, ["type"] = "pnl",
            }));
            var position = GateIoPosition(order.Symbol);
            foreach (var key in new[] { "leverage", "cross_leverage_limit", "leverage_max", "risk_limit" })
                position[key] = decimal.Parse(position[key]!.ToString(), CultureInfo.InvariantCulture);
            Send("positions", new JsonArray(position));
        }
        else
            Send("balances", new JsonArray(new[] { _books[order.Symbol].Base, "USDT" }.Select(a => (JsonNode)new JsonObject
            {
                ["timestamp"] = (Clock.Now / 1000).ToString(CultureInfo.InvariantCulture), ["timestamp_ms"] = Clock.Now.ToString(CultureInfo.InvariantCulture), ["currency"] = a,
                ["change"] = "0", ["total"] = D(_balances.GetValueOrDefault(a)), ["available"] = D(_balances.GetValueOrDefault(a) - Locked(a)),
            }).ToArray()));
    }
}

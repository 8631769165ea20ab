// The stand-in exchange's conditional (stop, take-profit) orders, written once for every dialect
// (see ExchangeApp.cs). A conditional order waits off the book until a trade of its symbol reaches
// its trigger price, then goes to the book as a market order (or, with a limit price, a limit
// order) through the same matching as the others; closePosition closes what the position holds
// against the order's side. The core holds, lists, finds, cancels and triggers them, and tells each
// change to the Binance futures user streams (ALGO_UPDATE) and to AlgoChanged, which the other
// dialects' user sockets hear. A stop placed on an order call (TriggersInPlace: Binance spot's, Aster's
// futures) is told as an order of the account instead, and once triggered goes to the book as itself. Its vocabulary is Binance's: Type STOP_MARKET / TAKE_PROFIT_MARKET
// (market on trigger; TRAILING_STOP_MARKET too, its trigger following the price), STOP / TAKE_PROFIT (limit), status NEW, CANCELED, EXPIRED, TRIGGERED,
// FINISHED; a dialect maps its calls onto PlaceAlgo, OpenAlgos, FindAlgo, CancelAlgo and CancelAlgos.
// Binance futures' own calls: POST /fapi/v1/algoOrder (STOP_MARKET, TAKE_PROFIT_MARKET and TRAILING_STOP_MARKET with a
// quantity or closePosition, STOP with a limit price), GET openAlgoOrders, DELETE algoOrder (by
// algoId or clientAlgoId) and DELETE algoOpenOrders (a symbol's all).
using System.Globalization;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

/// <summary>Why the core refuses a conditional order: a price or quantity off the symbol's filters, or a trigger the last price already reached.</summary>
internal enum AlgoRefusal { Filter, WouldTrigger }

internal sealed partial class Market
{
    private readonly Dictionary<long, Order> _algoOrders = new();
    /// <summary>Per symbol, the last trade the waiting orders were checked against.</summary>
    private readonly Dictionary<string, long> _algoCheckedTrade = new();

    /// <summary>Each change of a conditional order (with the id of the order its trigger placed, if any), for the other dialects' user sockets.</summary>
    public event Action<Order, string?>? AlgoChanged;

    /// <summary>The core's type of a conditional order: a stop buys once the price rises to its trigger and sells once it falls to it, a take-profit the other way.</summary>
    internal static string AlgoType(bool buy, bool rises, bool limit) => (buy == rises ? "STOP" : "TAKE_PROFIT") + (limit ? string.Empty : "_MARKET");

    /// <summary>Whether the order fires once the price rises to its trigger (else once it falls to it).</summary>
    internal static bool AlgoRises(Order algo) => algo.Buy == algo.Type.Contains("STOP", StringComparison.Ordinal);

    /// <summary>Whether the order goes to the book as a limit order at its price once triggered (else as a market order).</summary>
    internal static bool AlgoIsLimit(Order algo) => algo.Type is "STOP" or "TAKE_PROFIT";

    /// <summary>
    /// Holds a conditional order (its id taken from _nextOrderId, its Type as AlgoType gives) off the book
    /// and tells of it; null once held, else why it is refused.
    /// </summary>
    private AlgoRefusal? PlaceAlgo(OrderBook book, Order order)
    {
        // A trailing stop (callbackRate 0.1 to 10 %) starts behind the last price (no activation price is served).
        if (order.Type == "TRAILING_STOP_MARKET")
            order.StopPrice = order.CallbackRate is >= 0.1m and <= 10m ? Trailed(order, book.Tick, book.LastPrice) : 0;
        if (order.StopPrice <= 0 || order.StopPrice % book.Tick != 0 || (order.ClosePosition ? order.Quantity != 0 : order.Quantity <= 0 || order.Quantity % book.Step != 0)
            || (AlgoIsLimit(order) && (order.Price <= 0 || order.Price % book.Tick != 0)))
            return AlgoRefusal.Filter;
        if (Reached(order, book.LastPrice))
            return AlgoRefusal.WouldTrigger;
        _algoOrders[order.Id] = order;
        AlgoChange(order);
        return null;
    }

    /// <summary>The conditional orders still waiting (of one symbol, or all).</summary>
    private IEnumerable<Order> OpenAlgos(string? symbol) => _algoOrders.Values.Where(o => o.Status == "NEW" && (symbol is null || o.Symbol == symbol));

    private Order? FindAlgo(string? algoId, string? clientId) =>
        long.TryParse(algoId, out var id) ? _algoOrders.GetValueOrDefault(id) : _algoOrders.Values.LastOrDefault(o => o.ClientId == clientId);

    /// <summary>Cancels a waiting conditional order and tells of it; false when it no longer waits.</summary>
    private bool CancelAlgo(Order algo)
    {
        if (algo.Status != "NEW")
            return false;
        algo.Status = "CANCELED";
        algo.UpdateTime = Clock.Now;
        AlgoChange(algo);
        return true;
    }

    /// <summary>Cancels the waiting conditional orders of one symbol (or all) and returns them.</summary>
    private List<Order> CancelAlgos(string? symbol) => OpenAlgos(symbol).ToList().Where(CancelAlgo).ToList();

    private static bool Reached(Order algo, decimal price) =>
        price > 0 && (AlgoRises(algo) ? price >= algo.StopPrice : price <= algo.StopPrice);

    /// <summary>A trailing stop's trigger follows a price that went its way; false (that price did not reach it).</summary>
    private static bool Trails(Order algo, decimal tick, decimal price)
    {
        if (algo.Type == "TRAILING_STOP_MARKET" && price > 0)
            algo.StopPrice = algo.Buy ? Math.Min(algo.StopPrice, Trailed(algo, tick, price)) : Math.Max(algo.StopPrice, Trailed(algo, tick, price));
        return false;
    }

    /// <summary>A trailing stop's trigger for a price: its callback rate away from it, on the book's ticks.</summary>
    private static decimal Trailed(Order algo, decimal tick, decimal price) =>
        (algo.Buy ? Math.Ceiling(price * (1 + algo.CallbackRate / 100) / tick) : Math.Floor(price * (1 - algo.CallbackRate / 100) / tick)) * tick;

    /// <summary>Sends each of the symbol's waiting algo orders that a trade since the tick began (or the last price) reached to the book.</summary>
    private void TriggerAlgoOrders(OrderBook book, long lastTrade)
    {
        // Checked as the house has just quoted anew (every third tick), so that what a trigger sends meets a book that
        // a sweep has not left empty; the trades since the last check count, the account's own calls' too.
        if (_ticks % 3 != 0)
            return;
        lastTrade = Math.Min(lastTrade, _algoCheckedTrade.GetValueOrDefault(book.Symbol, lastTrade));
        _algoCheckedTrade[book.Symbol] = book.Trades.Count > 0 ? book.Trades[^1].Id : 0;
        var prices = book.Trades.Where(t => t.Id > lastTrade).Select(t => t.Price).Append(book.LastPrice).ToList();
        foreach (var algo in _algoOrders.Values.Where(o => o.Symbol == book.Symbol && o.Status == "NEW" && prices.Any(p => Reached(o, p) || Trails(o, book.Tick, p))).ToList())
        {
            var held = _positions.GetValueOrDefault(algo.Symbol).Amount;
            var quantity = algo.ClosePosition ? Math.Max(0, algo.Buy ? -held : held) : algo.Quantity;
            // A reduce-only one (futures) closes no more than the position holds against its side either.
            if (algo.ReduceOnly && _futures)
                quantity = Math.Min(quantity, Math.Max(0, algo.Buy ? -held : held));
            algo.UpdateTime = Clock.Now;
            if (quantity == 0)
            {
                algo.Status = "EXPIRED";
                AlgoChange(algo);
                continue;
            }

            var (_, placed) = PlaceOrder(book, new Dictionary<string, string>
            {
                ["side"] = algo.Buy ? "BUY" : "SELL", ["type"] = AlgoIsLimit(algo) ? "LIMIT" : "MARKET", ["quantity"] = D(quantity), ["price"] = D(algo.Price),
                ["timeInForce"] = algo.TimeInForce, ["reduceOnly"] = algo.ReduceOnly || algo.ClosePosition ? "true" : "false",
                ["newClientOrderId"] = algo.TriggersInPlace ? algo.ClientId : Guid.NewGuid().ToString("N"),
            }, algo.TriggersInPlace ? algo.Id : null);
            algo.Status = "TRIGGERED";
            AlgoChange(algo, placed["orderId"]?.ToString());
            // Done once its order left the book (a market order at once).
            if (placed["status"]?.ToString() is "FILLED" or "EXPIRED")
            {
                algo.Status = "FINISHED";
                AlgoChange(algo, placed["orderId"]?.ToString());
            }
        }
    }

    /// <summary>Tells a conditional order's change to the dialects that listen, and to the Binance futures user streams.</summary>
    private void AlgoChange(Order algo, string? actualOrderId = null)
    {
        AlgoChanged?.Invoke(algo, actualOrderId);
        // One that goes to the book as itself (a stop of the order call) is told as the account's order until then.
        if (algo.TriggersInPlace)
        {
            if (algo.Status is "NEW" or "CANCELED" or "EXPIRED")
                Publish(algo, algo.Status, null);
        }
        else if (_futures)
            PublishAlgo(algo, actualOrderId);
    }

    // Binance futures' calls on its conditional orders.
    private (int, JsonNode) AlgoOrders(HttpRequest request, string path, OrderBook? book, string? symbol, Dictionary<string, string> query)
    {
        switch (request.Method, path)
        {
            case ("GET", "/openAlgoOrders"):
                return (200, new JsonArray(OpenAlgos(symbol).Select(AlgoReply).ToArray()));
            case ("DELETE", "/algoOrder"):
                var algo = FindAlgo(request.Query["algoId"], request.Query["clientAlgoId"]);
                return algo is not null && CancelAlgo(algo) ? (200, AlgoReply(algo)) : Error(400, -2011, "Unknown order sent.");
            case ("DELETE", "/algoOpenOrders"):
                CancelAlgos(symbol ?? string.Empty);
                return (200, new JsonObject { ["code"] = 200, ["msg"] = "The operation of cancel all open order is done." });
            case ("POST", "/algoOrder") when book is not null:
                var type = query.GetValueOrDefault("type") ?? string.Empty;
                if (type is not ("STOP_MARKET" or "TAKE_PROFIT_MARKET" or "STOP" or "TRAILING_STOP_MARKET"))
                    return Error(400, -1116, "Invalid orderType.");
                decimal.TryParse(query.GetValueOrDefault("quantity"), CultureInfo.InvariantCulture, out var quantity);
                decimal.TryParse(query.GetValueOrDefault("price"), CultureInfo.InvariantCulture, out var price);
                decimal.TryParse(query.GetValueOrDefault("triggerPrice"), CultureInfo.InvariantCulture, out var trigger);
                decimal.TryParse(query.GetValueOrDefault("callbackRate"), CultureInfo.InvariantCulture, out var rate);
                var order = new Order
                {
                    Id = Interlocked.Increment(ref _nextOrderId), ClientId = query.GetValueOrDefault("clientAlgoId") ?? Guid.NewGuid().ToString("N"), Symbol = book.Symbol,
                    Buy = query.GetValueOrDefault("side") == "BUY", Type = type, TimeInForce = query.GetValueOrDefault("timeInForce") ?? "GTC", Price = price,
                    Quantity = quantity, StopPrice = trigger, ClosePosition = query.GetValueOrDefault("closePosition") == "true",
                    ReduceOnly = query.GetValueOrDefault("reduceOnly") == "true", IsAccount = true, CallbackRate = rate,
                };
                return PlaceAlgo(book, order) switch
                {
                    AlgoRefusal.Filter => Error(400, -1013, "Filter failure: PRICE_FILTER or LOT_SIZE."),
                    AlgoRefusal.WouldTrigger => Error(400, -2021, "Order would immediately trigger."),
                    _ => (200, AlgoReply(order)),
                };
            default:
                return Error(400, -1121, "Invalid symbol.");
        }
    }

    private void PublishAlgo(Order algo, string? actualOrderId = null)
    {
        var now = Clock.Now;
        var update = new JsonObject
        {
            ["e"] = "ALGO_UPDATE", ["T"] = now, ["E"] = now, ["o"] = new JsonObject
            {
                ["caid"] = algo.ClientId, ["aid"] = algo.Id, ["at"] = "CONDITIONAL", ["o"] = algo.Type, ["s"] = algo.Symbol, ["S"] = algo.Buy ? "BUY" : "SELL",
                ["ps"] = "BOTH", ["f"] = algo.TimeInForce, ["q"] = D(algo.Quantity), ["X"] = algo.Status, ["ai"] = actualOrderId ?? string.Empty,
                ["tp"] = D(algo.StopPrice), ["p"] = D(algo.Price), ["wt"] = "CONTRACT_PRICE", ["cp"] = algo.ClosePosition, ["R"] = algo.ReduceOnly, ["T"] = algo.UpdateTime,
            },
        };
        foreach (var client in _clients.Keys.Where(c => c.UserStream))
            client.Send(update.DeepClone());
    }

    private static JsonNode AlgoReply(Order o) => new JsonObject
    {
        ["algoId"] = o.Id, ["clientAlgoId"] = o.ClientId, ["algoType"] = "CONDITIONAL", ["orderType"] = o.Type, ["symbol"] = o.Symbol, ["side"] = o.Buy ? "BUY" : "SELL",
        ["positionSide"] = "BOTH", ["timeInForce"] = o.TimeInForce, ["quantity"] = D(o.Quantity), ["algoStatus"] = o.Status, ["triggerPrice"] = D(o.StopPrice),
        ["price"] = D(o.Price), ["workingType"] = "CONTRACT_PRICE", ["closePosition"] = o.ClosePosition, ["reduceOnly"] = o.ReduceOnly,
        ["createTime"] = o.Time, ["updateTime"] = o.UpdateTime,
    };
}

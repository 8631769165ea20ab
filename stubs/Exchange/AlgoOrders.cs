// The stand-in exchange's Binance futures conditional (algo) orders (see ExchangeApp.cs), as the
// terminal's connector places them on POST /fapi/v1/algoOrder: STOP_MARKET and TAKE_PROFIT_MARKET
// (with a quantity or closePosition) and STOP (with a limit price). They wait off the book until a
// trade of the symbol reaches their trigger price (workingType CONTRACT_PRICE), then go to the book
// as a market order (STOP: a limit order) through the same matching; closePosition closes what the
// position holds against the order's side. GET openAlgoOrders lists them, DELETE algoOrder (by
// algoId or clientAlgoId) and DELETE algoOpenOrders (a symbol's all) cancel them, and the futures
// user streams hear of each change as ALGO_UPDATE.
using System.Globalization;
using System.Text.Json.Nodes;

namespace TradeApp.Stubs.Exchange;

internal sealed partial class Market
{
    private readonly Dictionary<long, Order> _algoOrders = new();

    private (int, JsonNode) AlgoOrders(HttpRequest request, string path, OrderBook? book, string? symbol, Dictionary<string, string> query)
    {
        switch (request.Method, path)
        {
            case ("GET", "/openAlgoOrders"):
                return (200, new JsonArray(_algoOrders.Values.Where(o => o.Status == "NEW" && (symbol is null || o.Symbol == symbol)).Select(AlgoReply).ToArray()));
            case ("DELETE", "/algoOrder"):
                var algo = long.TryParse(request.Query["algoId"], out var algoId) ? _algoOrders.GetValueOrDefault(algoId)
                    : _algoOrders.Values.LastOrDefault(o => o.ClientId == request.Query["clientAlgoId"].ToString());
                return algo is { Status: "NEW" } ? (200, CancelAlgo(algo)) : Error(400, -2011, "Unknown order sent.");
            case ("DELETE", "/algoOpenOrders"):
                foreach (var open in _algoOrders.Values.Where(o => o.Symbol == symbol && o.Status == "NEW").ToList())
                    CancelAlgo(open);
                return (200, new JsonObject { ["code"] = 200, ["msg"] = "The operation of cancel all open order is done." });
            case ("POST", "/algoOrder") when book is not null:
                var type = query.GetValueOrDefault("type") ?? string.Empty;
                if (type is not ("STOP_MARKET" or "TAKE_PROFIT_MARKET" or "STOP"))
                    return Error(400, -1116, "Invalid orderType.");
                decimal.TryParse(query.GetValueOrDefault("quantity"), CultureInfo.InvariantCulture, out var quantity);
                decimal.TryParse(query.GetValueOrDefault("price"), CultureInfo.InvariantCulture, out var price);
                decimal.TryParse(query.GetValueOrDefault("triggerPrice"), CultureInfo.InvariantCulture, out var trigger);
                var closePosition = query.GetValueOrDefault("closePosition") == "true";
                if (trigger <= 0 || trigger % book.Tick != 0 || (closePosition ? quantity != 0 : quantity <= 0 || quantity % book.Step != 0)
                    || (type == "STOP" && (price <= 0 || price % book.Tick != 0)))
                    return Error(400, -1013, "Filter failure: PRICE_FILTER or LOT_SIZE.");
                var order = new Order
                {
                    Id = _nextOrderId++, ClientId = query.GetValueOrDefault("clientAlgoId") ?? Guid.NewGuid().ToString("N"), Symbol = book.Symbol,
                    Buy = query.GetValueOrDefault("side") == "BUY", Type = type, TimeInForce = query.GetValueOrDefault("timeInForce") ?? "GTC", Price = price,
                    Quantity = quantity, StopPrice = trigger, ClosePosition = closePosition, ReduceOnly = query.GetValueOrDefault("reduceOnly") == "true", IsAccount = true,
                };
                if (Reached(order, book.LastPrice))
                    return Error(400, -2021, "Order would immediately trigger.");
                _algoOrders[order.Id] = order;
                PublishAlgo(order);
                return (200, AlgoReply(order));
            default:
                return Error(400, -1121, "Invalid symbol.");
        }
    }

    /// <summary>A stop buys once the price rises to its trigger and sells once it falls to it; a take-profit the other way.</summary>
    private static bool Reached(Order algo, decimal price) =>
        price > 0 && (algo.Buy == algo.Type.StartsWith("STOP", StringComparison.Ordinal) ? price >= algo.StopPrice : price <= algo.StopPrice);

    /// <summary>Sends each of the symbol's waiting algo orders that a trade since the tick began (or the last price) reached to the book.</summary>
    private void TriggerAlgoOrders(OrderBook book, long lastTrade)
    {
        var prices = book.Trades.Where(t => t.Id > lastTrade).Select(t => t.Price).Append(book.LastPrice).ToList();
        foreach (var algo in _algoOrders.Values.Where(o => o.Symbol == book.Symbol && o.Status == "NEW" && prices.Any(p => Reached(o, p))).ToList())
        {
            var held = _positions.GetValueOrDefault(algo.Symbol).Amount;
            var quantity = algo.ClosePosition ? Math.Max(0, algo.Buy ? -held : held) : algo.Quantity;
            algo.UpdateTime = Clock.Now;
            if (quantity == 0)
            {
                algo.Status = "EXPIRED";
                PublishAlgo(algo);
                continue;
            }

            var (_, placed) = PlaceOrder(book, new Dictionary<string, string>
            {
                ["side"] = algo.Buy ? "BUY" : "SELL", ["type"] = algo.Type == "STOP" ? "LIMIT" : "MARKET", ["quantity"] = D(quantity), ["price"] = D(algo.Price),
                ["timeInForce"] = algo.TimeInForce, ["reduceOnly"] = algo.ReduceOnly || algo.ClosePosition ? "true" : "false",
            });
            algo.Status = "TRIGGERED";
            PublishAlgo(algo, placed["orderId"]?.ToString());
            // Done once its order left the book (a market order at once).
            if (placed["status"]?.ToString() is "FILLED" or "EXPIRED")
            {
                algo.Status = "FINISHED";
                PublishAlgo(algo, placed["orderId"]?.ToString());
            }
        }
    }

    private JsonNode CancelAlgo(Order algo)
    {
        algo.Status = "CANCELED";
        algo.UpdateTime = Clock.Now;
        PublishAlgo(algo);
        return AlgoReply(algo);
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

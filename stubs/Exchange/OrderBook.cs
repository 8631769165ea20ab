// The stand-in exchange's order book (see ExchangeApp.cs): price-time priority matching of limit
// and market orders, the trades it makes, and the changed levels since the last depth event. A
// house participant (MarketMaker) quotes around a moving middle price and trades against the book,
// so the book moves and resting orders of the account get filled.
namespace TradeApp.Stubs.Exchange;

internal sealed class Order
{
    public long Id { get; init; }
    public string ClientId { get; init; } = string.Empty;
    public required string Symbol { get; init; }
    public bool Buy { get; init; }
    public string Type { get; init; } = "LIMIT";
    public string TimeInForce { get; init; } = "GTC";
    public decimal Price { get; init; }
    public decimal Quantity { get; init; }
    public decimal Filled { get; set; }
    public decimal QuoteFilled { get; set; }
    public string Status { get; set; } = "NEW";
    public long Time { get; init; } = Clock.Now;
    public long UpdateTime { get; set; } = Clock.Now;
    public bool ReduceOnly { get; init; }
    /// <summary>A conditional (algo) order's trigger price (a trailing stop's follows the price), and whether it closes the whole position (AlgoOrders.cs).</summary>
    public decimal StopPrice { get; set; }
    public bool ClosePosition { get; init; }
    /// <summary>A trailing stop's distance behind the best price since it was placed, in percent.</summary>
    public decimal CallbackRate { get; init; }
    /// <summary>A conditional order that goes to the book as itself once triggered, its id and client id kept (a stop of the order call).</summary>
    public bool TriggersInPlace { get; init; }
    /// <summary>False for the house participant's orders.</summary>
    public bool IsAccount { get; init; }
    public decimal Remaining => Quantity - Filled;
}

internal sealed record Trade(long Id, decimal Price, decimal Quantity, long Time, bool BuyerIsMaker);

internal sealed record Fill(Order Maker, Order Taker, decimal Price, decimal Quantity);

internal static class Clock
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

internal sealed class OrderBook(string symbol, decimal tick, decimal step)
{
    private const int MaxTrades = 50_000;
    private readonly SortedDictionary<decimal, LinkedList<Order>> _bids = new(Comparer<decimal>.Create((a, b) => b.CompareTo(a)));
    private readonly SortedDictionary<decimal, LinkedList<Order>> _asks = new();
    private readonly HashSet<decimal> _changedBids = [];
    private readonly HashSet<decimal> _changedAsks = [];
    private long _publishedId;
    private long _nextTradeId = 1;

    public string Symbol { get; } = symbol;
    public decimal Tick { get; } = tick;
    public decimal Step { get; } = step;
    public Lock Sync { get; } = new();
    public long UpdateId { get; private set; } = 1;
    public List<Trade> Trades { get; } = [];
    public decimal LastPrice { get; private set; }

    public decimal? BestBid => _bids.Count > 0 ? _bids.First().Key : null;
    public decimal? BestAsk => _asks.Count > 0 ? _asks.First().Key : null;

    /// <summary>Matches the order against the other side, then rests what a GTC limit order has left.</summary>
    public List<Fill> Place(Order order)
    {
        var fills = new List<Fill>();
        var other = order.Buy ? _asks : _bids;
        while (order.Remaining > 0 && other.Count > 0)
        {
            var (price, queue) = other.First();
            if (order.Type == "LIMIT" && (order.Buy ? price > order.Price : price < order.Price))
                break;
            var maker = queue.First!.Value;
            var quantity = Math.Min(maker.Remaining, order.Remaining);
            foreach (var side in new[] { maker, order })
            {
                side.Filled += quantity;
                side.QuoteFilled += quantity * price;
                side.Status = side.Remaining == 0 ? "FILLED" : "PARTIALLY_FILLED";
                side.UpdateTime = Clock.Now;
            }

            if (maker.Remaining == 0)
                queue.RemoveFirst();
            if (queue.Count == 0)
                other.Remove(price);
            (order.Buy ? _changedAsks : _changedBids).Add(price);
            AddTrade(new Trade(_nextTradeId++, price, quantity, Clock.Now, !order.Buy));
            fills.Add(new Fill(maker, order, price, quantity));
        }

        if (order.Remaining > 0 && order.Type == "LIMIT" && order.TimeInForce is "GTC" or "GTX")
        {
            var own = order.Buy ? _bids : _asks;
            if (!own.TryGetValue(order.Price, out var queue))
                own[order.Price] = queue = new LinkedList<Order>();
            queue.AddLast(order);
            (order.Buy ? _changedBids : _changedAsks).Add(order.Price);
        }
        else if (order.Remaining > 0)
            order.Status = "EXPIRED";

        UpdateId++;
        return fills;
    }

    public bool Cancel(Order order)
    {
        var own = order.Buy ? _bids : _asks;
        if (!own.TryGetValue(order.Price, out var queue) || !queue.Remove(order))
            return false;
        if (queue.Count == 0)
            own.Remove(order.Price);
        (order.Buy ? _changedBids : _changedAsks).Add(order.Price);
        order.Status = "CANCELED";
        order.UpdateTime = Clock.Now;
        UpdateId++;
        return true;
    }

    public IEnumerable<Order> Orders(bool bids) => (bids ? _bids : _asks).Values.SelectMany(x => x);

    public (decimal Price, decimal Quantity)[] Levels(bool bids, int limit) =>
        (bids ? _bids : _asks).Take(limit).Select(x => (x.Key, x.Value.Sum(o => o.Remaining))).ToArray();

    public void AddTrade(Trade trade)
    {
        Trades.Add(trade);
        LastPrice = trade.Price;
        if (Trades.Count > MaxTrades)
            Trades.RemoveRange(0, Trades.Count - MaxTrades);
    }

    public long NextTradeId() => _nextTradeId++;

    /// <summary>
    /// The levels changed since the last call, with their quantity now (0: gone), and the update
    /// ids they span; null when nothing changed.
    /// </summary>
    public (long First, long Last, long Previous, (decimal, decimal)[] Bids, (decimal, decimal)[] Asks)? TakeChanges()
    {
        if (UpdateId == _publishedId || (_changedBids.Count == 0 && _changedAsks.Count == 0))
            return null;
        (decimal, decimal) Level(SortedDictionary<decimal, LinkedList<Order>> side, decimal price) =>
            (price, side.TryGetValue(price, out var q) ? q.Sum(o => o.Remaining) : 0m);
        var result = (_publishedId + 1, UpdateId, _publishedId,
            _changedBids.Select(p => Level(_bids, p)).ToArray(), _changedAsks.Select(p => Level(_asks, p)).ToArray());
        _changedBids.Clear();
        _changedAsks.Clear();
        _publishedId = UpdateId;
        return result;
    }

    public void MarkPublished() => _publishedId = UpdateId;
}

/// <summary>
/// The house participant: its middle price walks a tick or a few at a time; it keeps twenty levels
/// of its own orders on each side of it and now and then takes liquidity with a market order.
/// </summary>
internal sealed class MarketMaker(OrderBook book, decimal middle, Random random)
{
    private const int Depth = 20;
    private decimal _middle = middle;

    /// <summary>Seeds the trades of the past day (one every 30 s) on the same walk, for the klines.</summary>
    public void SeedHistory()
    {
        var now = Clock.Now;
        var price = _middle;
        var past = new List<Trade>();
        for (var time = now; time > now - 86_400_000; time -= 30_000)
        {
            past.Add(new Trade(0, price, book.Step * random.Next(1, 200), time, random.Next(2) == 0));
            price = Math.Max(book.Tick, price + book.Tick * random.Next(-20, 21));
        }

        past.Reverse();
        foreach (var trade in past)
            book.AddTrade(trade with { Id = book.NextTradeId() });
    }

    public List<Fill> Step()
    {
        var fills = new List<Fill>();
        _middle = Math.Max(book.Tick * Depth, _middle + book.Tick * random.Next(-3, 4));
        var bestBid = Math.Floor(_middle / book.Tick) * book.Tick - book.Tick;
        var bestAsk = bestBid + 2 * book.Tick;
        foreach (var order in book.Orders(true).Concat(book.Orders(false)).Where(o => !o.IsAccount).ToList())
        {
            var keep = order.Buy ? order.Price <= bestBid && order.Price > bestBid - Depth * book.Tick
                                 : order.Price >= bestAsk && order.Price < bestAsk + Depth * book.Tick;
            if (!keep || random.Next(10) == 0)
                book.Cancel(order);
        }

        for (var level = 0; level < Depth; level++)
        {
            foreach (var (buy, price) in new[] { (true, bestBid - level * book.Tick), (false, bestAsk + level * book.Tick) })
            {
                if (book.Orders(buy).Any(o => !o.IsAccount && o.Price == price))
                    continue;
                fills.AddRange(book.Place(new Order
                {
                    Symbol = book.Symbol, Buy = buy, Price = price, Quantity = book.Step * random.Next(1, 500 + 100 * level),
                }));
            }
        }

        if (random.Next(4) == 0)
            fills.AddRange(book.Place(new Order
            {
                Symbol = book.Symbol, Buy = random.Next(2) == 0, Type = "MARKET", Quantity = book.Step * random.Next(1, 300),
            }));
        return fills;
    }
}

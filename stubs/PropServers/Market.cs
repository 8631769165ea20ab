// The prop stand-in's market (see PropServersApp.cs): boards, one account, instruments whose
// books a house participant quotes around a walking middle price and trades against, the
// account's orders matched on those books (limit, market, stop kinds), its fills, positions,
// closed deals and portfolio. All prices are in price steps, all quantities in lots. Times kept
// as UTC; the servers send Moscow wall-clock ticks where the protocol asks for them.
namespace TradeApp.Stubs.PropServers;

internal sealed record Board(int Id, string Code, string Name);

internal sealed class Instrument(int id, Board board, byte type, string code, string name, decimal step, decimal stepCost, decimal lotSize, long startPrice)
{
    public int Id { get; } = id;
    public Board Board { get; } = board;
    public byte Type { get; } = type;
    public string Code { get; } = code;
    public string Name { get; } = name;
    public decimal Step { get; } = step;
    public decimal StepCost { get; } = stepCost;
    public decimal LotSize { get; } = lotSize;
    public long Mid { get; set; } = startPrice;
    public long OpenPrice { get; set; } = startPrice;
    /// <summary>The house participant's resting size per price.</summary>
    public SortedDictionary<long, long> HouseBids { get; } = new();
    public SortedDictionary<long, long> HouseAsks { get; } = new();
    public List<MarketTrade> Trades { get; } = [];
    public string HistoryId => Code + "_" + Board.Code;
}

/// <summary>A trade of the market (the house's or the account's); Buy = the aggressor bought.</summary>
internal sealed record MarketTrade(long Id, DateTime Time, long Price, long Quantity, bool Buy);

internal sealed class AccountOrder
{
    public required string ClientId { get; init; }
    public required string Id { get; init; }
    public required Instrument Instrument { get; init; }
    public byte Type { get; set; }
    public DateTime Time { get; init; } = DateTime.UtcNow;
    public long Price { get; set; }
    public long StopPrice { get; init; }
    public long Quantity { get; init; }
    public long Remaining { get; set; }
    public bool Buy { get; init; }
    /// <summary>0 None, 1 Wait, 2 Active, 3 Canceled, 4 Completed, 5 Reject.</summary>
    public byte Status { get; set; } = 2;
}

internal sealed record Fill(AccountOrder Order, long Price, long Quantity, DateTime Time);

internal sealed class Position
{
    public long Quantity { get; set; }
    public decimal EntryPrice { get; set; }
    public DateTime OpenTime { get; set; }
    public decimal OpenPrice { get; set; }
    public long MaxQuantity { get; set; }
}

internal sealed record Deal(string Id, Instrument Instrument, DateTime OpenTime, DateTime CloseTime, decimal OpenPrice, decimal ClosePrice, bool Buy, long Quantity, long MaxQuantity, decimal Profit);

/// <summary>What a change of the market tells the sessions: orders changed, fills, deals closed.</summary>
internal sealed record AccountEvents(List<AccountOrder> Orders, List<Fill> Fills, List<Deal> Deals);

internal sealed class Market
{
    public const int AccountId = 1;
    public const string AccountName = "PROP-001";
    public const decimal StartBalance = 1_000_000m;
    private const int Levels = 15;
    private readonly Random _random = new(7);
    private long _nextTradeId = 1;
    private long _nextOrderId = 1000;

    public Lock Sync { get; } = new();
    public List<Board> Boards { get; }
    public List<Instrument> Instruments { get; }
    public List<AccountOrder> Orders { get; } = [];
    public List<Fill> Fills { get; } = [];
    public Dictionary<Instrument, Position> Positions { get; } = [];
    public decimal RealizedPnl { get; private set; }

    public Market()
    {
        var shares = new Board(1, "TQBR", "Shares");
        var futures = new Board(2, "SPBFUT", "Futures");
        Boards = [shares, futures];
        Instruments =
        [
            new Instrument(101, shares, 4, "SBER", "Sberbank", 0.01m, 0.1m, 10m, 30_050),
            new Instrument(102, shares, 4, "GAZP", "Gazprom", 0.01m, 0.1m, 10m, 12_870),
            new Instrument(201, futures, 2, "SiZ6", "Si-12.26", 1m, 1m, 1m, 91_500),
        ];
        foreach (var instrument in Instruments)
        {
            Quote(instrument);
            SeedHistory(instrument, DateTime.UtcNow);
        }
    }

    public Instrument? Find(int id) => Instruments.Find(x => x.Id == id);

    public Instrument? FindHistory(string historyId) => Instruments.Find(x => x.HistoryId == historyId);

    public long BestBid(Instrument instrument) => Math.Max(instrument.HouseBids.Count > 0 ? instrument.HouseBids.Keys.Max() : 0,
        Orders.Where(x => x.Instrument == instrument && x.Status == 2 && x.Buy && x.Type == 2).Select(x => x.Price).DefaultIfEmpty(0).Max());

    public long BestAsk(Instrument instrument)
    {
        var house = instrument.HouseAsks.Count > 0 ? instrument.HouseAsks.Keys.Min() : long.MaxValue;
        var own = Orders.Where(x => x.Instrument == instrument && x.Status == 2 && !x.Buy && x.Type == 2).Select(x => x.Price).DefaultIfEmpty(long.MaxValue).Min();
        return Math.Min(house, own);
    }

    /// <summary>The book as the market shows it: the house's levels with the account's limit orders added.</summary>
    public (SortedDictionary<long, long> Bids, SortedDictionary<long, long> Asks) Book(Instrument instrument)
    {
        var bids = new SortedDictionary<long, long>(instrument.HouseBids);
        var asks = new SortedDictionary<long, long>(instrument.HouseAsks);
        foreach (var order in Orders.Where(x => x.Instrument == instrument && x.Status == 2 && x.Type == 2))
        {
            var side = order.Buy ? bids : asks;
            side[order.Price] = side.GetValueOrDefault(order.Price) + order.Remaining;
        }
        return (bids, asks);
    }

    public long LastPrice(Instrument instrument) => instrument.Trades.Count > 0 ? instrument.Trades[^1].Price : instrument.Mid;

    /// <summary>The house quotes Levels prices each side of the middle, sizes changing a little each time.</summary>
    private void Quote(Instrument instrument)
    {
        foreach (var (side, sign) in new[] { (instrument.HouseBids, -1), (instrument.HouseAsks, 1) })
        {
            var wanted = Enumerable.Range(1, Levels).Select(i => instrument.Mid + sign * i).ToHashSet();
            foreach (var price in side.Keys.Where(p => !wanted.Contains(p)).ToList())
                side.Remove(price);
            foreach (var price in wanted)
                if (!side.ContainsKey(price) || _random.Next(4) == 0)
                    side[price] = _random.Next(1, 60);
        }
    }

    private MarketTrade AddTrade(Instrument instrument, DateTime time, long price, long quantity, bool buy)
    {
        var trade = new MarketTrade(_nextTradeId++, time, price, quantity, buy);
        instrument.Trades.Add(trade);
        return trade;
    }

    /// <summary>The past day's trades on the same walk, so the history server has bars and clusters at start.</summary>
    private void SeedHistory(Instrument instrument, DateTime now)
    {
        var price = instrument.Mid;
        var walk = new List<(DateTime, long, long, bool)>();
        for (var time = now.AddHours(-30); time < now; time = time.AddSeconds(_random.Next(5, 25)))
        {
            price += _random.Next(-2, 3);
            walk.Add((time, price, _random.Next(1, 20), _random.Next(2) == 0));
        }
        // The walk ends at the middle price the book starts at.
        var shift = instrument.Mid - price;
        foreach (var (time, p, quantity, buy) in walk)
            AddTrade(instrument, time, p + shift, quantity, buy);
        instrument.OpenPrice = instrument.Trades[0].Price;
    }

    /// <summary>One step of the market: the middle walks, the house quotes anew and now and then trades;
    /// the account's orders that the book crosses fill, stop orders whose price is reached trigger.</summary>
    public (List<MarketTrade> Trades, AccountEvents Events) Step()
    {
        var trades = new List<MarketTrade>();
        var events = new AccountEvents([], [], []);
        var now = DateTime.UtcNow;
        foreach (var instrument in Instruments)
        {
            instrument.Mid += _random.Next(-1, 2);
            Quote(instrument);
            if (_random.Next(3) == 0)
            {
                var buy = _random.Next(2) == 0;
                var quantity = _random.Next(1, 10);
                // The house's market order takes the account's best resting order first when it stands at the top.
                var own = Orders.Where(x => x.Instrument == instrument && x.Status == 2 && x.Type == 2 && x.Buy != buy)
                    .OrderBy(x => buy ? x.Price : -x.Price).FirstOrDefault();
                var price = buy ? BestAsk(instrument) : BestBid(instrument);
                trades.Add(own != null && own.Price == price
                    ? FillOrder(own, price, Math.Min(quantity, own.Remaining), now, events, buy)
                    : AddTrade(instrument, now, price, quantity, buy));
            }
            var last = LastPrice(instrument);
            foreach (var order in Orders.Where(x => x.Instrument == instrument && x.Status == 2).ToList())
            {
                if (order.Type == 2)
                {
                    // A resting limit order that the house's quotes now cross is taken at its own price.
                    var crossed = order.Buy ? instrument.HouseAsks.Keys.Min() <= order.Price : instrument.HouseBids.Keys.Max() >= order.Price;
                    if (crossed)
                        trades.Add(FillOrder(order, order.Price, order.Remaining, now, events));
                }
                else if (order.Type != 1 && ((order.Type == 5) != order.Buy ? last >= order.StopPrice : last <= order.StopPrice))
                {
                    // Stop and take-profit/stop-loss orders trigger on the last price (a take-profit on the
                    // other side: a sell when the price rises to it): a stop-limit rests as a
                    // limit order at its price, the others fill at the best price of the other side.
                    if (order.Type == 4)
                        order.Type = 2;
                    else
                        trades.Add(FillOrder(order, order.Buy ? instrument.HouseAsks.Keys.Min() : instrument.HouseBids.Keys.Max(), order.Remaining, now, events));
                    if (!events.Orders.Contains(order))
                        events.Orders.Add(order);
                }
            }
        }
        return (trades, events);
    }

    /// <summary>Places an order of the account: a limit order that crosses the book and a market order fill at once
    /// (at the best prices of the other side, as far as its levels reach), the rest of a limit order rests.</summary>
    public (AccountOrder? Order, string Error, List<MarketTrade> Trades, AccountEvents Events) Place(string clientId, Instrument instrument, byte type, long price, long stopPrice, long quantity, bool buy)
    {
        var events = new AccountEvents([], [], []);
        var trades = new List<MarketTrade>();
        if (quantity <= 0)
            return (null, "Quantity must be positive", trades, events);
        if (type is < 1 or > 6)
            return (null, "Unknown order type", trades, events);
        if (type is 2 or 4 && price <= 0)
            return (null, "Price must be positive", trades, events);
        var order = new AccountOrder
        {
            ClientId = clientId, Id = (_nextOrderId++).ToString(System.Globalization.CultureInfo.InvariantCulture), Instrument = instrument,
            Type = type, Price = price, StopPrice = stopPrice, Quantity = quantity, Remaining = quantity, Buy = buy,
        };
        Orders.Add(order);
        events.Orders.Add(order);
        if (type is 1 or 2)
        {
            var now = DateTime.UtcNow;
            var other = buy ? instrument.HouseAsks : instrument.HouseBids;
            foreach (var level in (buy ? other.Keys : other.Keys.Reverse()).ToList())
            {
                if (order.Remaining == 0 || type == 2 && (buy ? level > price : level < price))
                    break;
                var take = Math.Min(other[level], order.Remaining);
                other[level] -= take;
                if (other[level] == 0)
                    other.Remove(level);
                trades.Add(FillOrder(order, level, take, now, events));
            }
            // A market order takes what the book has; what it could not take is cancelled.
            if (type == 1 && order.Remaining > 0)
                order.Status = order.Remaining == order.Quantity ? (byte)5 : (byte)3;
        }
        return (order, "", trades, events);
    }

    public string Cancel(string orderId, out AccountOrder? order)
    {
        order = Orders.Find(x => x.Id == orderId);
        if (order == null)
            return "Order not found";
        if (order.Status != 2)
            return "Order is not active";
        order.Status = 3;
        return "";
    }

    /// <summary>Fills the account's order; the trade's aggressor is the order unless the house took it.</summary>
    private MarketTrade FillOrder(AccountOrder order, long price, long quantity, DateTime time, AccountEvents events, bool? aggressorBought = null)
    {
        order.Remaining -= quantity;
        if (order.Remaining == 0)
            order.Status = 4;
        if (!events.Orders.Contains(order))
            events.Orders.Add(order);
        var fill = new Fill(order, price, quantity, time);
        Fills.Add(fill);
        events.Fills.Add(fill);
        var deal = Move(order.Instrument, order.Buy ? quantity : -quantity, order.Instrument.Step * price, time);
        if (deal != null)
            events.Deals.Add(deal);
        return AddTrade(order.Instrument, time, price, quantity, aggressorBought ?? order.Buy);
    }

    /// <summary>Moves the account's position; a position brought to zero is a closed deal and its result realized.</summary>
    private Deal? Move(Instrument instrument, long quantity, decimal price, DateTime time)
    {
        if (!Positions.TryGetValue(instrument, out var position))
            Positions[instrument] = position = new Position();
        Deal? deal = null;
        if (position.Quantity == 0)
            (position.OpenTime, position.OpenPrice, position.EntryPrice, position.MaxQuantity) = (time, price, price, 0);
        var after = position.Quantity + quantity;
        if (Math.Sign(position.Quantity) == Math.Sign(quantity) || position.Quantity == 0)
            position.EntryPrice = (position.EntryPrice * position.Quantity + price * quantity) / after;
        else
        {
            var closed = Math.Min(Math.Abs(quantity), Math.Abs(position.Quantity)) * Math.Sign(position.Quantity);
            var profit = (price - position.EntryPrice) * closed / instrument.Step * instrument.StepCost;
            RealizedPnl += profit;
            if (after == 0 || Math.Sign(after) != Math.Sign(position.Quantity))
            {
                deal = new Deal(Guid.NewGuid().ToString("N"), instrument, position.OpenTime, time, position.OpenPrice, price,
                    position.Quantity > 0, Math.Abs(position.Quantity), position.MaxQuantity, profit);
                // A reversal opens the new side at this price.
                (position.OpenTime, position.OpenPrice, position.EntryPrice, position.MaxQuantity) = (time, price, price, 0);
            }
        }
        position.Quantity = after;
        position.MaxQuantity = Math.Max(position.MaxQuantity, Math.Abs(after));
        return deal;
    }

    public decimal UnrealizedPnl(Board board) => Positions.Where(x => x.Key.Board == board && x.Value.Quantity != 0)
        .Sum(x => (x.Key.Step * LastPrice(x.Key) - x.Value.EntryPrice) * x.Value.Quantity / x.Key.Step * x.Key.StepCost);

    public decimal UsedMargin(Board board) => Positions.Where(x => x.Key.Board == board)
        .Sum(x => Math.Abs(x.Value.Quantity) * x.Key.Step * LastPrice(x.Key) * x.Key.LotSize * 0.2m);
}

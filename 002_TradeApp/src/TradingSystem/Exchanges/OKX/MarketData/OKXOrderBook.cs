using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX;

namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData;

/// <summary>
/// OKX order book. A REST snapshot taken while the socket book is already running (an extra
/// snapshot) is turned into increments against the current sides by OKXOrderBookMapper.
/// </summary>
internal sealed class OKXOrderBook(Symbol symbol) : OrderBook(symbol)
{
    /// <summary>
    /// Set once the first REST snapshot of this book was converted whole; later ones are diffed.
    /// </summary>
    public bool IsExtraSnapshotSet { get; set; }

    private OKXOrderBookUpdate? _extraUpdate;

    /// <summary>
    /// Keeps a REST snapshot (mapped to an extra update) until the next socket update of the book.
    /// </summary>
    public void SetExtraUpdate(OKXOrderBookUpdate update) => Interlocked.Exchange(ref _extraUpdate, update);

    /// <summary>
    /// Hands out the kept extra update once, for the socket update with the given sequence id;
    /// an update taken later than that sequence (a newer snapshot) waits for a later message.
    /// </summary>
    public OKXOrderBookUpdate? TakeExtraUpdate(long sequenceId)
    {
        var update = Volatile.Read(ref _extraUpdate);
        if (update is null || update.LastUpdateId > sequenceId)
            return null;
        return Interlocked.CompareExchange(ref _extraUpdate, null, update) == update ? update : null;
    }

    public override OrderBookUpdate GetCurrentSnapshot() => new OKXOrderBookUpdate()
    {
        LastUpdateId = LastSequenceNumber,
        Asks = Asks,
        Bids = Bids,
        IsSnapshot = true,
    };

    /// <summary>
    /// Returns the levels of the first count entries that differ from the current side, plus the
    /// current levels missing from them with quantity 0, so applying the result gives the entries.
    /// </summary>
    public OrderBookEntry[] ConvertSideToIncrement(OrderBookEntry[] entries, int count, bool isBids)
    {
        var quotes = isBids ? bids : asks;
        var quotesLock = isBids ? BidsLock : AsksLock;
        var result = new List<OrderBookEntry>(count);
        var prices = new HashSet<long>(count);

        quotesLock.EnterReadLock();
        try
        {
            for (var i = 0; i < count; i++)
            {
                var entry = entries[i];
                prices.Add(entry.Price);
                if (!quotes.TryGetValue(entry.Price, out var current) || current.Quantity != entry.Quantity)
                    result.Add(entry);
            }

            foreach (var price in quotes.Keys)
            {
                if (!prices.Contains(price))
                    result.Add(new OrderBookEntry(price, 0L));
            }
        }
        finally
        {
            quotesLock.ExitReadLock();
        }

        return result.ToArray();
    }

    protected override void Clear(bool isForced = false)
    {
        if (IsProcessing || isForced)
            IsExtraSnapshotSet = false;
        base.Clear(isForced);
    }
}

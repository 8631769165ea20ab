/*
 * Carries one order book update: ask and bid levels with its update IDs and flags. Derived types
 * decide, by comparing update IDs, whether the update is valid, stale or to be dropped.
 * CombineUpdates merges another update's levels into this one, and levels already present here
 * take priority by price.
 */
namespace TradeApp.Models.TradingSystem;

internal abstract class OrderBookUpdate
{
    public long LastUpdateId { get; set; }
    public long? PreviousUpdateID { get; set; }
    public OrderBookEntry[] Asks { get; set; } = Array.Empty<OrderBookEntry>();
    public OrderBookEntry[] Bids { get; set; } = Array.Empty<OrderBookEntry>();

    public bool IsSnapshot { get; set; }

    public bool IsExtraUpdate { get; set; }

    public abstract bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID);

    public abstract bool IsIncrementUpdateValid(long previousUpdateID);
    
    public abstract bool ShouldBeDropped(long previousUpdateID);

    public abstract bool ShouldBeDroppedByDOM(long previousUpdateID);

    public virtual OrderBookUpdate WithoutAppliedChanges(long previousUpdateID)
    {
        return this;
    }

    internal void CombineUpdates(OrderBookUpdate update)
    {
        var existingAsks = new HashSet<long>(Asks.Length + update.Asks.Length);
        var combinedAsks = new List<OrderBookEntry>(Asks.Length + update.Asks.Length);
        
        foreach (var ask in Asks)
        {
            existingAsks.Add(ask.Price);
            combinedAsks.Add(ask);
        }
        
        foreach (var ask in update.Asks)
        {
            // Add returns false for a price already seen, so only prices new to this update are
            // appended. With asks at 100 here and asks at 100 and 101 in update, the result keeps
            // this update's 100 entry and adds 101.
            if (existingAsks.Add(ask.Price))
                combinedAsks.Add(ask);
        }
        
        var existingBids = new HashSet<long>(Bids.Length + update.Bids.Length);
        var combinedBids = new List<OrderBookEntry>(Bids.Length + update.Bids.Length);
        
        foreach (var bid in Bids)
        {
            existingBids.Add(bid.Price);
            combinedBids.Add(bid);
        }
        
        foreach (var bid in update.Bids)
        {
            if (existingBids.Add(bid.Price))
                combinedBids.Add(bid);
        }
        
        // An empty merge uses the shared empty array instead of allocating a zero-length one.
        Asks = combinedAsks.Count > 0 
            ? combinedAsks.ToArray() 
            : Array.Empty<OrderBookEntry>();
        Bids = combinedBids.Count > 0 
            ? combinedBids.ToArray() 
            : Array.Empty<OrderBookEntry>();
    }
}

/*
 * Declares order book entries and one book update, either a snapshot or an increment, that carries
 * asks, bids and update IDs. Its check methods take the previous or last snapshot update ID, so
 * the caller can decide whether to apply or drop the update.
 */
using System.Collections.Generic;

namespace TradeApp.TradingSystem.Interfaces.Data
{
    public interface IOrderBookEntry
    {
        long Quantity { get; }
        long Price { get; }
    }
    
    interface IOrderBookUpdate
    {
        long LastUpdateId { get; set; }
        long? PreviousUpdateID { get; }
        List<IOrderBookEntry> Asks { get; }
        List<IOrderBookEntry> Bids { get; }
        bool IsSnapshot { get; set;  }

        bool IsIncrementUpdateValid(long previousUpdateID);
        bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID);
        bool ShouldBeDropped(long previousUpdateID);
        bool ShouldBeDroppedByDOM(long previousUpdateID);

    }
}

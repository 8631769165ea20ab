/*
 * Adds BinanceAlpha's update-ID bounds to the generic OrderBookUpdate. The order book uses them to
 * decide whether a depth increment lines up with the snapshot or with the previous increment, or
 * must be discarded.
 */
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha
{
    internal sealed class BinanceAlphaSpotOrderBookUpdate : OrderBookUpdate
    {
        public long? VisibilityPrice { get; set; }
        public long VisibilityVersion { get; set; }

        public long? SnapshotGeneration { get; set; }

        public long FirstUpdateId { get; set; }
        public long LastInStreamUpdateId { get; set; }

        #region OrderBookOperations

        public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
        {
            // A zero snapshot ID accepts any first increment. Otherwise the snapshot ID must lie
            // within the update's range: with First 100 and Last 110, snapshot 105 passes and
            // snapshot 111 fails.
            return lastSnapshotUpdateID == 0 || (FirstUpdateId <= lastSnapshotUpdateID && LastUpdateId >= lastSnapshotUpdateID);
        }

        public override bool IsIncrementUpdateValid(long lastUpdateID)
        {
            // This is the continuity check: the update's LastInStreamUpdateId must equal the last
            // applied update ID exactly.
            return LastInStreamUpdateId == lastUpdateID;
        }

        public override bool ShouldBeDropped(long lastUpdateID)
        {
            // The update is stale when its LastUpdateId is older than the last applied ID.
            return LastUpdateId < lastUpdateID;
        }

        public override bool ShouldBeDroppedByDOM(long lastUpdateID)
        {
            // The update is dropped when the book's last ID is behind this update's
            // LastInStreamUpdateId.
            return lastUpdateID < LastInStreamUpdateId;
        }

        #endregion OrderBookOperations
    }
}


/*
 * Update-id checks that decide whether an Aster depth update starts the local book after a
 * snapshot, extends it, or is discarded.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Aster
{
    internal sealed class AsterOrderBookUpdate : OrderBookUpdate
    {
        public long FirstUpdateId { get; set; }
        public long LastInStreamUpdateId { get; set; }

        public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
        {
            // A zero snapshot id accepts any update; otherwise the update's range must span it,
            // e.g. snapshot 100 accepts 95–105 but not 101–110.
            return lastSnapshotUpdateID == 0L || (FirstUpdateId <= lastSnapshotUpdateID && LastUpdateId >= lastSnapshotUpdateID);
        }

        public override bool IsIncrementUpdateValid(long lastUpdateID)
        {
            // This update's LastInStreamUpdateId must equal the last applied id.
            return LastInStreamUpdateId == lastUpdateID;
        }

        public override bool ShouldBeDropped(long lastUpdateID)
        {
            return LastUpdateId < lastUpdateID;
        }

        public override bool ShouldBeDroppedByDOM(long lastUpdateID)
        {
            return lastUpdateID < LastInStreamUpdateId;
        }
    }
}

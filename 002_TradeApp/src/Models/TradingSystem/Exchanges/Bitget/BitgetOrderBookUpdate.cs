/*
 * Bitget delta rules: the first increment after a snapshot is always accepted, later ones must
 * chain onto the previous update ID, and updates whose last ID is not newer are dropped.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Bitget
{
    internal sealed class BitgetOrderBookUpdate : OrderBookUpdate
    {
        public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
        {
            return true;
        }

        public override bool IsIncrementUpdateValid(long previousUpdateID)
        {
            return PreviousUpdateID == previousUpdateID;
        }

        public override bool ShouldBeDropped(long previousUpdateID)
        {
            return LastUpdateId <= previousUpdateID;
        }

        public override bool ShouldBeDroppedByDOM(long previousUpdateID)
        {
            return ShouldBeDropped(previousUpdateID);
        }
    }
}

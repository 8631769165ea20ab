
/*
 * Sequencing rules for futures order book updates: one is applied only when LastUpdateId is
 * exactly the previous id plus one, and dropped when at or below it.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures
{
    internal sealed class KucoinFuturesOrderBookUpdate : OrderBookUpdate
    {
        public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
        {
            // Snapshot id 100 accepts 101; 102 means a gap.
            return (LastUpdateId == lastSnapshotUpdateID + 1);
        }
        public override bool IsIncrementUpdateValid(long lastUpdateID)
        {
            return (LastUpdateId == lastUpdateID + 1);
        }
        public override bool ShouldBeDropped(long lastUpdateID)
        {
            return (LastUpdateId <= lastUpdateID);
        }
        public override bool ShouldBeDroppedByDOM(long lastUpdateID)
        {
            return (LastUpdateId <= lastUpdateID);
        }
    }
}

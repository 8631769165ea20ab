/*
 * UpBit spot order book update whose validation accepts every increment: only the first one after
 * a snapshot is checked, and nothing is dropped.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.UpBit;


internal sealed class UpBitSpotOrderBookUpdate : OrderBookUpdate
{
    /// <summary>
    /// Example: with snapshot 100, an update with LastUpdateId 101 passes and one with 100 fails.
    /// </summary>
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
    {
        return lastSnapshotUpdateID < LastUpdateId;
    }

    public override bool IsIncrementUpdateValid(long previousUpdateID)
    {
        return true;
    }

    public override bool ShouldBeDropped(long previousUpdateID)
    {
        return false;   
    }

    public override bool ShouldBeDroppedByDOM(long previousUpdateID)
    {
        return false;
    }
}

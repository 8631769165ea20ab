/*
 * Futures depth updates must chain exactly: the first ID must be one past the last applied ID, and
 * the last ID must be beyond it. Anything ending at or before that ID is dropped.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Mexc;

internal sealed class MexcFuturesOrderBookUpdate : OrderBookUpdate
{
    internal long FirstUpdateID { get; set; }

    /// <summary>
    /// Example: after 100, update 101–104 passes and 100–104 fails.
    /// </summary>
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID) =>
        FirstUpdateID == lastSnapshotUpdateID + 1 && LastUpdateId > lastSnapshotUpdateID;

    public override bool IsIncrementUpdateValid(long lastUpdateID) =>
        FirstUpdateID == lastUpdateID + 1 && LastUpdateId > lastUpdateID;

    public override bool ShouldBeDropped(long lastUpdateID) =>
        LastUpdateId <= lastUpdateID;

    public override bool ShouldBeDroppedByDOM(long lastUpdateID) =>
        LastUpdateId <= lastUpdateID;
}

/*
 * Validates recorded order book updates as a strict chain, where each update's PreviousUpdateID
 * must equal the last applied ID.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Recording;

internal sealed class RecordedOrderBookUpdate : OrderBookUpdate
{
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
        => PreviousUpdateID == lastSnapshotUpdateID;

    public override bool IsIncrementUpdateValid(long previousUpdateID)
        => PreviousUpdateID == previousUpdateID;

    /// <summary>
    /// For example, with previousUpdateID 100, LastUpdateId 100 is dropped and 101 is kept.
    /// </summary>
    public override bool ShouldBeDropped(long previousUpdateID)
        => LastUpdateId <= previousUpdateID;

    public override bool ShouldBeDroppedByDOM(long previousUpdateID)
        => ShouldBeDropped(previousUpdateID);
}

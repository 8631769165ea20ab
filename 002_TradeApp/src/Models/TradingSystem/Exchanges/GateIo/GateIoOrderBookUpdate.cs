/*
 * Decides, by update-id ranges, whether a Gate.io order-book increment fits a snapshot or the
 * previous update.
 */
using System.Collections.Concurrent;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo;

internal sealed class GateIoOrderBookUpdate : OrderBookUpdate
{
    public long FirstUpdateId { get; set; }

    /// <summary>
    /// A snapshot id of 0 accepts anything. Otherwise the update must span snapshot+1: snapshot 100
    /// accepts first 95 / last 101, but rejects first 102.
    /// </summary>
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID) 
        => lastSnapshotUpdateID == 0 || FirstUpdateId <= (lastSnapshotUpdateID + 1) &&
                                        !(LastUpdateId < lastSnapshotUpdateID + 1);

    public override bool IsIncrementUpdateValid(long previousUpdateID) => FirstUpdateId <= previousUpdateID + 1;

    public override bool ShouldBeDropped(long previousUpdateID) => LastUpdateId < previousUpdateID + 1;

    public override bool ShouldBeDroppedByDOM(long previousUpdateID) => !(previousUpdateID == (FirstUpdateId - 1));
}

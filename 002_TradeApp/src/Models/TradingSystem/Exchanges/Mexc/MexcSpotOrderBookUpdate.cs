namespace TradeApp.Models.TradingSystem.Exchanges.Mexc;

/// <summary>
/// Spot updates carry a version range.
/// </summary>
internal sealed class MexcSpotOrderBookUpdate : OrderBookUpdate
{
    public long FromVersion { get; set; }
    public long ToVersion { get; set; }

    /// <summary>
    /// The first update after a snapshot must cover the snapshot version, e.g. 95..105 is accepted
    /// for snapshot 100.
    /// </summary>
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID) =>
        FromVersion <= lastSnapshotUpdateID && ToVersion >= lastSnapshotUpdateID;

    public override bool IsIncrementUpdateValid(long lastUpdateID) =>
        FromVersion == lastUpdateID + 1;

    public override bool ShouldBeDropped(long lastUpdateID) =>
        ToVersion < lastUpdateID;

    /// <summary>
    /// The DOM drops an update its applied version already holds; one that covers a snapshot's
    /// version (as the first update after it must) goes on to the book's snapshot.
    /// </summary>
    public override bool ShouldBeDroppedByDOM(long lastUpdateID) =>
        ToVersion <= lastUpdateID;
}

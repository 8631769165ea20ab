/*
 * Supplies the update-ID rules that decide whether a BingX futures order book increment is applied
 * or dropped, compared with a snapshot or with the last applied update.
 */
using System.Diagnostics.CodeAnalysis;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX;

[SuppressMessage("Style", "IDE1006:Naming Styles")]
[SuppressMessage("Naming", "CA1707:Identifiers should not contain underscores")]
internal sealed class BingXFuturesOrderBookUpdate : OrderBookUpdate
{
    /// <summary>
    /// A snapshot ID of zero accepts any first increment; otherwise, with snapshot 100, an
    /// increment with ID 100 or later is accepted.
    /// </summary>
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID) => lastSnapshotUpdateID == 0 || LastUpdateId >= lastSnapshotUpdateID;
    /// <summary>
    /// Later increments must strictly advance: with last ID 100, an update of 100 is neither valid
    /// nor dropped, and only 99 or lower is dropped.
    /// </summary>
    public override bool IsIncrementUpdateValid(long lastUpdateID) => LastUpdateId > lastUpdateID;
    public override bool ShouldBeDropped(long lastUpdateID) => LastUpdateId < lastUpdateID;
    public override bool ShouldBeDroppedByDOM(long lastUpdateID) => LastUpdateId < lastUpdateID;
}

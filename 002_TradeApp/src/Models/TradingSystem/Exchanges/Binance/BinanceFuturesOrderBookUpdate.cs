#nullable enable
using TradeApp.Models.TradingSystem.Exchanges.BingX;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance;

/// <summary>
/// Represents a single update to the order book, including price, quantity, and update status.
/// </summary>
internal sealed class BinanceFuturesOrderBookUpdate : OrderBookUpdate
{
    /// <summary> Unique identifier for the first update. </summary>
    public long FirstUpdateId { get; set; }
    /// <summary> Used to verify that the incoming update is the next one in the sequence. </summary>
    public long LastInStreamUpdateId { get; set; }

    /// <summary>
    /// A snapshot id of 0 accepts any first update; otherwise the update's range must cover the
    /// snapshot id.
    /// </summary>
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
    {
        return lastSnapshotUpdateID == 0 || (FirstUpdateId <= lastSnapshotUpdateID && LastUpdateId >= lastSnapshotUpdateID);
    }

    /// <summary>
    /// Each update's previous-id field must equal the last applied id, or the chain is broken.
    /// </summary>
    public override bool IsIncrementUpdateValid(long lastUpdateID)
    {
        return this.LastInStreamUpdateId == lastUpdateID;
    }

    /// <summary>
    /// Updates wholly older than the last applied id are stale and skipped.
    /// </summary>
    public override bool ShouldBeDropped(long lastUpdateID)
    {
        return this.LastUpdateId < lastUpdateID;

    }

    /// <summary>
    /// Drops updates whose previous id lies after the last applied id, meaning a gap.
    /// </summary>
    public override bool ShouldBeDroppedByDOM(long lastUpdateID)
    {
        return lastUpdateID < this.LastInStreamUpdateId;
    }
}

/*
 * Decides how order book updates from Kraken's futures and spot feeds are sequenced against a
 * snapshot and against each other. Futures updates compare LastUpdateId with the previous ID.
 * After a snapshot with ID 100, any update above 100, such as 101, is valid as the first one. Each
 * later update must equal the previous ID plus one, and anything at or below the previous ID is
 * dropped. Spot updates pass every check and are never dropped; they also carry a Checksum
 * property.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Kraken;

internal sealed class KrakenFuturesOrderBookUpdate : OrderBookUpdate
{
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
    {
        return LastUpdateId > lastSnapshotUpdateID;
    }

    public override bool IsIncrementUpdateValid(long previousUpdateID)
    {
        return LastUpdateId == previousUpdateID + 1;
    }

    public override bool ShouldBeDropped(long previousUpdateID)
    {
        return LastUpdateId <= previousUpdateID;
    }

    public override bool ShouldBeDroppedByDOM(long previousUpdateID)
    {
        return LastUpdateId <= previousUpdateID;
    }
}

internal sealed class KrakenSpotOrderBookUpdate : OrderBookUpdate
{
    public uint Checksum { get; set; }

    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
    {
        return true;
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

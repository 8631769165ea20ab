/*
 * Bybit order book update with permissive ordering checks: any first increment after a snapshot is
 * accepted, increments are valid when their ID is at or above the previous one, and only the DOM
 * path drops older updates.
 */
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Newtonsoft.Json;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit;
internal sealed class BybitOrderBookUpdate : OrderBookUpdate
{
    internal long SequenceId { get; set; }

    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
    {
        return true;
    }

    public override bool IsIncrementUpdateValid(long previousUpdateID)
    {
        // Equal IDs count as valid, so with a previous ID of 100, a LastUpdateId of 100 or 101
        // passes and 99 fails.
        return LastUpdateId > previousUpdateID || LastUpdateId == previousUpdateID;
    }

    public override bool ShouldBeDropped(long previousUpdateID)
    {
        return false;
    }

    public override bool ShouldBeDroppedByDOM(long previousUpdateID)
    {
        return LastUpdateId < previousUpdateID;
    }
}

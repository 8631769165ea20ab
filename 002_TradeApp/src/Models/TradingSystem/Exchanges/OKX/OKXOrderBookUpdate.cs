/*
 * Decides whether an OKX order book increment chains onto the book's prior state. An update
 * applies when its PreviousUpdateID equals the last applied or snapshot ID, or when it is flagged
 * IsExtraUpdate.
 */
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;


namespace TradeApp.Models.TradingSystem.Exchanges.OKX;

internal sealed class OKXOrderBookUpdate : OrderBookUpdate
{
    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID)
        => IsExtraUpdate || PreviousUpdateID == lastSnapshotUpdateID;

    public override bool IsIncrementUpdateValid(long previousUpdateID)
        => IsExtraUpdate || PreviousUpdateID == previousUpdateID;

    /// <summary>
    /// A previousUpdateID of -1 keeps every update. With 500, an update whose PreviousUpdateID is
    /// 498 is dropped unless it is flagged IsExtraUpdate.
    /// </summary>
    public override bool ShouldBeDropped(long previousUpdateID)
        => !(IsExtraUpdate || (previousUpdateID == -1) || previousUpdateID == PreviousUpdateID);
    
    public override bool ShouldBeDroppedByDOM(long previousUpdateID) => ShouldBeDropped(previousUpdateID);
}

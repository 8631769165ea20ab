/*
 * Holds Coinbase order book data: snapshot entries, update entries bound to JSON fields, and an
 * update type whose checks depend on a shared synchronization object that can mark a whole stream
 * as invalid. An update is accepted only while that object is valid and the update's sequence IDs
 * chain exactly onto the last applied one.
 */
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;
using Braroro;
using Braroro.JSON;

#pragma warning disable CA1034 // Nested types should not be visible

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase;

public struct CoinbaseOrderbookSnapshotEntry
{
    public decimal Price { readonly get; set; }
    public decimal Quantity { readonly get; set; }
}

internal sealed class CoinbaseOrderBookSynchronization
{
    /// <summary>
    /// Volatile so that a flag cleared on one thread is seen by threads checking updates.
    /// </summary>
    private volatile bool _isValid;

    public CoinbaseOrderBookSynchronization() => IsValid = true;

    public bool IsValid { get => _isValid; set => _isValid = value; }

    public long? LastSequence { get; set; }
}

internal sealed class CoinbaseOrderBookUpdate : OrderBookUpdate
{
    internal CoinbaseOrderBookSynchronization? Synchronization { get; set; }

    public override bool IsFirstProcessedIncrementUpdateValid(long lastSnapshotUpdateID) => IsIncrementUpdateValid(lastSnapshotUpdateID);

    /// <summary>
    /// Example: with lastUpdateID 100, an update with PreviousUpdateID 100 and LastUpdateId 101
    /// passes, while PreviousUpdateID 99, or a null or invalid Synchronization, fails.
    /// </summary>
    public override bool IsIncrementUpdateValid(long lastUpdateID)
    {
        if ((Synchronization?.IsValid ?? false) && PreviousUpdateID == lastUpdateID)
        {
            return LastUpdateId > lastUpdateID;
        }

        return false;
    }

    /// <summary>
    /// Drops the update when synchronization is missing or invalid, or when LastUpdateId does not
    /// exceed lastUpdateID; unlike IsIncrementUpdateValid, it does not look at PreviousUpdateID.
    /// </summary>
    public override bool ShouldBeDropped(long lastUpdateID) => Synchronization?.IsValid != true || !(LastUpdateId > lastUpdateID);

    public override bool ShouldBeDroppedByDOM(long lastUpdateID) => !IsIncrementUpdateValid(lastUpdateID);
}

public sealed record CoinbaseOrderbookUpdateEntry
{
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<CoinbaseOrderBoodSide>))]
    [System.Runtime.Serialization.DataMember(Name = "side")]
    public CoinbaseOrderBoodSide Side { get; set; }

    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    [System.Runtime.Serialization.DataMember(Name = "price_level")]
    public RawDecimal Price { get; set; }

    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    [System.Runtime.Serialization.DataMember(Name = "new_quantity")]
    public RawDecimal Quantity { get; set; }
}

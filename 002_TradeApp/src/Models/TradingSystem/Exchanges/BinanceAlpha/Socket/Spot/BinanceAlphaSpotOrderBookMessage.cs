/*
 * Carries one order book update from the spot socket stream: three update ids, an event time under
 * key E, and bid and ask levels parsed by BinanceOrderBookEntryArrayFormatter. The remaining
 * members give value semantics over all six fields, plus a Clone that copies them. Equality,
 * hashing and Clone act on the Bids and Asks list references, not on the entries inside them.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Binance.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket.Spot;

internal sealed class BinanceAlphaSpotOrderBookMessage()
    : IEquatable<BinanceAlphaSpotOrderBookMessage>
{
    /// <summary>
    /// The pu, U and u keys map to three separate longs, and this class never compares them with
    /// each other.
    /// </summary>
    [DataMember(Name = "pu")]
    public long LastInStreamUpdateId { get; set; }

    [DataMember(Name = "U")]
    public long FirstUpdateId { get; set; }

    [DataMember(Name = "u")]
    public long LastUpdateId { get; set; }

    /// <summary>
    /// Holds the raw E value as a long, with no conversion to a date type.
    /// </summary>
    [DataMember(Name = "E")]
    public long Timestamp { get; set; }

    /// <summary>
    /// Bids and Asks have no initializer, so either side stays null when it is never set, and
    /// readers must handle a null side.
    /// </summary>
    [DataMember(Name = "b")]
    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry>? Bids { get; set; }

    [DataMember(Name = "a")]
    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry>? Asks { get; set; }

    #region ReSharper generated members

    // ReSharper disable NonReadonlyMemberInGetHashCode

    private Type EqualityContract => typeof(BinanceAlphaSpotOrderBookMessage);

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("BinanceAlphaSpotOrderBookMessage");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("LastInStreamUpdateId = ");
        builder.Append(LastInStreamUpdateId.ToString());
        builder.Append(", FirstUpdateId = ");
        builder.Append(FirstUpdateId.ToString());
        builder.Append(", LastUpdateId = ");
        builder.Append(LastUpdateId.ToString());
        builder.Append(", Timestamp = ");
        builder.Append(Timestamp.ToString());
        builder.Append(", Bids = ");
        // Append(object) prints a List's type name rather than its entries, and appends nothing
        // for a null side.
        builder.Append(Bids);
        builder.Append(", Asks = ");
        builder.Append(Asks);
        return true;
    }

    public static bool operator !=(BinanceAlphaSpotOrderBookMessage? left, BinanceAlphaSpotOrderBookMessage? right)
    {
        return !(left == right);
    }

    public static bool operator ==(BinanceAlphaSpotOrderBookMessage? left, BinanceAlphaSpotOrderBookMessage? right)
    {
        // Both null gives true and exactly one null gives false; otherwise Equals compares field
        // by field.
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Starts from the type's hash, then for each of the six fields in declaration order
        // multiplies by -1521134295 and adds that field's hash. A list contributes its reference
        // hash, or zero when it is null.
        return (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
                    EqualityComparer<long>.Default.GetHashCode(LastInStreamUpdateId)) * -1521134295 +
                   EqualityComparer<long>.Default.GetHashCode(FirstUpdateId)) * -1521134295 +
                  EqualityComparer<long>.Default.GetHashCode(LastUpdateId)) * -1521134295 +
                 EqualityComparer<long>.Default.GetHashCode(Timestamp)) * -1521134295 +
                EqualityComparer<List<RawDecimalOrderBookEntry>?>.Default.GetHashCode(Bids)) * -1521134295 +
               EqualityComparer<List<RawDecimalOrderBookEntry>?>.Default.GetHashCode(Asks);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as BinanceAlphaSpotOrderBookMessage);
    }

    public bool Equals(BinanceAlphaSpotOrderBookMessage? other)
    {
        // The ids and timestamp compare by value, but Bids and Asks compare by reference. Two
        // messages parsed from the same JSON into separate lists are therefore not equal.
        return ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract &&
               EqualityComparer<long>.Default.Equals(LastInStreamUpdateId, other.LastInStreamUpdateId) &&
               EqualityComparer<long>.Default.Equals(FirstUpdateId, other.FirstUpdateId) &&
               EqualityComparer<long>.Default.Equals(LastUpdateId, other.LastUpdateId) &&
               EqualityComparer<long>.Default.Equals(Timestamp, other.Timestamp) &&
               EqualityComparer<List<RawDecimalOrderBookEntry>?>.Default.Equals(Bids, other.Bids) &&
               EqualityComparer<List<RawDecimalOrderBookEntry>?>.Default.Equals(Asks, other.Asks);
    }

    /// <summary>
    /// The ids and timestamp are copied by value, but the level lists are shared with the original.
    /// </summary>
    public BinanceAlphaSpotOrderBookMessage Clone()
    {
        return new BinanceAlphaSpotOrderBookMessage(this);
    }

    private BinanceAlphaSpotOrderBookMessage(BinanceAlphaSpotOrderBookMessage original) : this()
    {
        LastInStreamUpdateId = original.LastInStreamUpdateId;
        FirstUpdateId = original.FirstUpdateId;
        LastUpdateId = original.LastUpdateId;
        Timestamp = original.Timestamp;
        // Only the list references are copied, so editing the clone's Bids or Asks changes the
        // original's too.
        Bids = original.Bids;
        Asks = original.Asks;
    }

    // ReSharper restore NonReadonlyMemberInGetHashCode

    #endregion

    // End of ReSharper generated members
}

/*
 * Defines data contracts for KuCoin futures REST payloads: public trades, the user's own fills,
 * and margin-mode results with their per-symbol errors. SpanJson fills them from the JSON keys
 * named in DataMember, using custom converters for decimals, long timestamps, pooled strings and
 * nullable enums. Each class hand-writes record-style value equality: Equals checks the runtime
 * type and then every property in turn, and GetHashCode folds the same values in the same order.
 * The == and != operators route through Equals, and ToString builds a brace-wrapped "Name = value"
 * listing through PrintMembers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

/// <summary>
/// One public trade. The price is decoded through SpanDecimalConverter, size is read as a decimal
/// with no custom converter, side is a non-null enum, and ts is converted from a long into a
/// DateTime.
/// </summary>
[DataContract]
internal sealed class KucoinFuturesTrade : IEquatable<KucoinFuturesTrade>
{
    /// <summary>
    /// Returns the runtime type; Equals requires both sides to report the same type before any
    /// property is compared.
    /// </summary>
    private Type EqualityContract => GetType();

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "price")]
    public decimal Price { get; set; }

    [DataMember(Name = "size")]
    public decimal Quantity { get; set; }

    [DataMember(Name = "side")]
    public KucoinOrderSide Side { get; set; }

    [DataMember(Name = "ts")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Produces text such as "KucoinFuturesTrade { Price = ..., Timestamp = ... }"; the space
    /// before the closing brace is added only because PrintMembers returns true.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(nameof(KucoinFuturesTrade));
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, so deeply
        // nested ToString calls fail with that exception instead of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Price = ");
        // Decimal and DateTime values are formatted with the current culture, so the same trade
        // can print differently on differently configured machines.
        builder.Append(Price.ToString());
        builder.Append(", Quantity = ");
        builder.Append(Quantity.ToString());
        builder.Append(", Side = ");
        builder.Append(Side.ToString());
        builder.Append(", Timestamp = ");
        builder.Append(Timestamp.ToString());
        return true;
    }

    public static bool operator !=(KucoinFuturesTrade? left, KucoinFuturesTrade? right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Two nulls, or the same instance, are equal, and a null left with a non-null right is
    /// unequal. Otherwise the check goes to Equals, which returns false for a null right.
    /// </summary>
    public static bool operator ==(KucoinFuturesTrade? left, KucoinFuturesTrade? right)
    {
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    /// <summary>
    /// Starts from the type's hash, then for each property multiplies the running value by
    /// -1521134295 and adds that property's hash, in the order Equals compares them. The arithmetic
    /// wraps on overflow in the default unchecked context, and decimals equal in value, such as 1.0
    /// and 1.00, hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return (((EqualityContract.GetHashCode() * -1521134295
                  + EqualityComparer<decimal>.Default.GetHashCode(Price)) * -1521134295
                 + EqualityComparer<decimal>.Default.GetHashCode(Quantity)) * -1521134295
                + EqualityComparer<KucoinOrderSide>.Default.GetHashCode(Side)) *
               -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(Timestamp);
    }

    public override bool Equals(object? obj)
    {
        // The as-cast turns null or an object of another type into null, so those arguments yield
        // false.
        return Equals(obj as KucoinFuturesTrade);
    }

    public bool Equals(KucoinFuturesTrade? other)
    {
        return ReferenceEquals(this, other) ||
               other is not null && EqualityContract == other.EqualityContract &&
               EqualityComparer<decimal>.Default.Equals(Price, other.Price) &&
               EqualityComparer<decimal>.Default.Equals(Quantity, other.Quantity) &&
               EqualityComparer<KucoinOrderSide>.Default.Equals(Side, other.Side) &&
               EqualityComparer<DateTime>.Default.Equals(Timestamp, other.Timestamp);
    }
}

/// <summary>
/// One of the user's own futures fills. Size is read as a whole number of contracts into an int,
/// side is nullable and read through a nullable-enum converter, and symbol goes through a pooling
/// converter.
/// </summary>
[DataContract]
internal sealed class KucoinFuturesUserTrade : IEquatable<KucoinFuturesUserTrade>
{
    private Type EqualityContract => GetType();

    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<KucoinOrderSide?>))]
    [DataMember(Name = "side")]
    public KucoinOrderSide? Side { get; set; }

    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "size")]
    public int ContractQuantity { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "fee")]
    public decimal Fee { get; set; }

    [DataMember(Name = "tradeTime")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime DateTime { get; set; }

    /// <summary>
    /// Starts Symbol as an empty string so a new instance does not begin with a null symbol.
    /// </summary>
    public KucoinFuturesUserTrade()
    {
        Symbol = string.Empty;
    }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(nameof(KucoinFuturesUserTrade));
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Symbol = ");
        // Casting to object selects the Append overload that appends nothing for null. A null Side
        // prints as an empty string, because a nullable's ToString returns empty when it has no
        // value.
        builder.Append((object?)Symbol);
        builder.Append(", Side = ");
        builder.Append(Side.ToString());
        builder.Append(", Price = ");
        builder.Append(Price.ToString());
        builder.Append(", ContractQuantity = ");
        builder.Append(ContractQuantity.ToString());
        builder.Append(", Fee = ");
        builder.Append(Fee.ToString());
        builder.Append(", DateTime = ");
        builder.Append(DateTime.ToString());
        return true;
    }

    public static bool operator !=(KucoinFuturesUserTrade? left, KucoinFuturesUserTrade? right)
    {
        return !(left == right);
    }

    public static bool operator ==(KucoinFuturesUserTrade? left, KucoinFuturesUserTrade? right)
    {
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Seven values are folded: the type first, then the six properties in Equals order. A null
        // Side contributes 0, which is what the default comparer returns for a nullable without a
        // value.
        return (((((EqualityContract.GetHashCode() * -1521134295
                  + EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295
                 + EqualityComparer<KucoinOrderSide?>.Default.GetHashCode(Side)) * -1521134295 +
                EqualityComparer<decimal>.Default.GetHashCode(Price)) * -1521134295 +
               EqualityComparer<int>.Default.GetHashCode(ContractQuantity)) * -1521134295 +
              EqualityComparer<decimal>.Default.GetHashCode(Fee)) * -1521134295 +
             EqualityComparer<DateTime>.Default.GetHashCode(DateTime);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as KucoinFuturesUserTrade);
    }

    public bool Equals(KucoinFuturesUserTrade? other)
    {
        // A null Side equals only another null Side, and symbols are compared ordinally and
        // case-sensitively by the default string comparer.
        return ReferenceEquals(this, other) ||
               other is not null && EqualityContract == other.EqualityContract &&
               EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) &&
               EqualityComparer<KucoinOrderSide?>.Default.Equals(Side, other.Side) &&
               EqualityComparer<decimal>.Default.Equals(Price, other.Price) &&
               EqualityComparer<int>.Default.Equals(ContractQuantity, other.ContractQuantity) &&
               EqualityComparer<decimal>.Default.Equals(Fee, other.Fee) &&
               EqualityComparer<DateTime>.Default.Equals(DateTime, other.DateTime);
    }
}

/// <summary>
/// Wraps the errors list of a margin-mode response; the list is nullable and has no initializer, so
/// it is null until set.
/// </summary>
[DataContract]
internal sealed class KucoinMarginModeData : IEquatable<KucoinMarginModeData>
{
    private Type EqualityContract => GetType();

    [DataMember(Name = "errors")]
    public List<KucoinMarginModeErrorData>? Errors { get; set; }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(nameof(KucoinMarginModeData));
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Errors = ");
        // List does not override ToString, so this prints the list's type name rather than its
        // entries, and prints nothing when Errors is null.
        builder.Append((object?)Errors);
        return true;
    }

    public static bool operator !=(KucoinMarginModeData? left, KucoinMarginModeData? right)
    {
        return !(left == right);
    }

    public static bool operator ==(KucoinMarginModeData? left, KucoinMarginModeData? right)
    {
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        // The list's default hash is its identity hash, not a hash of its entries.
        return EqualityContract.GetHashCode() * -1521134295 +
               EqualityComparer<List<KucoinMarginModeErrorData>?>.Default.GetHashCode(Errors);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as KucoinMarginModeData);
    }

    public bool Equals(KucoinMarginModeData? other)
    {
        // List does not override Equals, so the default comparer checks reference identity. Two
        // instances holding separate lists with the same errors compare unequal, while two null
        // lists compare equal.
        return ReferenceEquals(this, other) ||
               other is not null && EqualityContract == other.EqualityContract &&
               EqualityComparer<List<KucoinMarginModeErrorData>?>.Default.Equals(Errors, other.Errors);
    }
}

/// <summary>
/// One error entry from the margin-mode response: a code, a message and the symbol it applies to,
/// all held as strings.
/// </summary>
[DataContract]
internal sealed class KucoinMarginModeErrorData : IEquatable<KucoinMarginModeErrorData>
{
    private Type EqualityContract => GetType();

    [DataMember(Name = "code")]
    public string Code { get; set; }

    [DataMember(Name = "msg")]
    public string Message { get; set; }

    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    /// <summary>
    /// All three strings start empty rather than null.
    /// </summary>
    public KucoinMarginModeErrorData()
    {
        Code = string.Empty;
        Message = string.Empty;
        Symbol = string.Empty;
    }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(nameof(KucoinMarginModeErrorData));
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Code = ");
        builder.Append((object?)Code);
        builder.Append(", Message = ");
        builder.Append((object?)Message);
        builder.Append(", Symbol = ");
        builder.Append((object?)Symbol);
        return true;
    }

    public static bool operator !=(KucoinMarginModeErrorData? left, KucoinMarginModeErrorData? right)
    {
        return !(left == right);
    }

    public static bool operator ==(KucoinMarginModeErrorData? left, KucoinMarginModeErrorData? right)
    {
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Folds the type and the three strings in Code, Message, Symbol order, matching Equals.
        return ((EqualityContract.GetHashCode() * -1521134295
                + EqualityComparer<string>.Default.GetHashCode(Code)) * -1521134295 +
               EqualityComparer<string>.Default.GetHashCode(Message)) * -1521134295 +
               EqualityComparer<string>.Default.GetHashCode(Symbol);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as KucoinMarginModeErrorData);
    }

    public bool Equals(KucoinMarginModeErrorData? other)
    {
        // Two errors match only when code, message and symbol are all equal by ordinal string
        // comparison.
        return ReferenceEquals(this, other) ||
               other is not null && EqualityContract == other.EqualityContract &&
               EqualityComparer<string>.Default.Equals(Code, other.Code) &&
               EqualityComparer<string>.Default.Equals(Message, other.Message) &&
               EqualityComparer<string>.Default.Equals(Symbol, other.Symbol);
    }
}

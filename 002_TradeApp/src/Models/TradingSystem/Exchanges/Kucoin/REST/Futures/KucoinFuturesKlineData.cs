/*
 * Represents one futures candle: an open time, open, close, high and low prices, and a
 * whole-number volume. Reading from JSON is handed to KucoinFuturesKlineDataFormatter for the
 * whole type, which is why the properties carry no key names. The other members give value
 * semantics over all six properties, and equality, hashing, printing and cloning stay consistent
 * with each other.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

/// <summary>
/// The formatter handles the whole type, so JSON layout changes belong there; renaming these
/// properties does not change what is read.
/// </summary>
[JsonCustomSerializer(typeof(KucoinFuturesKlineDataFormatter))]
internal sealed class KucoinFuturesKlineData : IEquatable<KucoinFuturesKlineData>
{

    public long Time { get; set; } = default!;
    public decimal OpenPrice { get; set; } = default!;
    public decimal ClosePrice { get; set; } = default!;
    public decimal HighPrice { get; set; } = default!;
    public decimal LowPrice { get; set; } = default!;
    /// <summary>
    /// Volume is a long, so any fractional volume cannot be held here.
    /// </summary>
    public long Volume { get; set; } = default!;
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("KucoinFuturesKlineData");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    private bool PrintMembers(StringBuilder builder)
    {
        // Guards against deep recursion by throwing InsufficientExecutionStackException instead of
        // overflowing the stack; decimal values print in the current culture.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Time = ");
        builder.Append(this.Time.ToString());
        builder.Append(", OpenPrice = ");
        builder.Append(this.OpenPrice.ToString());
        builder.Append(", ClosePrice = ");
        builder.Append(this.ClosePrice.ToString());
        builder.Append(", HighPrice = ");
        builder.Append(this.HighPrice.ToString());
        builder.Append(", LowPrice = ");
        builder.Append(this.LowPrice.ToString());
        builder.Append(", Volume = ");
        builder.Append(this.Volume.ToString());
        return true;
    }
    public static bool operator !=(KucoinFuturesKlineData? left, KucoinFuturesKlineData? right)
    {
        return !(left == right);
    }

    public static bool operator ==(KucoinFuturesKlineData? left, KucoinFuturesKlineData? right)
    {
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Folds the type hash and then all six properties in declaration order using hash *
        // -1521134295 + fieldHash.
        return ((((((EqualityComparer<Type>.Default.GetHashCode(typeof(KucoinFuturesKlineData)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Time)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(OpenPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(ClosePrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(HighPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(LowPrice)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Volume));
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as KucoinFuturesKlineData);
    }

    public bool Equals(KucoinFuturesKlineData? other)
    {
        // Requires the same runtime type and matching values in all six fields; a candle with
        // ClosePrice 1.50 equals one with 1.5 because decimal compares by value.
        return ReferenceEquals(this, other) || other is not null && typeof(KucoinFuturesKlineData) == other.GetType() && EqualityComparer<long>.Default.Equals(Time, other.Time) && EqualityComparer<decimal>.Default.Equals(OpenPrice, other.OpenPrice) && EqualityComparer<decimal>.Default.Equals(ClosePrice, other.ClosePrice) && EqualityComparer<decimal>.Default.Equals(HighPrice, other.HighPrice) && EqualityComparer<decimal>.Default.Equals(LowPrice, other.LowPrice) && EqualityComparer<long>.Default.Equals(Volume, other.Volume);
    }

    public KucoinFuturesKlineData Clone()
    {
        return new KucoinFuturesKlineData(this);
    }

    /// <summary>
    /// A member-by-member copy of all six value-type properties, so the clone shares no state with
    /// the original.
    /// </summary>
    private KucoinFuturesKlineData(KucoinFuturesKlineData original)
    {
        Time = original.Time;
        OpenPrice = original.OpenPrice;
        ClosePrice = original.ClosePrice;
        HighPrice = original.HighPrice;
        LowPrice = original.LowPrice;
        Volume = original.Volume;
    }

    /// <summary>
    /// Written out because the private copy constructor removes the implicit parameterless one.
    /// </summary>
    public KucoinFuturesKlineData()
    {
    }
}

/*
 * Holds a taker fee rate read from the JSON key taker through SpanDecimalConverter. Equality,
 * hashing, printing and cloning are all built on that one decimal together with a fixed contract
 * type. Clone goes through the private copy constructor, and the public parameterless constructor
 * leaves the rate at zero until it is set.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

using System;
using System.Collections.Generic;
using System.Text;

using Braroro.JSON;

using SpanJson;
using System.Runtime.Serialization;

public sealed class OKXFeeRate : IEquatable<OKXFeeRate>
{
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "taker")]
    public decimal TakerFeeRate { get; set; }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("OKXFeeRate");
        sb.Append(" { ");
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }
        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("TakerFeeRate = ");
        // decimal.ToString uses the current culture, so the decimal separator in the printed text
        // can differ between machines.
        builder.Append(this.TakerFeeRate.ToString());
        return true;
    }

    public static bool operator !=(OKXFeeRate? left, OKXFeeRate? right)
    {
        return !(left == right);
    }

    public static bool operator ==(OKXFeeRate? left, OKXFeeRate? right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Equal decimals such as 0.10 and 0.1 also give the same hash, which keeps hashing in line
        // with Equals.
        return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract)
            * -1521134295)
            + EqualityComparer<decimal>.Default.GetHashCode(this.TakerFeeRate);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as OKXFeeRate);
    }

    public bool Equals(OKXFeeRate? other)
    {
        // Decimal equality compares numeric value, so rates of 0.10 and 0.1 count as equal even
        // though they print differently.
        return ReferenceEquals(this, other)
            || (other is not null
                && this.EqualityContract == other.EqualityContract
                && EqualityComparer<decimal>.Default.Equals(this.TakerFeeRate, other.TakerFeeRate));
    }

    Type EqualityContract
    {
        get => typeof(OKXFeeRate);
    }

    public OKXFeeRate Clone()
    {
        return new OKXFeeRate(this);
    }

    /// <summary>
    /// Only the rate is copied; since decimal is a value type, the clone's rate can be changed
    /// without touching the original.
    /// </summary>
    private OKXFeeRate(OKXFeeRate original)
    {
        TakerFeeRate = original.TakerFeeRate;
    }

    public OKXFeeRate()
    {
    }
}

/*
 * Carries one leverage entry read from a JSON response: the instrument id as Symbol, the leverage
 * as a nullable int, and the margin mode as an enum. Equals compares the contract type and all
 * three members in order. GetHashCode folds the same values one after another, so equal objects
 * hash alike. ToString prints every member, and Clone copies them through the private copy
 * constructor.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

using System;
using System.Collections.Generic;
using System.Text;

using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

using Braroro.JSON;

using SpanJson;
using System.Runtime.Serialization;

internal sealed class OKXLeverageResponse : IEquatable<OKXLeverageResponse>
{
    [DataMember(Name = "instId")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    /// <summary>
    /// Leverage is nullable, so a missing or null lever value can be told apart from a real number.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    [DataMember(Name = "lever")]
    public int? Leverage { get; set; }

    /// <summary>
    /// Without a mgnMode value this keeps the enum's default.
    /// </summary>
    [DataMember(Name = "mgnMode")]
    public OKXMarginMode MarginMode { get; set; }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("OKXLeverageResponse");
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
        builder.Append("Symbol = ");
        builder.Append((object?)this.Symbol);
        builder.Append(", Leverage = ");
        // Nullable ToString returns an empty string when there is no value, so a missing leverage
        // prints as "Leverage = ,".
        builder.Append(this.Leverage.ToString());
        builder.Append(", MarginMode = ");
        builder.Append(this.MarginMode.ToString());
        return true;
    }

    public static bool operator !=(OKXLeverageResponse? left, OKXLeverageResponse? right)
    {
        return !(left == right);
    }

    public static bool operator ==(OKXLeverageResponse? left, OKXLeverageResponse? right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    public override int GetHashCode()
    {
        // Each step multiplies the running hash by the same constant and adds the next member's
        // hash, so the order of members changes the result.
        return (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract)
            * -1521134295)
            + EqualityComparer<string?>.Default.GetHashCode(this.Symbol))
            * -1521134295)
            + EqualityComparer<int?>.Default.GetHashCode(this.Leverage))
            * -1521134295)
            + EqualityComparer<OKXMarginMode>.Default.GetHashCode(this.MarginMode);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as OKXLeverageResponse);
    }

    public bool Equals(OKXLeverageResponse? other)
    {
        // The comparisons stop at the first mismatch, with the contract type checked first, then
        // Symbol, Leverage and MarginMode.
        return ReferenceEquals(this, other)
            || (other is not null
                && this.EqualityContract == other.EqualityContract
                && EqualityComparer<string?>.Default.Equals(this.Symbol, other.Symbol)
                && EqualityComparer<int?>.Default.Equals(this.Leverage, other.Leverage)
                && EqualityComparer<OKXMarginMode>.Default.Equals(this.MarginMode, other.MarginMode));
    }

    Type EqualityContract
    {
        get => typeof(OKXLeverageResponse);
    }

    public OKXLeverageResponse Clone()
    {
        return new OKXLeverageResponse(this);
    }

    private OKXLeverageResponse(OKXLeverageResponse original)
    {
        Symbol = original.Symbol;
        Leverage = original.Leverage;
        MarginMode = original.MarginMode;
    }

    public OKXLeverageResponse()
    {
        // Symbol starts as an empty string, so the non-nullable property is not null before
        // deserialization or a caller sets it.
        Symbol = string.Empty;
    }
}

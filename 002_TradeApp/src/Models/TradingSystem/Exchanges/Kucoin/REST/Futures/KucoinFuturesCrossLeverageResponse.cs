/*
 * Carries the result of a cross-margin leverage query: a symbol and a decimal leverage, each read
 * through its own custom SpanJson converter. The remaining members give value semantics over those
 * two properties, with equality, hashing, printing and cloning kept in step with each other.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

internal sealed class KucoinFuturesCrossLeverageResponse : IEquatable<KucoinFuturesCrossLeverageResponse>
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [System.Runtime.Serialization.DataMember(Name = "symbol")]
	public string? Symbol { get; set; } = string.Empty;
    
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [System.Runtime.Serialization.DataMember(Name = "leverage")]
	public decimal Leverage { get; set; } = default!;
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("KucoinFuturesCrossLeverageResponse");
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
        builder.Append(this.Symbol);
        builder.Append(", Leverage = ");
        // decimal.ToString uses the current culture, so the printed leverage can read "12.5" on
        // one machine and "12,5" on another.
        builder.Append(this.Leverage.ToString());
        return true;
    }
    public static bool operator !=(KucoinFuturesCrossLeverageResponse? left, KucoinFuturesCrossLeverageResponse? right)
    {
        return !(left == right);
    }

    public static bool operator ==(KucoinFuturesCrossLeverageResponse? left, KucoinFuturesCrossLeverageResponse? right)
    {
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Combines the type hash with Symbol and then Leverage using the same multiply-and-add
        // step, matching the two fields Equals checks.
        return ((EqualityComparer<Type>.Default.GetHashCode(typeof(KucoinFuturesCrossLeverageResponse)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Symbol)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Leverage));
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as KucoinFuturesCrossLeverageResponse);
    }

    public bool Equals(KucoinFuturesCrossLeverageResponse? other)
    {
        // Decimal equality compares numeric value and ignores scale, so a Leverage of 10 equals
        // 10.0; decimal hashing agrees, so such objects also share a hash.
        return ReferenceEquals(this, other) || other is not null && typeof(KucoinFuturesCrossLeverageResponse) == other.GetType() && EqualityComparer<string?>.Default.Equals(Symbol, other.Symbol) && EqualityComparer<decimal>.Default.Equals(Leverage, other.Leverage);
    }

    public KucoinFuturesCrossLeverageResponse Clone()
    {
        return new KucoinFuturesCrossLeverageResponse(this);
    }

    /// <summary>
    /// Copies both properties; used only by Clone.
    /// </summary>
    private KucoinFuturesCrossLeverageResponse(KucoinFuturesCrossLeverageResponse original)
    {
        Symbol = original.Symbol;
        Leverage = original.Leverage;
    }

    /// <summary>
    /// Needed because the private copy constructor suppresses the implicit parameterless
    /// constructor.
    /// </summary>
    public KucoinFuturesCrossLeverageResponse()
    {
    }
}

/*
 * Wraps a list of candles whose JSON form is handled by the formatter named in the attribute
 * below, rather than by mapping properties. Equality, hashing and Clone all act on the list
 * reference, not on the candles inside it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;

[global::SpanJson.JsonCustomSerializer(typeof(global::TradeApp.TradingSystem.Exchanges.Kraken.JsonFormatters.KrakenSpotKlineFormatter))]
internal sealed class KrakenSpotKlines : global::System.IEquatable<KrakenSpotKlines>
{
    public KrakenSpotKlines()
    {
    }

    /// <summary>
    /// Starts as an empty list, so a new instance never has a null Klines unless one is assigned.
    /// </summary>
    public List<KrakenSpotKline> Klines { get; set; } = new List<KrakenSpotKline>();
    
    /// <summary>Returns a string that represents the current object.</summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString()
    {
        var sb = new global::System.Text.StringBuilder();
        sb.Append("KrakenSpotKlines");
        sb.Append(" { ");
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }
    
    private bool PrintMembers(global::System.Text.StringBuilder builder)
    {
        global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Klines = ");
        // List does not override ToString, so this appends the list's type name rather than the
        // candles' values.
        builder.Append((object?)Klines);
        return true;
    }
    
    public static bool operator !=(KrakenSpotKlines? left, KrakenSpotKlines? right) => !(left == right);
    
    public static bool operator ==(KrakenSpotKlines? left, KrakenSpotKlines? right) => (object?) left == right || (left?.Equals(right) ?? false);
    
    public override int GetHashCode() => global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<KrakenSpotKline>>.Default.GetHashCode(Klines);
    
    public override bool Equals(object? obj) => Equals(obj as KrakenSpotKlines);
    
    /// <summary>
    /// List uses reference equality, so two wrappers holding different lists with identical klines
    /// compare unequal, and their hashes generally differ too.
    /// </summary>
    public bool Equals(KrakenSpotKlines? other) => (object?) this == other || ((object?) other is not null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<global::System.Collections.Generic.List<KrakenSpotKline>>.Default.Equals(Klines, other.Klines));
    
    public KrakenSpotKlines Clone() => new KrakenSpotKlines(this);
    
    private KrakenSpotKlines(KrakenSpotKlines original)
    {
        // The clone receives the same list object, so adding or removing a kline through either
        // instance is seen by both.
        Klines = original.Klines;
    }
    
    private global::System.Type EqualityContract => typeof(KrakenSpotKlines);
}

/*
 * Holds one integer read from the "unixtime" field of a server-time response and gives it value
 * semantics. Two instances are equal, and hash alike, exactly when their ServerTime values match.
 * Clone copies that number into a new object, and ToString renders it through a helper that writes
 * the member list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST;

/// <summary>
/// Server time info.
/// </summary>
internal sealed class KrakenServerTime : global::System.IEquatable<KrakenServerTime>
{
    public KrakenServerTime()
    {
    }

    /// <summary>
    /// Server timestamp.
    /// </summary>
    [global::System.Runtime.Serialization.DataMemberAttribute(Name = "unixtime")]
    public long ServerTime
    {
        get;
        set;
    }
    
    /// <summary>Returns a string that represents the current object.</summary>
    /// <returns>A string that represents the current object.</returns>
    public override string ToString()
    {
        var sb = new global::System.Text.StringBuilder();
        sb.Append("KrakenServerTime");
        sb.Append(" { ");
        // PrintMembers always returns true, so a space always comes before the closing brace: a
        // ServerTime of 42 prints as "KrakenServerTime { ServerTime = 42 }".
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }
    
    private bool PrintMembers(global::System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when
        // printing is reached through very deep nesting.
        global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("ServerTime = ");
        builder.Append(ServerTime.ToString());
        return true;
    }
    
    public static bool operator !=(KrakenServerTime? left, KrakenServerTime? right) => !(left == right);
    
    /// <summary>
    /// The reference check comes first and covers the both-null and same-instance cases; a null
    /// left with a non-null right yields false through the null-conditional without calling Equals.
    /// </summary>
    public static bool operator ==(KrakenServerTime? left, KrakenServerTime? right) => (object?) left == right || (left?.Equals(right) ?? false);
    
    public override int GetHashCode() => global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(ServerTime);
    
    public override bool Equals(object? obj) => Equals(obj as KrakenServerTime);
    
    /// <summary>
    /// The class is sealed, so once other is a non-null KrakenServerTime the type check passes and
    /// the result rests on ServerTime alone.
    /// </summary>
    public bool Equals(KrakenServerTime? other) => (object?) this == other || ((object?) other is not null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<long>.Default.Equals(ServerTime, other.ServerTime));
    
    public KrakenServerTime Clone() => new KrakenServerTime(this);
    
    private KrakenServerTime(KrakenServerTime original)
    {
        ServerTime = original.ServerTime;
    }
    
    private global::System.Type EqualityContract => typeof(KrakenServerTime);
}

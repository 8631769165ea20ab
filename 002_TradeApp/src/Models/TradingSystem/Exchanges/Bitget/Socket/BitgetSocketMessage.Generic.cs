/*
 * Extends the socket message with a typed "data" payload, so equality, hashing and ToString cover
 * Action and Args from the base followed by Data, e.g. "BitgetSocketMessage { Action = ..., Args =
 * ..., Data = ... }".
 */
using System.Text;
#nullable enable
#pragma warning disable format

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

internal sealed record BitgetSocketMessage<T> : BitgetSocketMessage, IEquatable<BitgetSocketMessage<T>>
{
    /// <summary>
    /// The base constructor copies Action and Args first; Data is assigned afterwards.
    /// </summary>
    private BitgetSocketMessage(BitgetSocketMessage<T> original) : base(original)
    {
        this.Data = original.Data;
    }

    public BitgetSocketMessage() { }

    /// <summary>
    /// Message data.
    /// </summary>
    [DataMember(Name = "data")]
    public T? Data
    {
        get => field;
        set => field = value;
    } = default;

    /// <summary>
    /// Separates BitgetSocketMessage&lt;T&gt; from the non-generic base and from other T, making
    /// base.Equals reject them.
    /// </summary>
    protected override Type EqualityContract => typeof(BitgetSocketMessage<T>);
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("BitgetSocketMessage");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // The comma is added only when the base printed members.
        if (base.PrintMembers(builder))
            builder.Append(", ");
        {
            builder.Append("Data");
            builder.Append(" = ");
            builder.Append(this.Data);
        }
        return true;
    }

    public override int GetHashCode() => base.GetHashCode() * -1521134295 + System.Collections.Generic.EqualityComparer<T?>.Default.GetHashCode(this.Data);

    /// <summary>
    /// Data is compared via the default comparer of T, so null equals null.
    /// </summary>
    public bool Equals(BitgetSocketMessage<T>? other) => (object?)this == other || (base.Equals(other) && System.Collections.Generic.EqualityComparer<T?>.Default.Equals(this.Data, other.Data));
}

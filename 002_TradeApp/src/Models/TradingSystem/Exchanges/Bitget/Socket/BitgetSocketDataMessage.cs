/*
 * Wraps one deserialized "data" payload of type T and gives it value semantics: ToString prints
 * the payload, equality and hashing compare the type contract and Data, and Clone builds a new
 * wrapper through the private copy constructor. Data is the only state, so every member reads that
 * one field.
 */
using System.Text;
#nullable enable
#pragma warning disable format

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

internal sealed class BitgetSocketDataMessage<T> : IEquatable<BitgetSocketDataMessage<T>>
{
    /// <summary>
    /// Data state.
    /// </summary>
    [DataMember(Name = "data")]
    public T? Data
    {
        get => field;
        set => field = value;
    } = default;

    /// <summary>
    /// Fixed to this closed generic type, so wrappers over different T never compare equal.
    /// </summary>
    private Type EqualityContract => typeof(BitgetSocketDataMessage<T>);
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("BitgetSocketDataMessage");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws instead of overflowing the stack if printing Data recurses deeply, for example
        // through nested wrappers.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        {
            builder.Append("Data");
            builder.Append(" = ");
            builder.Append(this.Data);
        }
        return true;
    }

    public static bool operator !=(BitgetSocketDataMessage<T>? left, BitgetSocketDataMessage<T>? right) => !(left == right);
    public static bool operator ==(BitgetSocketDataMessage<T>? left, BitgetSocketDataMessage<T>? right) => (object?)left == right || (left is not null && left.Equals(right));

    /// <summary>
    /// Null Data hashes as 0 through the default comparer, so two wrappers with null Data share a
    /// hash.
    /// </summary>
    public override int GetHashCode() => System.Collections.Generic.EqualityComparer<System.Type?>.Default.GetHashCode(this.EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<T?>.Default.GetHashCode(this.Data);

    public override bool Equals(object? obj) => this.Equals(obj as BitgetSocketDataMessage<T>);

    public bool Equals(BitgetSocketDataMessage<T>? other) => (object?)this == other || (other is not null && this.EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<T?>.Default.Equals(this.Data, other.Data));

    /// <summary>
    /// Assigns Data into a new wrapper; a reference-type payload is shared between the two, not
    /// duplicated.
    /// </summary>
    public BitgetSocketDataMessage<T> Clone() => new BitgetSocketDataMessage<T>(this);

    private BitgetSocketDataMessage(BitgetSocketDataMessage<T> original)
    {
        this.Data = original.Data;
    }

    public BitgetSocketDataMessage() { }
}

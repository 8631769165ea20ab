/*
 * Holds an immutable key/value string pair with value equality: instances match when their runtime
 * type and both strings are equal (ordinal comparison). ToString renders the pair, and Clone
 * copies both strings into a new instance through the private copy constructor.
 */
using System;
using System.Collections.Generic;

namespace TradeApp.Windows.Chart;

#nullable enable


internal sealed class OverrideMessage : IEquatable<OverrideMessage?>
{
    public OverrideMessage(string key, string value)
    {
        Key = key;
        Value = value;
    }

    public string Key { get; }
    public string Value { get; }

    public override string ToString()
    {
        System.Text.StringBuilder stringBuilder = new("OverrideMessage");
        _ = stringBuilder.Append(" { ");
        // PrintMembers always returns true, so the output reads OverrideMessage { Key = a, Value =
        // b }.
        if (PrintMembers(stringBuilder))
            _ = stringBuilder.Append(' ');
        _ = stringBuilder.Append('}');
        return stringBuilder.ToString();
    }
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing when the stack is
        // nearly exhausted.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        _ = builder.Append("Key = ");
        _ = builder.Append((object?)Key);
        _ = builder.Append(", Value = ");
        _ = builder.Append((object?)Value);
        return true;
    }

    public static bool operator !=(
        OverrideMessage? left,
        OverrideMessage? right
    )
    {
        return !(left == right);
    }

    public static bool operator ==(
        OverrideMessage? left,
        OverrideMessage? right
    )
    {
        // A null left side equals only a null right side; otherwise a reference match
        // short-circuits before Equals.
        return left is null
            ? right is null
            : ReferenceEquals(left, right) || left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Folds the type hash, Key and Value with a repeated multiply-and-add, so instances that
        // compare equal produce the same hash.
        return (
            (
                (
                    EqualityComparer<System.Type>.Default.GetHashCode(
                        typeof(OverrideMessage)
                    ) * -1521134295
                )
                + EqualityComparer<string>.Default.GetHashCode(Key)
            ) * -1521134295
        )
            + EqualityComparer<string>.Default.GetHashCode(Value);
    }

    /// <summary>
    /// Any object that isn't an OverrideMessage becomes null here and compares unequal.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as OverrideMessage);

    public bool Equals(
        OverrideMessage? other
    )
    {
        return ReferenceEquals(this, other)
            || (
                other is not null
                && ((typeof(OverrideMessage)) == (other.GetType()))
                && EqualityComparer<string>.Default.Equals(Key, other.Key)
                && EqualityComparer<string>.Default.Equals(Value, other.Value)
            );
    }

    /// <summary>
    /// The copy is equal to the source but is a separate reference.
    /// </summary>
    public OverrideMessage Clone()
    {
        return new OverrideMessage(this);
    }

    private OverrideMessage(
        OverrideMessage original
    )
    {
        Key = original.Key;
        Value = original.Value;
    }
}

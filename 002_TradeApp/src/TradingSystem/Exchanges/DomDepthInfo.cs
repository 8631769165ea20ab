/*
 * Wraps one integer depth type with value equality, a readable ToString and a copy method, in the
 * shape of a record class: two instances are equal only when both are this exact type and their
 * DepthType values match.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace TradeApp.TradingSystem.Exchanges;

internal sealed class DomDepthInfo : IEquatable<DomDepthInfo>
{
    public DomDepthInfo(int depthType)
    {
        DepthType = depthType;
    }

    private Type EqualityContract => typeof(DomDepthInfo);

    public int DepthType { get; set; }

    /// <summary>
    /// For DepthType 5 this produces "DomDepthInfo { DepthType = 5 }".
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("DomDepthInfo");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("DepthType = ");
        builder.Append(DepthType.ToString());
        return true;
    }

    public static bool operator !=(DomDepthInfo left, DomDepthInfo right) => !(left == right);

    /// <summary>
    /// Two nulls compare equal through ReferenceEquals; a null left operand with a non-null right
    /// yields false.
    /// </summary>
    public static bool operator ==(DomDepthInfo left, DomDepthInfo right) =>
        ReferenceEquals(left, right) || left is not null && left.Equals(right);

    /// <summary>
    /// Combines the type's hash with DepthType's, scaling the first by a constant so both
    /// contribute; equal instances hash equally because both inputs match.
    /// </summary>
    public override int GetHashCode() => EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
        EqualityComparer<int>.Default.GetHashCode(DepthType);

    public override bool Equals(object obj) => this.Equals(obj as DomDepthInfo);

    public bool Equals(DomDepthInfo other) => ReferenceEquals(this, other) || other is not null &&
        EqualityContract == other.EqualityContract &&
        EqualityComparer<int>.Default.Equals(DepthType, other.DepthType);

    /// <summary>
    /// Builds a separate instance through the private copy constructor, so later changes to
    /// DepthType on either one leave the other unchanged.
    /// </summary>
    public DomDepthInfo Clone() => new DomDepthInfo(this);

    private DomDepthInfo(DomDepthInfo original)
    {
        DepthType = original.DepthType;
    }
}

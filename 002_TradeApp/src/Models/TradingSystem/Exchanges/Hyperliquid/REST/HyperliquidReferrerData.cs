using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

/// <summary>
/// List of referral states; starts empty instead of null, so readers can enumerate it without a
/// null check.
/// </summary>
[SuppressMessage("ReSharper", "RedundantCheckBeforeAssignment")]
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
[SuppressMessage("ReSharper", "SuggestVarOrType_SimpleTypes")]
[SuppressMessage("ReSharper", "InheritdocConsiderUsage")]
[DataContract]
internal sealed class HyperliquidReferrerData : IEquatable<HyperliquidReferrerData>
{
    #region Properties

    [DataMember(Name = "referralStates")]
    public HyperliquidReferrerStateData[] ReferrerStatesData { get; set; } = [];

    #endregion Properties

    #region Methods
    public override string ToString()
    {
        var builder = new StringBuilder()
            .Append("HyperliquidReferrerData")
            .Append(" { ");
        if (Builder(builder))
            builder.Append(' ');
        return builder
            .Append('}')
            .ToString();
    }

    private bool Builder(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // An array appends its type name, not its elements, so the printed text never shows the
        // entries.
        builder.Append("ReferrerStatesData = ")
            .Append(ReferrerStatesData);
        return true;
    }

    private Type EqualityContract
        => typeof(HyperliquidReferrerData);

    public static bool operator !=(HyperliquidReferrerData? left, HyperliquidReferrerData? right)
        => !(left == right);

    public static bool operator ==(HyperliquidReferrerData? left, HyperliquidReferrerData? right)
        => left is null ? right is null : left.Equals(right);

    /// <summary>
    /// The default comparer on an array uses reference identity, so two arrays with equal contents
    /// hash and compare as different.
    /// </summary>
    public override int GetHashCode()
        => (EqualityContract.GetHashCode() * -1521134295) + EqualityComparer<HyperliquidReferrerStateData[]>.Default.GetHashCode(ReferrerStatesData);

    public override bool Equals(object? obj)
        => Equals(obj as HyperliquidReferrerData);

    /// <summary>
    /// Equal only when both hold the very same array instance; a deserialized copy with the same
    /// content is not equal.
    /// </summary>
    public bool Equals(HyperliquidReferrerData? other)
        => other is not null
        && EqualityContract == other.EqualityContract
        && EqualityComparer<HyperliquidReferrerStateData[]>.Default.Equals(ReferrerStatesData, other.ReferrerStatesData);

    /// <summary>Creates a shallow copy of this instance; a mutable copy that may be safely modified even after the source instance is no longer in use.</summary>
    /// <remarks>Element objects of the source instance—having reference semantics—are not copied; only the references to them.</remarks>
    public HyperliquidReferrerData Clone()
        => new(this);

    // Clone constructor
    // Specified when the Clone method is defined
    // Used by the Clone method to initialize the properties of the cloned instance
    private HyperliquidReferrerData(HyperliquidReferrerData original)
    {
        // The array is shared, so writing an element through the clone changes the source as well.
        ReferrerStatesData = original.ReferrerStatesData;
    }

    public HyperliquidReferrerData()
    {
    }
    #endregion Methods
}

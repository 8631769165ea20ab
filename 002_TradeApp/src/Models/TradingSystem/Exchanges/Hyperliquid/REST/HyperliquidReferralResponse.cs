using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

/// <summary>
/// Referral reply wrapping an optional referrer state; null when the reply has no state.
/// </summary>
[SuppressMessage("ReSharper", "RedundantCheckBeforeAssignment")]
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
[SuppressMessage("ReSharper", "SuggestVarOrType_SimpleTypes")]
[SuppressMessage("ReSharper", "InheritdocConsiderUsage")]
internal sealed class HyperliquidReferralResponse : IEquatable<HyperliquidReferralResponse>
{
    #region Properties

    [DataMember(Name = "referrerState")]
    public HyperliquidReferrerState? ReferrerState { get; set; }
    #endregion Properties

    #region Methods

    public override string ToString()
    {
        var builder = new StringBuilder()
            .Append("HyperliquidReferralResponse")
            .Append(" { ");
        if (Builder(builder))
            builder.Append(' ');
        return builder
            .Append('}')
            .ToString();
    }

    private bool Builder(StringBuilder builder)
    {
        // Appends the nested state's ToString, or nothing when it is null.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("ReferrerState = ")
            .Append(ReferrerState);
        return true;
    }

    private Type EqualityContract
        => typeof(HyperliquidReferralResponse);

    public static bool operator !=(HyperliquidReferralResponse? left, HyperliquidReferralResponse? right)
        => !(left == right);

    public static bool operator ==(HyperliquidReferralResponse? left, HyperliquidReferralResponse? right)
        => left is null ? right is null : left.Equals(right);

    /// <summary>
    /// A null state hashes to 0; otherwise the state type's own GetHashCode decides.
    /// </summary>
    public override int GetHashCode()
        => (EqualityContract.GetHashCode() * -1521134295) + EqualityComparer<HyperliquidReferrerState?>.Default.GetHashCode(ReferrerState!);

    public override bool Equals(object? obj)
        => Equals(obj as HyperliquidReferralResponse);

    /// <summary>
    /// Equality rests on how HyperliquidReferrerState defines Equals.
    /// </summary>
    public bool Equals(HyperliquidReferralResponse? other)
        => other is not null
        && EqualityContract == other.EqualityContract
        && EqualityComparer<HyperliquidReferrerState?>.Default.Equals(ReferrerState, other.ReferrerState);

    /// <summary>Creates a shallow copy of this instance; a mutable copy that may be safely modified even after the source instance is no longer in use.</summary>
    /// <remarks>Element objects of the source instance—having reference semantics—are not copied; only the references to them.</remarks>
    public HyperliquidReferralResponse Clone()
        => new(this);

    // Clone constructor
    // Specified when the Clone method is defined
    // Used by the Clone method to initialize the properties of the cloned instance
    private HyperliquidReferralResponse(HyperliquidReferralResponse original)
    {
        // Copies only the reference, so the clone and the source share one state object.
        ReferrerState = original.ReferrerState;
    }

    public HyperliquidReferralResponse()
    {
    }
    #endregion Methods
}

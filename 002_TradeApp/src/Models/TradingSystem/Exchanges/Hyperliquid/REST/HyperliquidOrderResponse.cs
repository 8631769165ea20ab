using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

/// <summary>
/// Result of one placed order: resting, filled or error. More than one may be null or empty, and
/// equality treats null as a distinct value.
/// </summary>
[SuppressMessage("ReSharper", "RedundantCheckBeforeAssignment")]
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
[SuppressMessage("ReSharper", "SuggestVarOrType_SimpleTypes")]
[SuppressMessage("ReSharper", "InheritdocConsiderUsage")]
internal sealed class HyperliquidOrderResponse : IEquatable<HyperliquidOrderResponse>
{
    #region Properties
    /// <summary>
    /// Resting order information.
    /// </summary>
    [DataMember(Name = "resting")]
    public HyperliquidOrderResult? PlaceOrderIds { get; set; }

    /// <summary>
    /// Ids of an order that filled at once; null when the order rested or failed.
    /// </summary>
    [DataMember(Name = "filled")]
    public HyperliquidOrderResult? FilledOrderIds { get; set; }

    /// <summary>
    /// Error message if failed.
    /// </summary>
    [DataMember(Name = "error")]
    public string Error { get; set; } = string.Empty;

    #endregion Properties

    #region Methods

    public override string ToString()
    {
        var builder = new StringBuilder()
            .Append("HyperliquidOrderResponse")
            .Append(" { ");
        if (Builder(builder))
            builder.Append(' ');
        return builder
            .Append('}')
            .ToString();
    }

    /// <summary>
    /// Null results append nothing, so a missing result prints as "PlaceOrderIds = , ...".
    /// </summary>
    private bool Builder(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("PlaceOrderIds = ")
            .Append(PlaceOrderIds)
            .Append(", FilledOrderIds = ")
            .Append(FilledOrderIds)
            .Append(", Error = ")
            .Append(Error);
        return true;
    }

    private Type EqualityContract
        => typeof(HyperliquidOrderResponse);

    public static bool operator !=(HyperliquidOrderResponse? left, HyperliquidOrderResponse? right)
        => !(left == right);

    public static bool operator ==(HyperliquidOrderResponse? left, HyperliquidOrderResponse? right)
        => left is null ? right is null : left.Equals(right);

    public override int GetHashCode()
    {
        // The default comparer hashes a null result to 0, so the null-forgiving operator only
        // silences the warning; non-null results hash by their own value.
        var hashCode = EqualityContract.GetHashCode() * -1521134295 + EqualityComparer<HyperliquidOrderResult?>.Default.GetHashCode(PlaceOrderIds!);
        hashCode = (hashCode * -1521134295) + EqualityComparer<HyperliquidOrderResult?>.Default.GetHashCode(FilledOrderIds!);
        hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Error);
        return hashCode;
    }

    public override bool Equals(object? obj)
        => Equals(obj as HyperliquidOrderResponse);

    /// <summary>
    /// Results are compared by value through HyperliquidOrderResult.Equals, not by reference.
    /// </summary>
    public bool Equals(HyperliquidOrderResponse? other)
        => other is not null
        && EqualityContract == other.EqualityContract
        && EqualityComparer<HyperliquidOrderResult?>.Default.Equals(PlaceOrderIds, other.PlaceOrderIds)
        && EqualityComparer<HyperliquidOrderResult?>.Default.Equals(FilledOrderIds, other.FilledOrderIds)
        && EqualityComparer<string>.Default.Equals(Error, other.Error);

    /// <summary>Creates a shallow copy of this instance; a mutable copy that may be safely modified even after the source instance is no longer in use.</summary>
    /// <remarks>Element objects of the source instance—having reference semantics—are not copied; only the references to them.</remarks>
    public HyperliquidOrderResponse Clone()
        => new(this);

    // Clone constructor
    // Specified when the Clone method is defined
    // Used by the Clone method to initialize the properties of the cloned instance
    private HyperliquidOrderResponse(HyperliquidOrderResponse original)
    {
        // Shares the nested result instances with the source; changing one through the copy also
        // changes the source.
        PlaceOrderIds = original.PlaceOrderIds;
        FilledOrderIds = original.FilledOrderIds;
        Error = original.Error;
    }

    public HyperliquidOrderResponse()
    {
    }

    #endregion Methods
}

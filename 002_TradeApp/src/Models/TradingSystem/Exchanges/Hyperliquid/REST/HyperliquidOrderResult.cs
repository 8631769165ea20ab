using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

/// <summary>
/// Order and client ids returned for a resting or filled order; compared by value.
/// </summary>
[SuppressMessage("ReSharper", "RedundantCheckBeforeAssignment")]
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
[SuppressMessage("ReSharper", "SuggestVarOrType_SimpleTypes")]
[SuppressMessage("ReSharper", "InheritdocConsiderUsage")]
[DataContract]
internal sealed class HyperliquidOrderResult : IEquatable<HyperliquidOrderResult>
{
    #region Properties

    /// <summary>
    /// Exchange order id; zero when the reply omitted it.
    /// </summary>
    [DataMember(Name = "oid")]
    public long OrderId { get; set; }

    /// <summary>
    /// Gets or sets the client Id's for this order.
    /// </summary>
    [DataMember(Name = "cloid")]
    public string ClientOrderId { get; set; } = string.Empty;

    #endregion Properties

    #region Methods

    public override string ToString()
    {
        var builder = new StringBuilder()
            .Append("HyperliquidOrderResult")
            .Append(" { ");
        if (Builder(builder))
            builder.Append(' ');
        return builder
            .Append('}')
            .ToString();
    }

    private bool Builder(StringBuilder builder)
    {
        // Guards against stack exhaustion in the same way as the other models' printers.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("OrderId = ")
            .Append(OrderId)
            .Append(", ClientOrderId = ")
            .Append(ClientOrderId);
        return true;
    }

    private Type EqualityContract
        => typeof(HyperliquidOrderResult);

    public static bool operator !=(HyperliquidOrderResult? left, HyperliquidOrderResult? right)
        => !(left == right);

    public static bool operator ==(HyperliquidOrderResult? left, HyperliquidOrderResult? right)
        => left is null ? right is null : left.Equals(right);

    public override int GetHashCode()
    {
        // Same multiply-add hash combine; it must stay consistent with Equals over OrderId and
        // ClientOrderId.
        var hashCode = EqualityContract.GetHashCode() * -1521134295 + EqualityComparer<long>.Default.GetHashCode(OrderId);
        hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(ClientOrderId);
        return hashCode;
    }

    public override bool Equals(object? obj)
        => Equals(obj as HyperliquidOrderResult);

    public bool Equals(HyperliquidOrderResult? other)
        => other is not null
        && EqualityContract == other.EqualityContract
        && EqualityComparer<long>.Default.Equals(OrderId, other.OrderId)
        && EqualityComparer<string>.Default.Equals(ClientOrderId, other.ClientOrderId);

    /// <summary>Creates a shallow copy of this instance; a mutable copy that may be safely modified even after the source instance is no longer in use.</summary>
    /// <remarks>Element objects of the source instance—having reference semantics—are not copied; only the references to them.</remarks>
    public HyperliquidOrderResult Clone()
        => new(this);

    // Clone constructor
    // Specified when the Clone method is defined
    // Used by the Clone method to initialize the properties of the cloned instance
    private HyperliquidOrderResult(HyperliquidOrderResult original)
    {
        // Both members are immutable, so this copy is fully independent of the source.
        OrderId = original.OrderId;
        ClientOrderId = original.ClientOrderId;
    }

    public HyperliquidOrderResult()
    {
    }

    #endregion Methods
}

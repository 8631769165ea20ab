using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

/// <summary>
/// Value-equality model of one open order from the REST reply; equality, hashing, printing and
/// copying all list the same ten properties, so a new property must be added to each of them.
/// </summary>
[SuppressMessage("ReSharper", "RedundantCheckBeforeAssignment")]
[SuppressMessage("ReSharper", "RedundantNameQualifier")]
[SuppressMessage("ReSharper", "SuggestVarOrType_SimpleTypes")]
[SuppressMessage("ReSharper", "InheritdocConsiderUsage")]
internal sealed class HyperliquidOrder : IEquatable<HyperliquidOrder>
{
    #region Properties

    /// <summary>
    /// Gets or sets the symbol for this order.
    /// </summary>
    [DataMember(Name = "coin")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Exchange order id; part of equality, so two snapshots of the same order with a changed size
    /// or time compare unequal.
    /// </summary>
    [DataMember(Name = "oid")]
    public long Id { get; set; }

    /// <summary>
    /// Gets or sets the client Id's for this order.
    /// </summary>
    [DataMember(Name = "cloid")]
    public string? ClientOrderId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the price for this order.
    /// </summary>
    [DataMember(Name = "limitPx")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    /// <summary>
    /// Gets or sets the stop price for this order.
    /// </summary>
    [DataMember(Name = "triggerPx")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal StopPrice { get; set; }

    /// <summary>
    /// Gets or sets the quantity for this order.
    /// </summary>
    [DataMember(Name = "sz")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Gets or sets the original quantity for this order.
    /// </summary>
    [DataMember(Name = "origSz")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal OriginalQuantity { get; set; }

    /// <summary>
    /// Gets or sets the order side.
    /// </summary>
    [DataMember(Name = "side")]
    public HyperliquidOrderSide Side { get; set; }

    /// <summary>
    /// Gets or sets the update time of the order.
    /// </summary>
    [DataMember(Name = "timestamp")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime UpdateTime { get; set; }

    /// <summary>
    /// Gets or sets the time in force of the order.
    /// </summary>
    [DataMember(Name = "tif")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<HyperliquidTimeInforce>))]
    public HyperliquidTimeInforce TimeInForce { get; set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Prints as "HyperliquidOrder { Symbol = ..., TimeInForce = ... }"; the space before the
    /// closing brace is added because Builder always returns true.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder()
            .Append("HyperliquidOrder")
            .Append(" { ");
        if (Builder(builder))
            builder.Append(' ');
        return builder
            .Append('}')
            .ToString();
    }

    private bool Builder(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack if printing
        // ever recurses through nested members.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Symbol = ")
            .Append(Symbol)
            .Append(", Id = ")
            .Append(Id)
            .Append(", ClientOrderId = ")
            .Append(ClientOrderId)
            .Append(", Price = ")
            .Append(Price)
            .Append(", StopPrice = ")
            .Append(StopPrice)
            .Append(", Quantity = ")
            .Append(Quantity)
            .Append(", OriginalQuantity = ")
            .Append(OriginalQuantity)
            .Append(", Side = ")
            .Append(Side)
            .Append(", UpdateTime = ")
            .Append(UpdateTime)
            .Append(", TimeInForce = ")
            .Append(TimeInForce);
        return true;
    }

    /// <summary>
    /// Every instance has the same contract, since the class is sealed; it is compared in Equals
    /// and mixed into the hash.
    /// </summary>
    private Type EqualityContract
        => typeof(HyperliquidOrder);

    public static bool operator !=(HyperliquidOrder? left, HyperliquidOrder? right)
        => !(left == right);

    public static bool operator ==(HyperliquidOrder? left, HyperliquidOrder? right)
        => left is null ? right is null : left.Equals(right);

    /// <summary>
    /// Combines each field as hash * -1521134295 + fieldHash, with unchecked int overflow wrapping;
    /// the field order must stay the same as in Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = EqualityContract.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Symbol);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(Id);
        // ClientOrderId may be null; the default string comparer hashes null to 0, so the
        // suppression only silences the nullable warning.
        hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(ClientOrderId!);
        hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(Price);
        hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(StopPrice);
        hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(Quantity);
        hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(OriginalQuantity);
        hashCode = (hashCode * -1521134295) + EqualityComparer<HyperliquidOrderSide>.Default.GetHashCode(Side);
        // DateTime hashing and equality compare ticks only, so two times with equal ticks but
        // different Kind count as equal.
        hashCode = (hashCode * -1521134295) + EqualityComparer<DateTime>.Default.GetHashCode(UpdateTime);
        hashCode = (hashCode * -1521134295) + EqualityComparer<HyperliquidTimeInforce>.Default.GetHashCode(TimeInForce);
        return hashCode;
    }

    public override bool Equals(object? obj)
        => Equals(obj as HyperliquidOrder);

    /// <summary>
    /// Decimal equality is by value, so 1.0 and 1.00 compare equal, and their hashes match too.
    /// </summary>
    public bool Equals(HyperliquidOrder? other)
        => other is not null
        && EqualityContract == other.EqualityContract
        && EqualityComparer<string>.Default.Equals(Symbol, other.Symbol)
        && EqualityComparer<long>.Default.Equals(Id, other.Id)
        && EqualityComparer<string?>.Default.Equals(ClientOrderId, other.ClientOrderId)
        && EqualityComparer<decimal>.Default.Equals(Price, other.Price)
        && EqualityComparer<decimal>.Default.Equals(StopPrice, other.StopPrice)
        && EqualityComparer<decimal>.Default.Equals(Quantity, other.Quantity)
        && EqualityComparer<decimal>.Default.Equals(OriginalQuantity, other.OriginalQuantity)
        && EqualityComparer<HyperliquidOrderSide>.Default.Equals(Side, other.Side)
        && EqualityComparer<DateTime>.Default.Equals(UpdateTime, other.UpdateTime)
        && EqualityComparer<HyperliquidTimeInforce>.Default.Equals(TimeInForce, other.TimeInForce);

    /// <summary>Creates a shallow copy of this instance; a mutable copy that may be safely modified even after the source instance is no longer in use.</summary>
    /// <remarks>Element objects of the source instance—having reference semantics—are not copied; only the references to them.</remarks>
    public HyperliquidOrder Clone()
        => new(this);

    // Clone constructor
    // Specified when the Clone method is defined
    // Used by the Clone method to initialize the properties of the cloned instance
    private HyperliquidOrder(HyperliquidOrder original)
    {
        // All members are strings or value types, so the copy shares no mutable state with the
        // source.
        Symbol = original.Symbol;
        Id = original.Id;
        ClientOrderId = original.ClientOrderId;
        Price = original.Price;
        StopPrice = original.StopPrice;
        Quantity = original.Quantity;
        OriginalQuantity = original.OriginalQuantity;
        Side = original.Side;
        UpdateTime = original.UpdateTime;
        TimeInForce = original.TimeInForce;
    }

    public HyperliquidOrder()
    {
    }

    #endregion Methods
}

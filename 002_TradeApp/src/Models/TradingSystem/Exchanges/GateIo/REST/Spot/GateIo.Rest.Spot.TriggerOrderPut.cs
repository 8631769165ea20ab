/*
 * Holds the order half of a spot trigger order as a serializable class with value semantics. JSON
 * names come from DataMember attributes, with SpanJson converters for the order type, the amount
 * and the nullable price. Equals, GetHashCode, the == and != operators, ToString and Clone all
 * walk the same five properties. A new property therefore has to be added to each of them, or
 * equality, hashing and copies fall out of step.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

internal sealed class GateIoSpotTriggerOrderPut : IEquatable<GateIoSpotTriggerOrderPut?>
{
    /// <summary>
    /// Compared first in Equals and mixed first into the hash; because the class is sealed this is
    /// always the same type, so it never makes two instances unequal by itself.
    /// </summary>
    private Type EqualityContract
    {
        get
        {
            return typeof(GateIoSpotTriggerOrderPut);
        }
    }

    /// <summary>
    /// Uer defined information
    /// </summary>
    [DataMember(Name = "text")]
    public string Text { get; set; }

    /// <summary>
    /// Order type
    /// </summary>
    [JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<GateIoOrderType>))]
    [DataMember(Name = "type")]
    public GateIoOrderType Type { get; set; }

    /// <summary>
    /// JSON: side - Order side
    /// </summary>
    [DataMember(Name = "side")]
    public GateIoOrderSide Side { get; set; }

    /// <summary>
    /// Trade amount
    /// </summary>
    [DataMember(Name = "amount")]
    [JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// JSON: price - Order price. 0 for market order with tif set as ioc
    /// </summary>
    [JsonCustomSerializerAttribute(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "price")]
    public decimal? Price { get; set; }

    /// <summary>
    /// Produces "GateIoSpotTriggerOrderPut { Text = ..., Price = ... }"; PrintMembers always
    /// returns true, so a space always comes before the closing brace.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("GateIoSpotTriggerOrderPut");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of letting the stack overflow when
        // little stack is left.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Text = ");
        // A null Text appends nothing, giving "Text = , Type = ...".
        builder.Append((object?)Text);
        builder.Append(", Type = ");
        builder.Append(this.Type.ToString());
        builder.Append(", Side = ");
        builder.Append(this.Side.ToString());
        builder.Append(", Quantity = ");
        builder.Append(this.Quantity.ToString());
        builder.Append(", Price = ");
        // A null Price prints as nothing, because Nullable ToString returns an empty string when
        // there is no value.
        builder.Append(this.Price.ToString());
        return true;
    }

    public static bool operator !=(GateIoSpotTriggerOrderPut? left, GateIoSpotTriggerOrderPut? right)
    {
        return !(left == right);
    }

    public static bool operator ==(GateIoSpotTriggerOrderPut? left, GateIoSpotTriggerOrderPut? right)
    {
        // Two nulls give true through ReferenceEquals; a null left with a non-null right falls to
        // the ?? and gives false.
        return ReferenceEquals(left, right) || (left?.Equals(right) ?? false);
    }

    public override int GetHashCode()
    {
        // Folds each property's hash into a running value, multiplying by the same constant before
        // adding the next hash, in the order Equals checks them; decimals equal by value, such as
        // 1.0m and 1.00m, hash alike.
        return (((((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(this.Text)) * -1521134295 + EqualityComparer<GateIoOrderType>.Default.GetHashCode(this.Type)) * -1521134295 + EqualityComparer<GateIoOrderSide>.Default.GetHashCode(this.Side)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.Quantity)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(this.Price);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as GateIoSpotTriggerOrderPut);
    }

    public bool Equals(GateIoSpotTriggerOrderPut? other)
    {
        // Decimals compare by value, so Quantity 1.0m equals 1.00m although ToString prints them
        // differently; a null Price equals only another null Price.
        return ReferenceEquals(this, other) || (other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(this.Text, other.Text) && EqualityComparer<GateIoOrderType>.Default.Equals(this.Type, other.Type) && EqualityComparer<GateIoOrderSide>.Default.Equals(this.Side, other.Side) && EqualityComparer<decimal>.Default.Equals(this.Quantity, other.Quantity) && EqualityComparer<decimal?>.Default.Equals(this.Price, other.Price));
    }

    public GateIoSpotTriggerOrderPut Clone()
    {
        // Shallow copy: the new instance shares the Text string, which is immutable.
        return new GateIoSpotTriggerOrderPut(this);
    }

    private GateIoSpotTriggerOrderPut(GateIoSpotTriggerOrderPut original)
    {
        Text = original.Text;
        Type = original.Type;
        Side = original.Side;
        Quantity = original.Quantity;
        Price = original.Price;
    }

    /// <summary>
    /// Leaves Text null, unlike GateIoSpotUserTrade, whose constructor starts its strings empty.
    /// </summary>
    public GateIoSpotTriggerOrderPut()
    {
    }
}

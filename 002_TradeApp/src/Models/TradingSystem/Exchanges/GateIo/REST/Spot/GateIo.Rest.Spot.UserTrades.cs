/*
 * Models one executed spot trade of the user as read from JSON: pair, creation time, side, filled
 * amount, price, fee and fee currency. Each property is mapped by its DataMember name, with
 * SpanJson converters for the pooled strings, the time and the decimals. Equals, GetHashCode, the
 * == and != operators, ToString and Clone all cover the same seven properties. A new property has
 * to be added to each of them to keep equality, hashing and copies consistent.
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

internal sealed class GateIoSpotUserTrade : IEquatable<GateIoSpotUserTrade?>
{
    /// <summary>
    /// Compared first in Equals and hashed first; the class is sealed, so this is always the same
    /// type and never separates two instances by itself.
    /// </summary>
    private Type EqualityContract
    {
        get
        {
            return typeof(GateIoSpotUserTrade);
        }
    }

    /// <summary>
    /// Currency traded is placed after Spot.
    /// </summary>
    [DataMember(Name = "currency_pair")]
    [JsonCustomSerializerAttribute(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    /// <summary>
    /// Trade timestamp. Current Unix timestamp in milliseconds.
    /// </summary>
    [DataMember(Name = "create_time_ms")]
    [JsonCustomSerializerAttribute(typeof(SpanDateTimeFromStringConverter))]
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// Order side.
    /// </summary>
    [DataMember(Name = "side")]
    public GateIoOrderSide Side { get; set; }

    /// <summary>
    /// Filled amount
    /// </summary>
    [JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
    [DataMember(Name = "amount")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Order Filled Price
    /// </summary>
    [JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
    [DataMember(Name = "price")]
    public decimal Price { get; set; }

    /// <summary>
    /// Transaction fee
    /// </summary>
    [JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
    [DataMember(Name = "fee")]
    public decimal Fee { get; set; }

    /// <summary>
    /// Fee currency unit
    /// </summary>
    [JsonCustomSerializerAttribute(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "fee_currency")]
    public string FeeAsset { get; set; }

    /// <summary>
    /// Produces "GateIoSpotUserTrade { Symbol = ..., FeeAsset = ... }"; PrintMembers always returns
    /// true, so a space always precedes the closing brace.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("GateIoSpotUserTrade");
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
        // Throws InsufficientExecutionStackException rather than overflowing the stack when little
        // stack remains.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Symbol = ");
        builder.Append((object?)this.Symbol);
        builder.Append(", CreateTime = ");
        // DateTime and decimal ToString use the current culture, so this text can differ between
        // machines and should not be parsed back.
        builder.Append(this.CreateTime.ToString());
        builder.Append(", Side = ");
        builder.Append(this.Side.ToString());
        builder.Append(", Quantity = ");
        builder.Append(this.Quantity.ToString());
        builder.Append(", Price = ");
        builder.Append(this.Price.ToString());
        builder.Append(", Fee = ");
        builder.Append(this.Fee.ToString());
        builder.Append(", FeeAsset = ");
        // A null FeeAsset appends nothing, leaving "FeeAsset = " followed directly by the closing
        // part.
        builder.Append((object?)FeeAsset);
        return true;
    }

    public static bool operator !=(GateIoSpotUserTrade? left, GateIoSpotUserTrade? right)
    {
        return !(left == right);
    }

    public static bool operator ==(GateIoSpotUserTrade? left, GateIoSpotUserTrade? right)
    {
        // Two nulls give true through ReferenceEquals; a null left with a non-null right reaches
        // the ?? and gives false.
        return ReferenceEquals(left, right) || (left?.Equals(right) ?? false);
    }

    public override int GetHashCode()
    {
        // Folds the seven property hashes into a running value, multiplying by the same constant
        // before each addition, in the same order Equals compares them, so equal trades always
        // hash alike.
        return (((((((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(this.Symbol)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(this.CreateTime)) * -1521134295 + EqualityComparer<GateIoOrderSide>.Default.GetHashCode(this.Side)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.Quantity)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.Price)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.Fee)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.FeeAsset);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as GateIoSpotUserTrade);
    }

    public bool Equals(GateIoSpotUserTrade? other)
    {
        // DateTime equality compares ticks and ignores Kind, so a UTC and a local CreateTime with
        // the same ticks count as equal; decimals compare by value, so a Fee of 0.10m equals 0.1m.
        return ReferenceEquals(this, other) || (other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(this.Symbol, other.Symbol) && EqualityComparer<DateTime>.Default.Equals(this.CreateTime, other.CreateTime) && EqualityComparer<GateIoOrderSide>.Default.Equals(this.Side, other.Side) && EqualityComparer<decimal>.Default.Equals(this.Quantity, other.Quantity) && EqualityComparer<decimal>.Default.Equals(this.Price, other.Price) && EqualityComparer<decimal>.Default.Equals(this.Fee, other.Fee) && EqualityComparer<string>.Default.Equals(this.FeeAsset, other.FeeAsset));
    }

    public GateIoSpotUserTrade Clone()
    {
        // Shallow copy of all seven properties; the two strings are shared, which is harmless
        // because strings are immutable.
        return new GateIoSpotUserTrade(this);
    }

    private GateIoSpotUserTrade(GateIoSpotUserTrade original)
    {
        Symbol = original.Symbol;
        CreateTime = original.CreateTime;
        Side = original.Side;
        Quantity = original.Quantity;
        Price = original.Price;
        Fee = original.Fee;
        FeeAsset = original.FeeAsset;
    }

    public GateIoSpotUserTrade()
    {
        // Starts both strings empty rather than null, so Symbol and FeeAsset are non-null until a
        // deserializer or caller sets them otherwise.
        this.Symbol = string.Empty;
        this.FeeAsset = string.Empty;
    }
}

using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;

/// <summary>
/// Represents the response model for a spot order.
/// </summary>
internal sealed record AsterSpotOrder
{
    /// <summary>
    /// Gets the order symbol.
    /// </summary>
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Gets the order identifier.
    /// </summary>
    [DataMember(Name = "orderId")]
    public long Id { get; set; }

    /// <summary>
    /// Gets the client order identifier.
    /// </summary>
    [DataMember(Name = "clientOrderId")]
    public string ClientOrderId { get; set; } = string.Empty;

    /// <summary>
    /// Gets the order price.
    /// </summary>
    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price
    {
        // The getter reads Type, QuantityFilled and QuoteQuantityFilled, so the derived value
        // depends on those being set; read before they are deserialized, it returns the stored
        // field.
        get
        {
            // A market order can report a price of 0, so the average fill price is derived as
            // quote filled over base filled, e.g. 250 / 2 = 125. The zero check on the filled
            // quantity keeps an unfilled market order from dividing by zero; it then returns 0 as
            // stored.
            if (field is 0 && Type is AsterSpotOrderType.MARKET && QuantityFilled is not 0)
                return QuoteQuantityFilled / QuantityFilled;
            // A nonzero stored price is always returned unchanged, as is a zero price on any order
            // type other than market.
            return field;
        }
        // The setter stores the raw value only, so serializing this record writes the derived
        // average rather than the zero that was received.
        set;
    }

    /// <summary>
    /// Gets the order quantity.
    /// </summary>
    [DataMember(Name = "origQty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Gets the filled quantity of order asset.
    /// </summary>
    [DataMember(Name = "executedQty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal QuantityFilled { get; set; }

    /// <summary>
    /// Gets the filled quantity of quote asset.
    /// </summary>
    [DataMember(Name = "cummulativeQuoteQty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal QuoteQuantityFilled { get; set; }

    /// <summary>
    /// Gets the current status of order.
    /// </summary>
    [DataMember(Name = "status")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterOrderStatus>))]
    public AsterOrderStatus Status { get; set; }

    /// <summary>
    /// Gets the order duration type.
    /// </summary>
    [DataMember(Name = "timeInForce")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterTimeInForce>))]
    public AsterTimeInForce TimeInForce { get; set; }

    /// <summary>
    /// Gets the order type.
    /// </summary>
    [DataMember(Name = "type")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterSpotOrderType>))]
    public AsterSpotOrderType Type { get; set; }

    /// <summary>
    /// Gets the order side.
    /// </summary>
    [DataMember(Name = "side")]
    public AsterOrderSide Side { get; set; }

    /// <summary>
    /// Gets the order stop price.
    /// </summary>
    [DataMember(Name = "stopPrice")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? StopPrice { get; set; }

    /// <summary>
    /// Gets the order create timestamp.
    /// </summary>
    [DataMember(Name = "time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// Gets the last order update timestamp.
    /// </summary>
    [DataMember(Name = "updateTime")]
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    public DateTime? UpdateTime { get; set; }
}

/*
 * Describes one futures order as returned by the Aster REST API, for deserialization with
 * SpanJson. Each property's DataMember name gives the JSON key it reads. Where a
 * JsonCustomSerializer attribute is present, it picks the converter that turns the raw JSON value
 * into the property's type.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

internal record AsterFuturesOrder
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "orderId")]
    public long Id { get; set; }

    [DataMember(Name = "clientOrderId")]
    public string ClientOrderId { get; set; } = string.Empty;

    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    /// <summary>
    /// Filled from the executedQty key. It sits alongside origQty, which goes into Quantity, so
    /// comparing the two shows how much of the order has been executed.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "executedQty")]
    public decimal LastFilledQuantity { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "origQty")]
    public decimal Quantity { get; set; }

    [DataMember(Name = "closePosition")]
    public bool ClosePosition { get; set; }

    /// <summary>
    /// Unlike Status, TimeInForce and Type, this enum has no custom converter, so it goes through
    /// SpanJson's default enum handling.
    /// </summary>
    [DataMember(Name = "side")]
    public AsterOrderSide Side { get; set; }

    [DataMember(Name = "status")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterOrderStatus>))]
    public AsterOrderStatus Status { get; set; }

    /// <summary>
    /// Declared nullable, so an order can carry no stop price at all rather than a zero.
    /// </summary>
    [DataMember(Name = "stopPrice")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? StopPrice { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterTimeInForce>))]
    [DataMember(Name = "timeInForce")]
    public AsterTimeInForce TimeInForce { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterFuturesOrderType>))]
    [DataMember(Name = "type")]
    public AsterFuturesOrderType Type { get; set; }

    /// <summary>
    /// Both timestamps arrive as numbers and are turned into DateTime by the same converter, so
    /// UpdateTime and CreateTime share one unit and epoch.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    [DataMember(Name = "updateTime")]
    public DateTime UpdateTime { get; set; }

    [DataMember(Name = "time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime CreateTime { get; set; }
}

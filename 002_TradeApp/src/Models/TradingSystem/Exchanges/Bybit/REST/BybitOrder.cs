/*
 * Holds one order as Bybit's REST API returns it. Each property is bound to a JSON key through its
 * DataMember name, and most also name a SpanJson converter through JsonCustomSerializer. If a key
 * is absent, the property keeps its initial value: an empty string, zero, the enum's zero value,
 * default(DateTime) or null.
 */
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

/// <summary>
/// Because this is a record, two instances compare equal when every property matches, so an order
/// fetched again with unchanged fields equals the earlier copy.
/// </summary>
[DataContract]
internal record BybitOrder
{
    /// <summary>
    /// Bybit-generated order id
    /// </summary>
    [DataMember(Name = "orderId")]
    public string OrderId { get; set; } = string.Empty;

    /// <summary>
    /// User-defined custom order id
    /// </summary>
    [DataMember(Name = "orderLinkId")]
    public string? ClientOrderId { get; set; }

    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Price is nullable, unlike Quantity, so a missing price stays null instead of reading as
    /// zero.
    /// </summary>
    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Price { get; set; }

    [DataMember(Name = "qty")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Side is the only enum here without a custom converter, so SpanJson's default enum handling
    /// reads it.
    /// </summary>
    [DataMember(Name = "side")]
    public BybitOrderSide Side { get; set; }

    [DataMember(Name = "orderStatus")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BybitOrderStatus>))]
    public BybitOrderStatus Status { get; set; }

    /// <summary>
    /// The converter's type argument is the nullable enum itself, which lets CancelType be left
    /// null, as StopOrderType can be.
    /// </summary>
    [DataMember(Name = "cancelType")]
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<BybitCancelType?>))]
    public BybitCancelType? CancelType { get; set; }

    [DataMember(Name = "cumExecQty")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? QuantityFilled { get; set; }

    [DataMember(Name = "timeInForce")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BybitTimeInForce>))]
    public BybitTimeInForce TimeInForce { get; set; }

    [DataMember(Name = "orderType")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BybitOrderType>))]
    public BybitOrderType OrderType { get; set; }

    [DataMember(Name = "stopOrderType")]
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<BybitStopOrderType?>))]
    public BybitStopOrderType? StopOrderType { get; set; }

    [DataMember(Name = "triggerPrice")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? TriggerPrice { get; set; }

    /// <summary>
    /// Both timestamps are non-nullable, so a missing key leaves them at default(DateTime).
    /// </summary>
    [DataMember(Name = "createdTime")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime CreateTime { get; set; }

    [DataMember(Name = "updatedTime")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime UpdateTime { get; set; }
}

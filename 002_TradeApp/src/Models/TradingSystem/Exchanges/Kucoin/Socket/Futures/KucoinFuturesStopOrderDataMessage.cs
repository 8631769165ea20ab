/*
 * Holds one futures stop-order message from the socket feed. SpanJson fills each property from the
 * JSON key in its DataMember attribute, and properties marked with a custom serializer are read
 * through that converter. Nothing here checks the values.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;

internal sealed record class KucoinFuturesStopOrderDataMessage
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializerAttribute(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Side is nullable, so a message can carry no side; ExecutionType and OrderType are not, so a
    /// missing key leaves them at their enum's default value.
    /// </summary>
    [DataMember(Name = "side")]
    [JsonCustomSerializerAttribute(typeof(SpanNullableEnumFromStringConverter<KucoinOrderSide?>))]
    public KucoinOrderSide? Side { get; set; }

    /// <summary>
    /// Like Symbol, this starts as an empty string, so a missing key gives an empty value rather
    /// than null.
    /// </summary>
    [DataMember(Name = "orderId")]
    public string OrderID { get; set; } = string.Empty;

    [DataMember(Name = "type")]
    [JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<KucoinStopExecutionType>))]
    public KucoinStopExecutionType ExecutionType { get; set; }

    [DataMember(Name = "orderType")]
    [JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<KucoinOrderType>))]
    public KucoinOrderType OrderType { get; set; }

    [DataMember(Name = "size")]
    public int Quantity { get; set; }

    [DataMember(Name = "orderPrice")]
    [JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "stopPrice")]
    [JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
    public decimal StopPrice { get; set; }

    [DataMember(Name = "createdAt")]
    [JsonCustomSerializerAttribute(typeof(SpanDateTimeFromLongConverter))]
    public DateTime CreateTime { get; set; }
}

/*
 * Binds a futures order update from the socket to the shared BitgetOrderMessage shape. Each
 * overridden property is tied to the exchange's field name, and three futures-only values are
 * added: execute price, accumulated base volume and time in force. Decimal, enum, date, and symbol
 * fields pass through custom converters. Id, ClientOrderId and Side use default handling.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;

internal sealed record BitgetFuturesOrderMessage : BitgetOrderMessage
{
    [DataMember(Name = "instId"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public override string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "orderId")]
    public override string Id { get; set; } = string.Empty;

    [DataMember(Name = "clientOid")]
    public override string ClientOrderId { get; set; } = string.Empty;

    [DataMember(Name = "price"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public override decimal Price { get; set; }

    [DataMember(Name = "executePrice"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal ExecutePrice { get; set; }

    /// <summary>
    /// The exchange's triggerPrice fills the base StopPrice.
    /// </summary>
    [DataMember(Name = "triggerPrice"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public override decimal StopPrice { get; set; }

    [DataMember(Name = "size"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public override decimal Quantity { get; set; }

    /// <summary>
    /// accBaseVolume is kept apart from the ordered amount, which Quantity reads from size.
    /// </summary>
    [DataMember(Name = "accBaseVolume"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal ExecutedQuantity { get; set; }

    [DataMember(Name = "orderType"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetOrderType>))]
    public override BitgetOrderType Type { get; set; }

    /// <summary>
    /// Unlike Type and Status, Side has no custom converter, so its parsing depends on the default
    /// handling of BitgetOrderSide.
    /// </summary>
    [DataMember(Name = "side")]
    public override BitgetOrderSide Side { get; set; }

    [DataMember(Name = "status"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetOrderStatus>))]
    public override BitgetOrderStatus Status { get; set; }

    [DataMember(Name = "cTime"), JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public override DateTime CreateTime { get; set; }

    [DataMember(Name = "uTime"), JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public override DateTime UpdateTime { get; set; }

    [DataMember(Name = "force"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetTimeInForce>))]
    public BitgetTimeInForce TimeInForce { get; set; }
}

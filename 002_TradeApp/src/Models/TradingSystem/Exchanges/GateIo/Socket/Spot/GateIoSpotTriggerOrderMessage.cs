/*
 * Holds one spot trigger-order update read from socket JSON. Each mapped key goes through a
 * converter chosen per property, except id and side. Unlike the ticker and trade records, this is
 * a class, so two instances compare by reference rather than by their values.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;

[DataContract]
internal sealed class GateIoSpotTriggerOrderMessage
{
    [DataMember(Name = "id")]
    public string Id { get; set; }= string.Empty;

    /// <summary>
    /// ClientID is the only property here without a DataMember attribute. It keeps its empty
    /// default unless code assigns it.
    /// </summary>
    public string ClientID { get; set; }= string.Empty;
    
    [DataMember(Name = "ctime"), JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime CreateTime { get; set; }

    [DataMember(Name = "market"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }= string.Empty;

    /// <summary>
    /// Type and Reason are read through SpanEnumFromStringConverter, while Side relies on default
    /// enum handling.
    /// </summary>
    [DataMember(Name = "order_type"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<GateIoOrderType>))]
    public GateIoOrderType Type { get; set; }

    [DataMember(Name = "side")]
    public GateIoOrderSide Side { get; set; }

    [DataMember(Name = "reason"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<GateIoTriggerOrderReason>))]
    public GateIoTriggerOrderReason Reason { get; set; }

    [DataMember(Name = "amount"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Price and TriggerPrice are nullable and read with SpanNullableDecimalConverter, so either
    /// can stay null. Quantity is always a plain decimal.
    /// </summary>
    [DataMember(Name = "price"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Price { get; set; }

    [DataMember(Name = "trigger_price"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? TriggerPrice { get; set; }
}

/*
 * Holds one spot trade read from socket JSON: when it happened, its side, the pair, and its
 * quantity and price. Symbol and the decimals use the same converters as the ticker message.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;

[DataContract]
internal sealed record GateIoSpotTradeMessage
{
    /// <summary>
    /// The value under create_time_ms goes through SpanDateTimeFromStringConverter rather than
    /// being read as a plain number.
    /// </summary>
    [DataMember(Name = "create_time_ms"), JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// Side has no custom converter, so the serializer's own enum handling reads it.
    /// </summary>
    [DataMember(Name = "side")]
    public GateIoOrderSide Side { get; set; }

    [DataMember(Name = "currency_pair"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "amount"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    [DataMember(Name = "price"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }
}

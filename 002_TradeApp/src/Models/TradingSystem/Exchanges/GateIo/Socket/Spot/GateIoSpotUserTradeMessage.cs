/*
 * Maps one spot user trade pushed over the socket. Role and side are read into exchange enums, and
 * the trading pair goes through a pooling string converter. Amounts and the fee use a decimal
 * converter, and the creation time is read from a string.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;

using System;
using System.Runtime.Serialization;
using SpanJson;
using GateIo.Enums;

[DataContract] 
internal sealed record GateIoSpotUserTradeMessage 
{
    [DataMember(Name = "order_id")]
    public string OrderId { get; set; } = string.Empty;

    /// <summary>
    /// This property has no default, unlike the other strings, so it stays null when the field is
    /// absent.
    /// </summary>
    [DataMember(Name = "text")]
    public string Text { get; set; }

    /// <summary>
    /// The millisecond creation time is read from a string value, not a number.
    /// </summary>
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDateTimeFromStringConverter))]
    [DataMember(Name = "create_time_ms")]
    public DateTime CreateTime { get; set; }

    [DataMember(Name = "currency_pair")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "role")]
    public GateIoTradeRole Role { get; set; }

    [DataMember(Name = "side")]
    public GateIoOrderSide Side { get; set; }

    [DataMember(Name = "amount")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Nullable, so a missing or null price leaves this null instead of zero.
    /// </summary>
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableDecimalConverter))]
    [DataMember(Name = "price")]
    public decimal? Price { get; set; }

    [JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "fee")]
    public decimal Fee { get; set; }
}

/*
 * Holds one spot order update as SpanJson reads it, mapping snake_case JSON keys through
 * DataMember names and sending most values through custom converters, so times and enums are read
 * from strings and amounts from decimals. Update time, price, finish type and time in force are
 * nullable, so a missing value stays null instead of becoming a default.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;

using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using Braroro.JSON;

internal sealed record GateIoSpotOrderMessage
{
    [DataMember(Name = "id")]
    public string Id { get; set; } = string.Empty;

    [DataMember(Name = "text")]
    public string Text { get; set; }

    /// <summary>
    /// Despite the millisecond key name, a converter reads this value from a JSON string into a
    /// DateTime.
    /// </summary>
    [DataMember(Name = "create_time_ms")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime CreateTime { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromStringConverter))]
    [DataMember(Name = "update_time_ms")]
    public DateTime? UpdateTime { get; set; }

    [DataMember(Name = "currency_pair")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<GateIoOrderType>))]
    [DataMember(Name = "type")]
    public GateIoOrderType Type { get; set; }

    /// <summary>
    /// Unlike the other enums, Side has no custom converter and is left to SpanJson's default enum
    /// handling.
    /// </summary>
    [DataMember(Name = "side")]
    public GateIoOrderSide Side { get; set; }

    [DataMember(Name = "amount")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "price")]
    public decimal? Price { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "left")]
    public decimal QuantityRemaining { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<GateIoOrderUpdateEventType>))]
    [DataMember(Name = "event")]
    public GateIoOrderUpdateEventType Event { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<GateIoOrderFinishType?>))]
    [DataMember(Name = "finish_as")]
    public GateIoOrderFinishType? FinishType { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<GateIoTimeInForce?>))]
    [DataMember(Name = "time_in_force")]
    public GateIoTimeInForce? TimeInForce { get; set; }
}

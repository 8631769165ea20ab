using System;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

/// <summary>
/// Spot trigger order as read from JSON. Equality and copying come from the record and its base;
/// Order and Trigger are compared by their own Equals, so two orders with equal put and trigger
/// contents are equal.
/// </summary>
internal sealed record GateIoSpotTriggerOrder : GateIoBaseTriggerOrder
{
    /// <summary>
    /// Контейнер данных ордера, который будет выставлен.
    /// </summary>
    [DataMember(Name = "put")]
    public GateIoSpotTriggerOrderPut Order { get; set; }

    /// <summary>
    /// Контейнер данных триггера.
    /// </summary>
    [DataMember(Name = "trigger")]
    public GateIoSpotTriggerOrderTrigger Trigger { get; set; }

    /// <summary>
    /// Currency traded is placed after Spot.
    /// </summary>
    [JsonCustomSerializerAttribute(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "market")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// JSON: ctime - Creation time of trigger order.
    /// </summary>
    [JsonCustomSerializerAttribute(typeof(SpanDateTimeFromLongConverter))]
    [DataMember(Name = "ctime")]
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// Trigger order reason - cancelled
    /// </summary>
    [DataMember(Name = "reason")]
    [JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<GateIoTriggerOrderReason>))]
    public GateIoTriggerOrderReason Reason { get; set; }
}

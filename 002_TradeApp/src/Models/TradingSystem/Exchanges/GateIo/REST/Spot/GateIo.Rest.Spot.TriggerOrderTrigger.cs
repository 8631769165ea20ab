/*
 * Holds the trigger condition of a spot trigger order: a single price, mapped to JSON "price"
 * through a decimal converter.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

public record GateIoSpotTriggerOrderTrigger
{
    /// <summary>
    /// Trigger condition price.
    /// </summary>
    [DataMember(Name = "price")]
    [JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }
}

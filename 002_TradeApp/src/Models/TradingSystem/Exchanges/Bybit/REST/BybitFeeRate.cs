/*
 * Holds one symbol's taker and maker fee rates as read from JSON by SpanJson, with each property
 * bound to the named key shown on it.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

public sealed record BybitFeeRate
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty!;

    /// <summary>
    /// Both rates pass through the decimal converter into decimal fields, which keep decimal digits
    /// exactly for fee arithmetic.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "takerFeeRate")]
    public decimal TakerFeeRate { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "makerFeeRate")]
    public decimal MakerFeeRate { get; set; }
}

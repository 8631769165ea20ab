using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures.Filters;

/// <summary>
/// Leverage limits of a futures contract ("leverageFilter").
/// </summary>
internal sealed record BybitFuturesLeverageFilter
{
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "minLeverage")]
    public decimal MinLeverage { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "maxLeverage")]
    public decimal MaxLeverage { get; set; }

    /// <summary>
    /// LeverageStep is a decimal, so a step such as 0.01 compares exactly against the min and max.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "leverageStep")]
    public decimal LeverageStep { get; set; }
}

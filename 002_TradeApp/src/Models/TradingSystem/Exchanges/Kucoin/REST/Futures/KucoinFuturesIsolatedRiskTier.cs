/*
 * The isolated-margin risk tier, filling the same interface from "maxRiskLimit" and "maxLeverage",
 * with both decimals read by default handling instead of SpanDecimalConverter.
 */
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

internal sealed class KucoinFuturesIsolatedRiskTier : IKucoinFuturesRiskTier
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [System.Runtime.Serialization.DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [System.Runtime.Serialization.DataMember(Name = "maxRiskLimit")]
    public decimal RiskLimitValue { get; set; }

    [System.Runtime.Serialization.DataMember(Name = "maxLeverage")]
    public decimal MaxLeverage { get; set; }
}

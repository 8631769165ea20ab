/*
 * Holds one Bitget futures risk tier read by SpanJson, with endUnit mapped to RiskLimitValue and
 * leverage to MaxLeverage, both as decimals.
 */
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

internal sealed record BitgetFuturesRiskTier
{
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "endUnit")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal RiskLimitValue { get; set; }

    [DataMember(Name = "leverage")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal MaxLeverage { get; set; }
}

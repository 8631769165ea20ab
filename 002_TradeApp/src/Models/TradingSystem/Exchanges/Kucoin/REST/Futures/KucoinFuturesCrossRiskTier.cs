/*
 * Describes one cross-margin risk tier behind the shared IKucoinFuturesRiskTier shape, mapping the
 * JSON "maxOpenValue" and "leverage" keys onto the interface's RiskLimitValue and MaxLeverage
 * names.
 */
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

internal sealed class KucoinFuturesCrossRiskTier : IKucoinFuturesRiskTier
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [System.Runtime.Serialization.DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// RiskLimitValue is filled from "maxOpenValue", so a key rename must be made here rather than
    /// on the interface.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "maxOpenValue")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal RiskLimitValue { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [System.Runtime.Serialization.DataMember(Name = "leverage")]
    public decimal MaxLeverage { get; set; }
}

/*
 * Carries the taker and maker fee rates from a KuCoin REST reply. Both values are read by the same
 * custom decimal converter rather than SpanJson's default number handling.
 */
using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST;

[DataContract]
internal sealed record KucoinFeeRate
{
    [DataMember(Name = "takerFeeRate")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal TakerFeeRate { get; set; }

    [DataMember(Name = "makerFeeRate")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal MakerFeeRate { get; set; }
}

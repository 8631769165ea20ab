/*
 * SpanJson model of a token entry pairing an alphaId with a symbol. The symbol string is read
 * through the string-pool converter.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

#nullable enable

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot;

internal sealed record class BinanceAlphaSpotToken
{
    [DataMember(Name = "alphaId")]
    public string AlphaId { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;
}

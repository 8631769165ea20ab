/*
 * Maps a futures socket ticker message, keyed by single letters, onto named properties. The symbol
 * is read through SpanStringPoolConverter, and each price or amount through SpanDecimalConverter
 * rather than default handling.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Futures;

internal sealed record BingXFuturesTickerMessage
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "P")]
    public decimal PriceChangePercent { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "o")]
    public decimal OpenPrice { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "c")]
    public decimal LastPrice { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "q")]
    public decimal Turnover { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "B")]
    public decimal BestBid { get; set; }

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "A")]
    public decimal BestAsk { get; set; }
}

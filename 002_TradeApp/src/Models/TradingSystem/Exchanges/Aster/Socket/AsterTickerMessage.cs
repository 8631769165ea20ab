/*
 * Maps a ticker push message from the socket onto typed fields. One-letter JSON keys select the
 * symbol, price change, percent, last price, quote volume and trade count, and custom converters
 * parse most of these values.
 */
using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;

internal sealed record AsterTickerMessage : AsterSocketMessage
{
    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "p")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal PriceChange { get; set; } = 0;

    [DataMember(Name = "P")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal PriceChangePercent { get; set; } = 0;

    /// <summary>
    /// Unlike the other price fields, this one has no converter and is kept as a string.
    /// </summary>
    [DataMember(Name = "c")]
    public string LastPrice { get; set; } = string.Empty;

    [DataMember(Name = "q")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal TotalQuoteAssetVolume { get; set; } = 0;

    [DataMember(Name = "n")]
    public int TotalTrades { get; set; } = 0;
}

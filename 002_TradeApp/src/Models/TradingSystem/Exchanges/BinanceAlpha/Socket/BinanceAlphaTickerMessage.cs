/*
 * Ticker update from the Binance Alpha socket, read by SpanJson using the data-contract key names
 * and custom converters for the string and decimal fields. Keys are case-sensitive: "p" holds the
 * absolute price change and "P" the percent change.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket;

using System.Runtime.Serialization;
using SpanJson;
using Braroro;
using Braroro.JSON;

[Serializable]
[DataContract]
internal sealed record BinanceAlphaTickerMessage : BinanceAlphaSocketMessage
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "p")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal PriceChange { get; set; }

    [DataMember(Name = "P")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal PriceChangePercent { get; set; }

    /// <summary>
    /// Last price is kept as RawDecimal, unlike the other decimal fields in this record.
    /// </summary>
    [DataMember(Name = "c")]
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    public RawDecimal LastPrice { get; set; }

    /// <summary>
    /// Nullable, so a missing or null bid stays null instead of becoming zero; the ask below
    /// follows the same rule.
    /// </summary>
    [DataMember(Name = "b")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? BestBidPrice { get; set; }

    /// <summary>
    /// Key "a" means best ask here, while in the trade message the same key holds the aggregate
    /// trade id.
    /// </summary>
    [DataMember(Name = "a")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? BestAskPrice { get; set; }

    [DataMember(Name = "q")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal TotalQuoteAssetVolume { get; set; }

    /// <summary>
    /// Read with default integer handling, since no custom converter is attached.
    /// </summary>
    [DataMember(Name = "n")]
    public int TotalTrades { get; set; }
}

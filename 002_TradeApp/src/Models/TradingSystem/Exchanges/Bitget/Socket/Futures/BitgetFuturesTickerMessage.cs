/*
 * Carries one futures ticker update. Last price and both 24-hour volumes are read as plain
 * decimals. Mark price, change, funding rate, next funding time, and best bid and ask are
 * nullable, so an absent value stays distinct from zero.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Futures;

internal sealed class BitgetFuturesTickerMessage
{
    [DataMember(Name = "instId"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "lastPr"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal LastPrice { get; set; }

    [DataMember(Name = "markPrice"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? MarkPrice { get; set; }

    [DataMember(Name = "quoteVolume"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal QuoteVolume { get; set; }

    /// <summary>
    /// baseVolume maps to Volume, while quoteVolume keeps its own name.
    /// </summary>
    [DataMember(Name = "baseVolume"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Volume { get; set; }

    /// <summary>
    /// change24h is stored as delivered, and no scaling is applied here.
    /// </summary>
    [DataMember(Name = "change24h"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? ChangePercentage24H { get; set; }

    [DataMember(Name = "fundingRate"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? FundingRate { get; set; }

    /// <summary>
    /// nextFundingTime stays a raw long and is not turned into a DateTime, unlike the cTime and
    /// uTime fields of the order message.
    /// </summary>
    [DataMember(Name = "nextFundingTime"), JsonCustomSerializer(typeof(SpanNullableLongFromStringConverter))]
    public long? NextFundingTime { get; set; }

    [DataMember(Name = "bidPr"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? BestBidPrice { get; set; }

    [DataMember(Name = "askPr"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? BestAskPrice { get; set; }
}

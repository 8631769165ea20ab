using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;

/// <summary>
/// Data after subscribing to market data.
/// </summary>
internal sealed record BitgetSpotTickerMessage
{
    /// <summary>
    /// Currency pair.
    /// Example: BTCUSDT
    /// </summary>
    [DataMember(Name = "instId"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string? Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Latest transaction price.  
    /// </summary>
    [DataMember(Name = "lastPr"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal LastPrice { get; set; }

    /// <summary>
    /// Turnover per last 24H.
    /// </summary>
    [DataMember(Name = "quoteVolume"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal QuoteVolume { get; set; }

    /// <summary>
    /// The price change fluctuation over the last 24H.
    /// Fluctuation percentage: 0.01 means 1%.
    /// </summary>
    [DataMember(Name = "change24h"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? ChangePercentage24H { get; set; }

    /// <summary>
    /// Best bid price.
    /// </summary>
    [DataMember(Name = "bidPr"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? BestBidPrice { get; set; }

    /// <summary>
    /// Best ask price.
    /// </summary>
    [DataMember(Name = "askPr"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? BestAskPrice { get; set; }
}

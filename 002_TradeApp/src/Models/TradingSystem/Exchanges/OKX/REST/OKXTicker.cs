#region Using Directives

using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

/// <summary>
/// Ticker data from OKX REST API
/// </summary>
internal sealed class OKXTicker
{
    /// <summary>
    /// Instrument ID (symbol name)
    /// </summary>
    [DataMember(Name = "instId")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Last traded price
    /// </summary>
    [DataMember(Name = "last")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? LastPrice { get; set; }

    /// <summary>
    /// Best bid price
    /// </summary>
    [DataMember(Name = "bidPx")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? BestBidPrice { get; set; }

    /// <summary>
    /// Best ask price
    /// </summary>
    [DataMember(Name = "askPx")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? BestAskPrice { get; set; }

    /// <summary>
    /// Open price in the last 24 hours
    /// </summary>
    [DataMember(Name = "open24h")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal OpenPrice { get; set; }

    /// <summary>
    /// 24h trading volume
    /// </summary>
    [DataMember(Name = "volCcy24h")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Volume { get; set; }
}

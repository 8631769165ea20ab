using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;

/// <summary>
/// Futures ticker snapshot; values stay as decimals, with no contract value or scaling applied
/// here.
/// </summary>
[DataContract]
internal sealed record MexcFuturesTickerMessage
{
    /// <summary>
    /// Symbol names go through a string pool converter, so repeated tickers for the same symbol can
    /// share one string instance.
    /// </summary>
    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))] public string Symbol { get; set; } = string.Empty;
    [DataMember(Name = "lastPrice")] public decimal LastPrice { get; set; }
    /// <summary>
    /// Nullable, so an absent fair price stays null instead of becoming zero.
    /// </summary>
    [DataMember(Name = "fairPrice")] public decimal? FairPrice { get; set; }

    /// <summary>
    /// Quote asset volume over the last 24 hours.
    /// </summary>
    [DataMember(Name = "volume24")] public decimal QuoteVolume { get; set; }

    /// <summary>
    /// Percentage price change over the last 24 hours.
    /// </summary>
    [DataMember(Name = "riseFallRate")] public decimal ChangePercentage24H { get; set; }

    /// <summary>
    /// Best bid price.
    /// </summary>
    [DataMember(Name = "bid1")] public decimal BestBidPrice { get; set; }

    /// <summary>
    /// Best ask price.
    /// </summary>
    [DataMember(Name = "ask1")] public decimal BestAskPrice { get; set; }

    /// <summary>
    /// Absolute price change over the last 24 hours.
    /// </summary>
    [DataMember(Name = "riseFallValue")] public decimal Change24H { get; set; }
}

using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Futures;

/// <summary>
/// The futures "ticker" feed; funding rate and 24 h change are in percent, next funding time in
/// Unix milliseconds.
/// </summary>
internal sealed record KrakenFuturesTickerMessage
{
    [DataMember(Name = "product_id")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "last")]
    public decimal LastPrice { get; set; }

    [DataMember(Name = "bid")]
    public decimal? BestBidPrice { get; set; }

    [DataMember(Name = "ask")]
    public decimal? BestAskPrice { get; set; }

    [DataMember(Name = "volumeQuote")]
    public decimal? VolumeQuote { get; set; }

    [DataMember(Name = "change")]
    public decimal? ChangePercentage24h { get; set; }

    [DataMember(Name = "markPrice")]
    public decimal MarkPrice { get; set; }

    [DataMember(Name = "funding_rate")]
    public decimal? FundingRate { get; set; }

    [DataMember(Name = "next_funding_rate_time")]
    public long? NextFundingRateTime { get; set; }
}

using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;

/// <summary>
/// One entry of the spot "ticker" channel; volume is the 24 h base volume, change_pct in percent.
/// </summary>
internal sealed record KrakenSpotTickerMessage
{
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "last")]
    public decimal LastPrice { get; set; }

    [DataMember(Name = "bid")]
    public decimal BestBidPrice { get; set; }

    [DataMember(Name = "ask")]
    public decimal BestAskPrice { get; set; }

    [DataMember(Name = "volume")]
    public decimal Volume { get; set; }

    [DataMember(Name = "change_pct")]
    public decimal PriceChangePercentage { get; set; }
}

/*
 * Holds a futures mark price and funding rate, and each stays null when its JSON key is absent or
 * null.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;

internal sealed record KucoinFuturesFundingRateMessage
{
    [DataMember(Name = "markPrice")] public decimal? MarkPrice { get; set; }
    [DataMember(Name = "fundingRate")] public decimal? FundingRate { get; set; }
}

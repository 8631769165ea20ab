/*
 * Maps only the "stream" key of an envelope; no payload property exists here.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;

internal record BinanceSocketAggregatedMessage
{
    [DataMember(Name = "stream")]
    public string Stream { get; set; } = string.Empty;
}

/*
 * Wraps a kline payload whose candle fields sit under the nested "k" key.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;

internal sealed record BinanceKlineInfoMessage : BinanceSocketMessage
{
    [DataMember(Name = "k")]
    public BinanceKlineMessage Kline { get; set; } = new();
}

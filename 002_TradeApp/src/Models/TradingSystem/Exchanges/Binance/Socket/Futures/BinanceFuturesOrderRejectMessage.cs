/*
 * Socket envelope whose "or" key carries reject details; the initializer keeps RejectData non-null
 * when absent.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

internal sealed record BinanceFuturesOrderRejectMessage : BinanceSocketMessage
{
    [DataMember(Name = "or")]
    public BinanceFuturesOrderDataRejectMessage RejectData { get; set; } = new();
}

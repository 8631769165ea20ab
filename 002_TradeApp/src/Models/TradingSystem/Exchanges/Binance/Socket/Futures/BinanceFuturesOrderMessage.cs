/*
 * Generic socket envelope that reads key "o" as whichever order-data subtype T the caller
 * deserializes.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;

internal sealed record BinanceFuturesOrderMessage<T> : BinanceSocketMessage
    where T : BinanceFuturesBaseOrderDataMessage
{
    [DataMember(Name = "o")]
    public T UpdateData { get; set; }
}

/*
 * Generic envelope whose payload under the "data" key deserializes as T.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;

internal sealed record BinanceSocketAggregatedMessage<T>
{
    [DataMember(Name = "data")]
    public T Data { get; set; } = default!;
}

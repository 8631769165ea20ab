/*
 * Combined-stream wrapper that adds a typed data payload to the stream name in the base record.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;

internal sealed record AsterSocketAggregatedMessage<T> : AsterSocketAggregatedMessage
{
    public AsterSocketAggregatedMessage()
    {
    }

    [DataMember(Name = "data")]
    public T Data { get; set; }
}

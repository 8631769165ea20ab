/*
 * Wraps a combined-stream socket message: Stream names the source stream, and the generic subclass
 * carries the typed Data payload, keyed by "stream" and "data".
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket
{
    internal record BinanceAlphaSocketAggregatedMessage
    {
        [DataMember(Name = "stream")]
        public string Stream { get; set; }

        public BinanceAlphaSocketAggregatedMessage()
        {
            // Stream starts as an empty string, so it is never null after construction.
            Stream = string.Empty;
        }
    }

    internal sealed record BinanceAlphaSocketAggregatedMessage<T> : BinanceAlphaSocketAggregatedMessage
    {
        [DataMember(Name = "data")]
        public T Data { get; set; }
    }
}

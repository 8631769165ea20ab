/*
 * Deserialization target for the futures REST order book. It holds a version number plus the ask
 * and bid levels as decimal arrays.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;

[DataContract]
internal sealed class MexcFuturesOrderBookResponse
{
    [DataMember(Name = "version")] public long Version { get; set; }
    [DataMember(Name = "asks")] public decimal[][] Asks { get; set; }
    [DataMember(Name = "bids")] public decimal[][] Bids { get; set; }
}

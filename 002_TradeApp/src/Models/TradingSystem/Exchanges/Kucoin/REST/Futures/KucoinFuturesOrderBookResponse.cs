/*
 * Carries a futures order book snapshot, with its sequence and time kept as raw longs and no
 * custom converters.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

internal sealed class KucoinFuturesOrderBookResponse
{
    [DataMember (Name = "sequence")]
    public long Sequence { get; set; }
    
    [DataMember (Name = "time")]
    public long Timestamp { get; set; }
    
    /// <summary>
    /// Asks and Bids start as empty arrays rather than null, so a payload without these keys leaves
    /// empty sides.
    /// </summary>
    [DataMember (Name = "asks")]
    public KucoinFullOrderBookEntry[] Asks { get; set; } = [];
    
    [DataMember (Name = "bids")]
    public KucoinFullOrderBookEntry[] Bids { get; set; } = [];
}

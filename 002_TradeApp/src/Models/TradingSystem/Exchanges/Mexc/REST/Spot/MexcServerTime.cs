/*
 * Holds the numeric serverTime value from a JSON reply as a long.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

internal sealed record MexcServerTime
{

    [DataMember(Name = "serverTime")]
    public long ServerTime { get; set; }
}

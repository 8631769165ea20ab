/*
 * Maps the JSON key serverTime to a raw long; it can serve as a payload type.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.REST;

internal sealed record BingXServerTime
{
    [DataMember(Name = "serverTime")]
    public long ServerTime { get; set; }
}

/*
 * Reads the "time" value as a 64-bit integer, which stays zero when the key is absent.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

[DataContract]
internal sealed record HyperliquidServerTime
{
    [DataMember(Name = "time")]
    public long ServerTime { get; set; }
}

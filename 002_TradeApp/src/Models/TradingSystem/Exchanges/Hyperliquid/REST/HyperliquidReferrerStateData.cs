/*
 * Maps the "user" string of a referrer-state entry under a fixed wire key.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

[DataContract]
internal sealed record HyperliquidReferrerStateData
{
    [DataMember(Name = "user")]
    public string UserAddress { get; set; } = string.Empty;
}

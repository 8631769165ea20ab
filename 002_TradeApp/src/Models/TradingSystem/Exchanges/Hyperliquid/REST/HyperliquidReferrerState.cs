/*
 * Holds a referrer-state reply, mapping only its "data" object, which stays null when the key is
 * absent.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

[DataContract]
internal sealed record HyperliquidReferrerState
{
    [DataMember(Name = "data")]
    public HyperliquidReferrerData? ReferrerData { get; set; }
}

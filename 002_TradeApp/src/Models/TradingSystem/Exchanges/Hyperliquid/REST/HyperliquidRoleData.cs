/*
 * Carries the "user" string nested under a role reply's "data" key.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

[DataContract]
internal sealed record HyperliquidRoleData
{
    [DataMember(Name = "user")]
    public string UserAddress { get; set; } = string.Empty;
}

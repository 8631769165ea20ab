/*
 * Role reply: a "role" string plus an optional "data" object holding a user string, which stays
 * null if absent.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

[DataContract]
internal sealed record HyperliquidRoleResponse
{
    [DataMember(Name = "role")]
    public string Role { get; set; } = string.Empty;

    [DataMember(Name = "data")]
    public HyperliquidRoleData? Data { get; set; }
}

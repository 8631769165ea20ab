/*
 * Holds the permission names Bybit reports for contract and spot trading; each array starts empty,
 * so an absent key leaves it empty rather than null.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

[DataContract]
internal sealed record BybitPermissions()
{
    [DataMember(Name = "ContractTrade")]
    public string[]? ContractTrade { get; set; } = Array.Empty<string>();

    [DataMember(Name = "Spot")]
    public string[]? Spot { get; set; } = Array.Empty<string>();
}

using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Spot;

/// <summary>
/// One token of the "tokens" list of the spot meta reply.
/// </summary>
internal sealed class HyperLiquidSpotAsset
{
    [DataMember(Name = "name")]
    public string Name { get; set; } = string.Empty;

    [DataMember(Name = "szDecimals")]
    public int QuantityDecimals { get; set; }

    [DataMember(Name = "index")]
    public int Index { get; set; }

    [DataMember(Name = "fullName")]
    public string? FullName { get; set; }
}

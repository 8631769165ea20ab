using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST.Futures;

/// <summary>
/// One perpetual of the "universe" list of the meta reply.
/// </summary>
internal sealed class HyperliquidFuturesSymbol
{
    [DataMember(Name = "name")]
    public string Name { get; set; } = string.Empty;

    [DataMember(Name = "szDecimals")]
    public int QuantityDecimals { get; set; }

    [DataMember(Name = "maxLeverage")]
    public int MaxLeverage { get; set; }

    [DataMember(Name = "isDelisted")]
    public bool IsDelisted { get; set; }
}

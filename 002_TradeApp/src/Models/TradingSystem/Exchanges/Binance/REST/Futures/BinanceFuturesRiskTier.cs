using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

/// <summary>
/// Binance Futures leverage bracket
/// </summary>
internal sealed record BinanceFuturesRiskTier
{
    /// <summary>
    /// Notional value bracket number
    /// </summary>
    [DataMember(Name = "bracket")]
    public int Bracket { get; set; }

    /// <summary>
    /// Maximum leverage for this tier
    /// </summary>
    [DataMember(Name = "initialLeverage")]
    public decimal MaxLeverage { get; set; }

    /// <summary>
    /// Maximum notional value for this tier
    /// </summary>
    [DataMember(Name = "notionalCap")]
    public decimal NotionalCap { get; set; }
}

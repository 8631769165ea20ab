using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;

/// <summary>
/// Represents the response model for spot account info.
/// </summary>
internal sealed record AsterSpotAccount
{
    /// <summary>
    /// Gets whether trading is allowed on account.
    /// </summary>
    [DataMember(Name = "canTrade")]
    public bool CanTrade { get; set; }

    /// <summary>
    /// Gets the balances for each asset in account.
    /// </summary>
    [DataMember(Name = "balances")]
    public AsterSpotAsset[] Assets { get; set; } = [];
}

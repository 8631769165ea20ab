using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;

/// <summary>
/// Represents the response model for spot exchange info.
/// </summary>
internal sealed record AsterSpotExchangeInfo
{
    /// <summary>
    /// Gets the spot traded symbols.
    /// </summary>
    [DataMember(Name = "symbols")]
    public AsterSpotSymbol[] Symbols { get; set; } = [];
}

using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

/// <summary>
/// The exchange information reply (/api/v3/exchangeInfo).
/// </summary>
internal sealed record MexcSymbols
{
    [DataMember(Name = "symbols")]
    public MexcSymbol[]? Symbols { get; set; }
}

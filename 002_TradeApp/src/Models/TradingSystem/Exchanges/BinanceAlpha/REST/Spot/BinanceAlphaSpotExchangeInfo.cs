/*
 * Holds the symbol list from the "symbols" key, which starts as an empty array rather than null.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot;

[PublicAPI]
internal sealed record BinanceAlphaSpotExchangeInfo
{
    [DataMember(Name = "symbols")]
    public BinanceAlphaSpotSymbol[]? Symbols { get; set; } = [];
}

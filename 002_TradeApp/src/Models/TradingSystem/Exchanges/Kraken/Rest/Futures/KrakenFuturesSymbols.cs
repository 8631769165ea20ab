using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;

internal sealed record KrakenFuturesSymbols : KrakenFuturesRestResponse
{
    /// <summary>
    /// Starts as an empty array, not null.
    /// </summary>
    [DataMember(Name = "instruments")]
    public KrakenFuturesSymbol[] Data { get; set; } = [];
}

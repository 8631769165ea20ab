using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;

internal sealed record KrakenFuturesTrades : KrakenFuturesRestResponse
{
    /// <summary>
    /// Starts as an empty array, so callers can loop over it without a null check.
    /// </summary>
    [DataMember(Name = "history")]
    public KrakenFuturesTrade[] Data { get; set; } = [];
}

/*
 * Holds one Kraken Futures error entry: a numeric code and its message, which defaults to empty.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;

internal sealed record KrakenFuturesError()
{
    [DataMember(Name = "code")]
    public int Code { get; set; }

    [DataMember(Name = "message")]
    public string Message { get; set; } = string.Empty;
}

/*
 * Wraps a reply's candles array; Klines starts empty rather than null.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;

internal sealed record KrakenFuturesKlines
{
    [DataMember(Name = "candles")]
    public KrakenFuturesKline[] Klines { get; set; } = [];
}

/*
 * Holds a list of spot trades whose JSON is read and written as a whole by
 * KrakenSpotTradesFormatter.
 */
using System.Collections.Generic;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Kraken.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;

[JsonCustomSerializer(typeof(KrakenSpotTradesFormatter))]
internal sealed record KrakenSpotTrades
{
    /// <summary>
    /// Starts as an empty list, never null.
    /// </summary>
    public List<KrakenSpotTrade> Trades { get; set; } = new();
}

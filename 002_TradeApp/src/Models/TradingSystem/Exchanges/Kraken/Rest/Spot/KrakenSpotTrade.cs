/*
 * Describes one Kraken spot trade: price, quantity, time and order side.
 */
using System;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;

internal sealed record KrakenSpotTrade
{
    public decimal Price { get; set; }

    public decimal Quantity { get; set; }

    /// <summary>
    /// Timestamp and Side go through custom string converters, with Side becoming a
    /// KrakenOrderSide; Price and Quantity have none.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime Timestamp { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KrakenOrderSide>))]
    public KrakenOrderSide Side { get; set; }
}

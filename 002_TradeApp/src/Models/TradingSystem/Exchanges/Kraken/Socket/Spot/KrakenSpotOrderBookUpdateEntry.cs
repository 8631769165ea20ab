/*
 * One price level in an order-book update, pairing the price with the quantity read from "qty".
 */
using System.Runtime.Serialization;
using SpanJson.Formatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;

public record KrakenSpotOrderBookUpdateEntry
{
    [DataMember(Name = "price")]
    public decimal Price { get; set; }

    [DataMember(Name = "qty")]
    public decimal Quantity { get; set; }
}

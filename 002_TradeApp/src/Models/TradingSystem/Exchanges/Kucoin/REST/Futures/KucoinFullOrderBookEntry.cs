/*
 * Stores one price and quantity pair. The type-level attribute hands its JSON reading and writing
 * to KucoinFullOrderBookFormatter, so no DataMember names apply.
 */
using TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

[JsonCustomSerializer(typeof(KucoinFullOrderBookFormatter))]
internal sealed record KucoinFullOrderBookEntry
{
    public KucoinFullOrderBookEntry(decimal price, decimal quantity)
    {
        Price = price;
        Quantity = quantity;
    }

    public decimal Price { get; set; }

    public decimal Quantity { get; set; }
}

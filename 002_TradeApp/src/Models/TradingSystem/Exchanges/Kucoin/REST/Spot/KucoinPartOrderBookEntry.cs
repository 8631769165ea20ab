/*
 * Immutable price and quantity of one partial order book level, held as decimals; the attribute
 * hands its JSON handling to KucoinPartOrderBookConverter.
 */
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

using TradeApp.TradingSystem.Exchanges.Kucoin.Converters;

[JsonCustomSerializer(typeof(KucoinPartOrderBookConverter))]
internal readonly struct KucoinPartOrderBookEntry
{
    private readonly decimal price;
    private readonly decimal quantity;
    
    public KucoinPartOrderBookEntry(decimal price, decimal quantity)
    {
        this.price = price;
        this.quantity = quantity;
    }

    public decimal Price => price;

    public decimal Quantity => quantity;
}

/*
 * One price level of an order book, decoded by a dedicated converter. The price is held as
 * RawDecimal and the quantity as a plain decimal.
 */
using SpanJson;
using Braroro;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

[JsonCustomSerializer(typeof(TradeApp.TradingSystem.Exchanges.OKX.Converters.OKXSocketOrderBookEntryConverter))]
internal readonly struct OKXOrderBookEntry
{
    public OKXOrderBookEntry(RawDecimal price, decimal quantity)
    {
        Price = price;
        Quantity = quantity;
    }

    public RawDecimal Price { get; }

    public decimal Quantity { get; }
}

/*
 * Holds one price level of a BingX futures order book as an immutable price and quantity pair;
 * SpanJson reads and writes it through the BingXFuturesOrderBookFormatter named in its attribute.
 */
using SpanJson;
using System.Diagnostics.CodeAnalysis;
using TradeApp.TradingSystem.Exchanges.BingX.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX;

[JsonCustomSerializer(typeof(BingXFuturesOrderBookFormatter))]
[SuppressMessage("Style", "IDE1006:Naming Styles")]
[SuppressMessage("Naming", "CA1707:Identifiers should not contain underscores")]
internal readonly struct BingXFuturesOrderBookEntry(decimal price, decimal quantity)
{
    public decimal Price { get; } = price;

    public decimal Quantity { get; } = quantity;
}

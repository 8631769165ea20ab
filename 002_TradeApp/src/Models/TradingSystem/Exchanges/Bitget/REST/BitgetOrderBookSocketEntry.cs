/*
 * Holds one order-book level as a price and quantity pair. The pair is immutable after
 * construction, and its JSON is handled as a whole by BitgetOrderbookEntryFormatter.
 */
using SpanJson;
using Braroro;
using TradeApp.TradingSystem.Exchanges.Bitget.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;

[JsonCustomSerializer(typeof(BitgetOrderbookEntryFormatter))]
internal readonly struct BitgetOrderBookSocketEntry
{
    private readonly RawDecimal _price;
    private readonly RawDecimal _quantity;

    public BitgetOrderBookSocketEntry(RawDecimal price, RawDecimal quantity)
    {
        _price = price;
        _quantity = quantity;
    }

    public RawDecimal Price => _price;

    public RawDecimal Quantity => _quantity;
}

using SpanJson;
using TradeApp.TradingSystem.Exchanges.GateIo.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;

/// <summary>
/// Gate.io order book entry model
/// </summary>
[JsonCustomSerializer(typeof(GateIoOrderbookEntryFormatter))]
internal readonly struct GateIoOrderBookEntry
{
    /// <summary>
    /// Initializes new instance of <see cref="GateIoOrderBookEntry"/>
    /// </summary>
    /// <param name="price">Order price</param>
    /// <param name="quantity">Order quantiy</param>
    public GateIoOrderBookEntry(decimal price, decimal quantity)
    {
        Price = price;
        Quantity = quantity;
    }

    /// <summary>
    /// Gets the order price
    /// </summary>
    public decimal Price { get; }

    /// <summary>
    /// Gets the order quantity
    /// </summary>
    public decimal Quantity { get; }

    /// <summary>
    /// Converts data
    /// </summary>
    /// <param name="symbol">Symbol</param>
    /// <param name="data">Data</param>
    /// <param name="contractValue">Conract value</param>
    internal static OrderBookEntry[] ConvertOrderBookEntry(Symbol symbol, GateIoOrderBookEntry[] data, decimal contractValue)
    {
        // Output is one level per input entry in the same order; an empty input yields an empty
        // array.
        OrderBookEntry[] levels = new OrderBookEntry[data.Length];
        for (int i = 0; i < data.Length; i++)
        {
            GateIoOrderBookEntry src = data[i];
            // Prices are passed through unchanged, but quantities are multiplied by contract value
            // before conversion, e.g. 20 contracts at 0.01 become 0.2.
            levels[i] = new OrderBookEntry(
                symbol.GetLongPrice(src.Price),
                symbol.GetLongQuantity(src.Quantity * contractValue)
                );
        }

        return levels;
    }
}

/*
 * Turns a Coinbase order book event, whose book mixes both sides in one list, into an update with
 * separate bid and ask arrays. Price is scaled by the symbol's tick-size count and quantity by its
 * step-size count. The mapper makes two passes over the book: the first counts each side so both
 * arrays are allocated at their exact size, and the second fills them in event order. A helper
 * converts a list of raw-decimal entries with the same scaling.
 */
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Mappers;

/// <summary>
/// Расширения для маппинга ордербуков
/// </summary>
internal static class CoinbaseOrderBookMapper
{
    /// <summary>
    /// Конвертировать ордербук в кэш обёртку
    /// </summary>
    /// <param name="coinbaseOrderbook">CoinbaseOrderbookUpdate</param>
    /// <param name="symbol">Символ</param>
    /// <returns>Обёртка CoinbaseOrderbookUpdate</returns>
    public static OrderBookUpdate ToOrderBookUpdate(this CoinbaseOrderBookEvent coinbaseOrderbook, Symbol symbol)
    {
        var bidsCount = 0;
        var asksCount = 0;

        // Инит массивов
        foreach (var item in coinbaseOrderbook.Book)
        {
            // Any side other than bid is counted as an ask, so both passes must use this same
            // test.
            if (item.Side == CoinbaseOrderBoodSide.bid)
                bidsCount++;
            else
                asksCount++;
        }

        // With 3 bid items and 2 others, the arrays get lengths 3 and 2, and an empty book yields
        // two empty arrays.
        var bidsArray = new OrderBookEntry[bidsCount];
        var asksArray = new OrderBookEntry[asksCount];

        var bidCounter = 0;
        var askCounter = 0;

        // The second pass must classify each item exactly as the counting pass did, or the
        // counters would run past or fall short of the array lengths.
        foreach (var item in coinbaseOrderbook.Book)
        {
            // Парсинг
            OrderBookEntry entry = new(price: item.Price.ToScaled(symbol.TickSizeCount),
                                       quantity: item.Quantity.ToScaled(symbol.StepSizeCount));

            // Пишем в бид или аск
            if (item.Side == CoinbaseOrderBoodSide.bid)
            {
                bidsArray[bidCounter] = entry;
                bidCounter++;
            }
            else
            {
                asksArray[askCounter] = entry;
                askCounter++;
            }
        }

        var updateOrderbook = new CoinbaseOrderBookUpdate { Bids = bidsArray, Asks = asksArray };

        return updateOrderbook;
    }

    private static OrderBookEntry[] ConvertOrderbookEntriesArrays(Symbol symbol, List<RawDecimalOrderBookEntry> coinbaseEntries)
    {

        // Output length and order match the input list, and an empty list gives an empty array.
        OrderBookEntry[] entries = new OrderBookEntry[coinbaseEntries.Count];

        for (int i = 0; i < coinbaseEntries.Count; i++)
        {
            var coinbaseEntry = coinbaseEntries[i];

            entries[i] = new OrderBookEntry(
            price: coinbaseEntry.Price.ToScaled(scale: symbol.TickSizeCount),
            quantity: coinbaseEntry.Quantity.ToScaled(scale: symbol.StepSizeCount));
        }

        return entries;
    }
}

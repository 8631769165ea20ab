/*
 * Converts UpBit order book payloads from REST replies and socket messages into the app's
 * OrderBookUpdate. Each UpBit entry holds one bid level and one ask level, so a single pass fills
 * two arrays of the same length. Every price is multiplied by the symbol's ConversionRate and then
 * turned into a long by the symbol, while quantities are converted unscaled. The socket path marks
 * its result as a snapshot and then hands it to the symbol's order book through
 * ConvertToIncrement.
 */
using TradeApp.Models.TradingSystem.Exchanges.UpBit.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket.Spot;
using TradeApp.TradingSystem.Exchanges.UpBit.MarketData;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.Mappers;

internal static class UpBitOrderBookMapper
{
    public static OrderBookUpdate ToOrderBookUpdate(this UpBitSpotOrderBookResponse upbitOrderbook, Symbol symbol)
    {
        // Both sides are sized from the one entry count; an empty Entries array gives empty bids
        // and asks.
        var orderbookEntries = new OrderBookEntry[upbitOrderbook.Entries.Length];
        var asksEntries = new OrderBookEntry[upbitOrderbook.Entries.Length];

        for (var i = 0; i < upbitOrderbook.Entries.Length; i++)
        {
            var entry = upbitOrderbook.Entries[i];

            // The rate is applied before GetLongPrice, so the long price is in the converted
            // currency.
            orderbookEntries[i] =
                new OrderBookEntry(symbol.GetLongPrice(entry.BidPrice * symbol.ConversionRate), symbol.GetLongQuantity(entry.BidQuantity));
            asksEntries[i] =
                new OrderBookEntry(symbol.GetLongPrice(entry.AskPrice * symbol.ConversionRate), symbol.GetLongQuantity(entry.AskQuantity));
        }

        return new UpBitSpotOrderBookUpdate
        {
            LastUpdateId = upbitOrderbook.Timestamp,
            Bids = orderbookEntries,
            Asks = asksEntries,
        };
    }

    public static OrderBookUpdate ToOrderBookUpdate(this UpBitSpotOrderbookMessage upbitOrderbook, Symbol symbol)
    {
        var orderbookEntries = new OrderBookEntry[upbitOrderbook.Entries.Length];
        var asksEntries = new OrderBookEntry[upbitOrderbook.Entries.Length];

        for (var i = 0; i < upbitOrderbook.Entries.Length; i++)
        {
            var entry = upbitOrderbook.Entries[i];

            orderbookEntries[i] =
                new OrderBookEntry(symbol.GetLongPrice(entry.BidPrice * symbol.ConversionRate), symbol.GetLongQuantity(entry.BidQuantity));
            asksEntries[i] =
                new OrderBookEntry(symbol.GetLongPrice(entry.AskPrice * symbol.ConversionRate), symbol.GetLongQuantity(entry.AskQuantity));
        }

        var orderbookUpdate = new UpBitSpotOrderBookUpdate
        {
            LastUpdateId = upbitOrderbook.Timestamp,
            Bids = orderbookEntries,
            Asks = asksEntries,
            IsSnapshot = true,
        };

        // The cast throws if symbol.OrderBook is any other book type.
        var upBitOrderBook = (UpBitSpotOrderBook)symbol.OrderBook;
        // Passed by ref, so the variable returned below is whatever ConvertToIncrement leaves in
        // it.
        upBitOrderBook.ConvertToIncrement(ref orderbookUpdate);

        return orderbookUpdate;
    }
}

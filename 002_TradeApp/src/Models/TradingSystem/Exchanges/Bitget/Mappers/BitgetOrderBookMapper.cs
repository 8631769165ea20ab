/*
 * Turns a Bitget order book socket message into an OrderBookUpdate. Each price and quantity is
 * scaled by the symbol's tick and step size counts, and the message's sequence ids become the
 * update ids.
 */
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Mappers;

internal static class BitgetOrderBookMapper
{
    public static OrderBookUpdate ToOrderBookUpdate(this BitgetOrderBookMessage bitgetOrderbook, Symbol symbol)
    {
        // The result is built as the BitgetOrderBookUpdate subtype.
        return new BitgetOrderBookUpdate
        {
            Bids            = Map(symbol, bitgetOrderbook.Bids),
            Asks            = Map(symbol, bitgetOrderbook.Asks),
            LastUpdateId    = bitgetOrderbook.SequenceId,
            PreviousUpdateID = bitgetOrderbook.PreviousSequenceId
        };
    }

    /// <summary>
    /// The output keeps the input's length and order, and an empty side yields an empty array.
    /// </summary>
    private static OrderBookEntry[] Map(Symbol symbol, BitgetOrderBookSocketEntry[] entries)
    {
        OrderBookEntry[] newEntries = new OrderBookEntry[entries.Length];

        for(int i = 0; i < entries.Length; i++)
        {
            BitgetOrderBookSocketEntry entry = entries[i];
            // Prices scale by TickSizeCount and quantities by StepSizeCount, so the symbol must
            // carry both for the right market.
            newEntries[i] = new OrderBookEntry(
                entry.Price.ToScaled(symbol.TickSizeCount), 
                entry.Quantity.ToScaled(symbol.StepSizeCount));
        }

        return newEntries;
    }
}

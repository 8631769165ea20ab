/*
 * Converts a Bybit socket order-book message into a BybitOrderBookUpdate for one symbol. It copies
 * the update and sequence ids and turns each bid and ask level into an OrderBookEntry. Prices are
 * scaled by the symbol's TickSizeCount and quantities by its StepSizeCount through
 * NumericUtility.ToScaled.
 */
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;

internal static class BybitOrderBookMapper
{
    public static BybitOrderBookUpdate ToOrderBookUpdate(this BybitOrderBookMessage bybitOrderbook, Symbol symbol)
    {
        return new BybitOrderBookUpdate
        {
            LastUpdateId = bybitOrderbook.UpdateId,
            Bids = GetBidOrAskEntries(symbol, bybitOrderbook.Bids),
            Asks = GetBidOrAskEntries(symbol, bybitOrderbook.Asks),
            SequenceId = bybitOrderbook.SequenceId,
        };

    }
    private static OrderBookEntry[] GetBidOrAskEntries(Symbol symbol, BybitOrderbookEntry[] bybitOrderbook)
    {
        // The output array matches the input length, so level j maps to entry j in the same order,
        // and an empty side yields an empty array.
        var entries = new OrderBookEntry[bybitOrderbook.Length];
        for (var j = 0; j < bybitOrderbook.Length; j++)
        {
            var bybitOrderbookEntry = bybitOrderbook[j];
            entries[j] = new OrderBookEntry(
                price: NumericUtility.ToScaled(bybitOrderbookEntry.Price, symbol.TickSizeCount),
                quantity: NumericUtility.ToScaled(bybitOrderbookEntry.Quantity, symbol.StepSizeCount)
            );
        }

        return entries;
    }
}

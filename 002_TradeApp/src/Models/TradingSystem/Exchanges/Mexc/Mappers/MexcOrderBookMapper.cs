/*
 * Builds OrderBookUpdate objects from three MEXC sources: the spot REST snapshot, the futures REST
 * snapshot and the futures socket message. Each side of the book goes through one of two entry
 * mappers, which turn decimal prices and quantities into long values scaled to the symbol's tick
 * and step precision. Futures quantities pass through the symbol's contract value before scaling.
 * The source's sequence field becomes LastUpdateId, and only the socket message also supplies
 * FirstUpdateID.
 */
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Futures;
using Braroro.Utils;
using Braroro.Shared.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Mappers;

internal static class MexcOrderBookMapper
{
    public static OrderBookUpdate ToOrderBookUpdate(this MexcSpotOrderBookResponse mexcOrderbook, Symbol symbol)
    {
        var orderBookUpdate = new MexcSpotOrderBookUpdate
        {
            Bids = MapOrderBookEntries(symbol, mexcOrderbook.Bids),
            Asks = MapOrderBookEntries(symbol, mexcOrderbook.Asks),
            LastUpdateId = mexcOrderbook.LastUpdateId
        };

        return orderBookUpdate;
    }

    /// <summary>
    /// The futures REST snapshot carries only a version, which becomes LastUpdateId. FirstUpdateID
    /// is not set here.
    /// </summary>
    public static OrderBookUpdate ToOrderBookUpdate(this MexcFuturesOrderBookResponse mexcOrderbook, Symbol symbol)
    {
        var orderBookUpdate = new MexcFuturesOrderBookUpdate
        {
            Bids = MapOrderBookEntries(symbol, mexcOrderbook.Bids),
            Asks = MapOrderBookEntries(symbol, mexcOrderbook.Asks),
            LastUpdateId = mexcOrderbook.Version,
        };

        return orderBookUpdate;
    }

    /// <summary>
    /// A missing SequenceStart or SequenceEnd becomes 0 instead of failing.
    /// </summary>
    public static OrderBookUpdate ToOrderBookUpdate(this MexcFuturesOrderBookMessage mexcOrderbook, Symbol symbol)
    {
        var orderBookUpdate = new MexcFuturesOrderBookUpdate
        {
            Bids = MapOrderBookEntries(symbol, mexcOrderbook.Bids),
            Asks = MapOrderBookEntries(symbol, mexcOrderbook.Asks),

            FirstUpdateID = mexcOrderbook.SequenceStart ?? 0,
            LastUpdateId = mexcOrderbook.SequenceEnd ?? 0,
        };

        return orderBookUpdate;
    }

    /// <summary>
    /// Spot levels are objects with Price and Quantity, scaled with ToScaled using the symbol's
    /// tick and step counts.
    /// </summary>
    private static OrderBookEntry[] MapOrderBookEntries(Symbol symbol, MexcSpotOrderBookEntry[] entries)
    {
        var result = new OrderBookEntry[entries.Length];
        for (var i = 0; i < entries.Length; i++)
        {
            MexcSpotOrderBookEntry entry = entries[i];
            result[i] = new OrderBookEntry(entry.Price.ToScaled(symbol.TickSizeCount), entry.Quantity.ToScaled(symbol.StepSizeCount));
        }
        return result;
    }

    /// <summary>
    /// Futures levels are decimal arrays with the price at index 0 and the quantity at index 1. Any
    /// further elements are ignored.
    /// </summary>
    private static OrderBookEntry[] MapOrderBookEntries(Symbol symbol, decimal[][] entries)
    {
        var result = new OrderBookEntry[entries.Length];
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            result[i] = new OrderBookEntry(symbol.GetLongPrice(entry[0]), symbol.GetLongQuantity(SymbolUtility.ApplyContractValue(entry[1], symbol.ContractValue)));
        }
        return result;
    }
}

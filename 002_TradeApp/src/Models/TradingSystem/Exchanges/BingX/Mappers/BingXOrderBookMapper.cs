/*
 * Converts BingX spot and futures order book messages into the app's OrderBookUpdate, turning each
 * decimal bid and ask into an OrderBookEntry that holds a scaled long price and quantity. The two
 * public extension methods differ only in their input message type, and both build a
 * BingXFuturesOrderBookUpdate that carries the message's last update id. The private overloads
 * differ in how they scale: list entries use ToScaled with the symbol's tick and step counts,
 * while array entries go through the symbol's GetLongPrice and GetLongQuantity after the contract
 * value is applied.
 */
#nullable enable
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;
using Braroro.Shared.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Mappers;

internal static class BingXOrderBookMapper
{
    public static OrderBookUpdate ToOrderBookUpdate(this BingXSpotOrderBookMessage bingxOrderbook, Symbol symbol)
    {
        OrderBookEntry[] bids = ConvertDecimalBoxedOrderBooks(symbol, bingxOrderbook.Bids);
        OrderBookEntry[] asks = ConvertDecimalBoxedOrderBooks(symbol, bingxOrderbook.Asks);

        return new BingXFuturesOrderBookUpdate()
        {
            Bids = bids,
            Asks = asks,
            LastUpdateId = bingxOrderbook.LastUpdateID
        };
    }
    
    public static OrderBookUpdate ToOrderBookUpdate(this BingXFuturesOrderBookMessage bingxOrderbook, Symbol symbol)
    {
        OrderBookEntry[] bids = ConvertDecimalBoxedOrderBooks(symbol, bingxOrderbook.Bids);
        OrderBookEntry[] asks = ConvertDecimalBoxedOrderBooks(symbol, bingxOrderbook.Asks);

        return new BingXFuturesOrderBookUpdate()
        {
            Bids = bids,
            Asks = asks,
            LastUpdateId = bingxOrderbook.LastUpdateID
        };
    }
    
    private static OrderBookEntry[] ConvertDecimalBoxedOrderBooks(Symbol symbol, List<RawDecimalOrderBookEntry> rawDecimalOrderBookEntries)
    {
        // The output array is sized from the input count and filled in the same order, so level
        // order is kept; an empty list yields an empty array.
        OrderBookEntry[] entries = new OrderBookEntry[rawDecimalOrderBookEntries.Count];

        var idx = 0;
        foreach (var item in rawDecimalOrderBookEntries)
        {
            var longPrice = item.Price.ToScaled(symbol.TickSizeCount);
            var longQuantity = item.Quantity.ToScaled(symbol.StepSizeCount);

            entries[idx] = new OrderBookEntry(longPrice, longQuantity);
            ++idx;
        }
        return entries;
    }
    
    private static OrderBookEntry[] ConvertDecimalBoxedOrderBooks(Symbol symbol, BingXFuturesOrderBookEntry[] rawDecimalOrderBookEntries)
    {
        OrderBookEntry[] entries = new OrderBookEntry[rawDecimalOrderBookEntries.Length];
        
        for (int i = 0; i < rawDecimalOrderBookEntries.Length; i++)
        {
            var item = rawDecimalOrderBookEntries[i];
            long longPrice = symbol.GetLongPrice(item.Price);
            // Quantity goes through ApplyContractValue before scaling; BingXSymbolMapper sets
            // ContractValue to 1 for the futures symbols it builds.
            long longQuantity = symbol.GetLongQuantity(SymbolUtility.ApplyContractValue(item.Quantity, symbol.ContractValue));
            entries[i] = new OrderBookEntry(longPrice, longQuantity);
        }
        return entries;
    }
}

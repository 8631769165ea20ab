/*
 * Turns Binance Alpha order-book data into OrderBookUpdate objects. Input is either a REST depth
 * snapshot or a socket depth message. Both paths scale each price and quantity into long integers
 * using the symbol's tick and step digit counts. They then pass the finished update to the
 * symbol's market-data order book through CaptureVisibility before returning it. symbol.OrderBook
 * must therefore be the market-data BinanceAlphaSpotOrderBook, or the cast throws.
 */
using System.Collections.Generic;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket.Spot;
using TradeApp.TradingSystem.Exchanges.BinanceAlpha.MarketData;
using Braroro;
using Braroro.Utils;

using BinanceAlphaSpotOrderBook = TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST.Spot.BinanceAlphaSpotOrderBook;
using BinanceSpotOrderBookMessage = TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket.Spot.BinanceAlphaSpotOrderBookMessage;
using MarketDataOrderBook = TradeApp.TradingSystem.Exchanges.BinanceAlpha.MarketData.BinanceAlphaSpotOrderBook;

namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Mappers;

internal static class BinanceAlphaOrderBookMapper
{
    /// <summary>
    /// A REST response is treated as a full snapshot. It only carries LastUpdateId, so IsSnapshot
    /// is set to true and the first and in-stream ids are left at their defaults.
    /// </summary>
    public static OrderBookUpdate ToOrderBookUpdate(this BinanceAlphaSpotOrderBook binanceOrderbookUpdate, Symbol symbol)
    {
        BinanceAlphaSpotOrderBookUpdate updateData = new()
        {
            LastUpdateId = binanceOrderbookUpdate.LastUpdateId,
            Bids = ToOrderBookEntryArray(symbol, binanceOrderbookUpdate.Bids),
            Asks = ToOrderBookEntryArray(symbol, binanceOrderbookUpdate.Asks),
            IsSnapshot = true
        };

        ((MarketDataOrderBook)symbol.OrderBook).CaptureVisibility(updateData);

        return updateData;
    }

    /// <summary>
    /// A socket message is an incremental update, so IsSnapshot stays at its default. The message's
    /// three update ids are copied so the receiving book can order this diff against the snapshot.
    /// </summary>
    public static OrderBookUpdate ToOrderBookUpdate(this BinanceSpotOrderBookMessage binanceOrderbookUpdate, Symbol symbol)
    {
        BinanceAlphaSpotOrderBookUpdate updateData = new()
        {
            FirstUpdateId = binanceOrderbookUpdate.FirstUpdateId,
            LastUpdateId = binanceOrderbookUpdate.LastUpdateId,
            LastInStreamUpdateId = binanceOrderbookUpdate.LastInStreamUpdateId,
            Bids = ToOrderBookEntryArray(symbol, binanceOrderbookUpdate.Bids),
            Asks = ToOrderBookEntryArray(symbol, binanceOrderbookUpdate.Asks)
        };

        ((MarketDataOrderBook)symbol.OrderBook).CaptureVisibility(updateData);

        return updateData;
    }

    /// <summary>
    /// Scales each raw entry to fixed-point integers. Price uses TickSizeCount and quantity uses
    /// StepSizeCount, so both sides of the book share the symbol's precision.
    /// </summary>
    private static OrderBookEntry[] ToOrderBookEntryArray(Symbol symbol, List<RawDecimalOrderBookEntry> data)
    {
        // A null or empty side yields an empty array rather than null, so callers can iterate Bids
        // and Asks without checks.
        if (data == null || data.Count == 0)
        {
            return [];
        }

        var result = new OrderBookEntry[data.Count];

        for (var index = 0; index < data.Count; index++)
        {
            RawDecimalOrderBookEntry source = data[index];
            result[index] = new OrderBookEntry(
                source.Price.ToScaled(symbol.TickSizeCount),
                source.Quantity.ToScaled(symbol.StepSizeCount));
        }

        return result;
    }
}

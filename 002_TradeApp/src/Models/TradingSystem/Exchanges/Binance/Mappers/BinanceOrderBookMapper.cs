using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot;
using Braroro.Utils;
using RawFuturesOrderBook = TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures.BinanceFuturesOrderBook;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers;

/// <summary>
/// Provides methods for mapping Binance Order Book models to application models.
/// </summary>
internal static class BinanceOrderBookMapper
{
    /// <summary>
    /// Converts Binance futures order book data to application order book update data.
    /// </summary>
    /// <param name="binanceOrderbookUpdate">Binance futures order book data.</param>
    /// <param name="symbol">Symbol identifier for which the order book is being retrieved.</param>
    /// <returns>Application order book update data.</returns>
    public static OrderBookUpdate ToOrderBookUpdate(this RawFuturesOrderBook binanceOrderbookUpdate, Symbol symbol)
    {
        // A REST depth response is a full book, so it is flagged as a snapshot. The socket
        // mappings leave this flag at its default so those results are treated as incremental
        // updates.
        return new BinanceFuturesOrderBookUpdate
        {
            LastUpdateId = binanceOrderbookUpdate.LastUpdateId,
            Bids = ConvertOrderbookEntries(symbol, binanceOrderbookUpdate.Bids),
            Asks = ConvertOrderbookEntries(symbol, binanceOrderbookUpdate.Asks),
            IsSnapshot = true
        };
    }

    /// <summary>
    /// Converts Binance futures order book message to application order book update data.
    /// </summary>
    /// <param name="binanceOrderbookUpdate">Binance futures order book update data.</param>
    /// <param name="symbol">Symbol identifier for which the order book is being retrieved.</param>
    /// <returns>Application order book update data.</returns>
    public static OrderBookUpdate ToOrderBookUpdate(this BinanceFuturesOrderBookMessage binanceOrderbookUpdate, Symbol symbol)
    {
        // Futures stream events carry three sequence IDs: first, last, and last-in-stream. All
        // three are copied so the consumer can check that each event continues from the previous
        // one.
        return new BinanceFuturesOrderBookUpdate
        {
            FirstUpdateId = binanceOrderbookUpdate.FirstUpdateId,
            LastUpdateId = binanceOrderbookUpdate.LastUpdateId,
            LastInStreamUpdateId = binanceOrderbookUpdate.LastInStreamUpdateId,
            Bids = ConvertOrderbookEntries(symbol, binanceOrderbookUpdate.Bids),
            Asks = ConvertOrderbookEntries(symbol, binanceOrderbookUpdate.Asks)
        };
    }

    /// <summary>
    /// Converts Binance spot order book data to application order book update data.
    /// </summary>
    /// <param name="binanceOrderbookUpdate">Binance spot order book data.</param>
    /// <param name="symbol">Symbol identifier for which the order book is being retrieved.</param>
    /// <returns>Application order book update data.</returns>
    public static OrderBookUpdate ToOrderBookUpdate(this BinanceSpotOrderBook binanceOrderbookUpdate, Symbol symbol)
    {
        return new BinanceSpotOrderBookUpdate
        {
            LastUpdateId = binanceOrderbookUpdate.LastUpdateId,
            Bids = ConvertOrderbookEntries(symbol, binanceOrderbookUpdate.Bids),
            Asks = ConvertOrderbookEntries(symbol, binanceOrderbookUpdate.Asks),
            IsSnapshot = true
        };
    }

    /// <summary>
    /// Converts Binance spot order book message to application order book update data.
    /// </summary>
    /// <param name="binanceOrderbookUpdate">Binance spot order book update data.</param>
    /// <param name="symbol">Symbol identifier for which the order book is being retrieved.</param>
    /// <returns>Application order book update data.</returns>
    public static OrderBookUpdate ToOrderBookUpdate(this BinanceSpotOrderBookMessage binanceOrderbookUpdate, Symbol symbol)
    {
        // Spot stream events have no last-in-stream ID, so only the first and last update IDs are
        // copied.
        return new BinanceSpotOrderBookUpdate
        {
            FirstUpdateId = binanceOrderbookUpdate.FirstUpdateId,
            LastUpdateId = binanceOrderbookUpdate.LastUpdateId,
            Bids = ConvertOrderbookEntries(symbol, binanceOrderbookUpdate.Bids),
            Asks = ConvertOrderbookEntries(symbol, binanceOrderbookUpdate.Asks)
        };
    }

    private static OrderBookEntry[] ConvertOrderbookEntries(Symbol symbol, List<RawDecimalOrderBookEntry> entries)
    {
        // An empty side of the book returns the shared empty array, so no new array is allocated
        // for it.
        if (entries.Count == 0)
        {
            return System.Array.Empty<OrderBookEntry>();
        }

        // The output has exactly one entry per input level, in the same order, so the price
        // ordering the exchange sends is kept.
        var result = new OrderBookEntry[entries.Count];
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Prices are scaled by the symbol's tick-size count and quantities by its step-size
            // count. Each side needs its own precision, so swapping the two would misplace the
            // decimal point on every level.
            result[i] = new OrderBookEntry(
                entry.Price.ToScaled(symbol.TickSizeCount),
                entry.Quantity.ToScaled(symbol.StepSizeCount));
        }

        return result;
    }
}

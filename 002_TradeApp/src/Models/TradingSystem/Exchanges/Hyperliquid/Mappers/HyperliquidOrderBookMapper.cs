/*
 * Turns exchange order-book messages into OrderBookUpdate objects. The first side of the message's
 * Levels is bids and the second is asks. Every public method returns null when either side is
 * missing. Price levels are scaled to integers using the symbol's current tick and step counts.
 * Each time a non-empty level is mapped, the symbol's tick size may be refreshed first.
 */
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.MarketData;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Mappers;

internal static class HyperliquidOrderBookMapper
{
    /// <summary>
    /// Builds a full snapshot, then passes it by ref to the symbol's order book, which can alter or
    /// replace it before it is returned. The cast throws if that order book is not a
    /// HyperliquidOrderBook.
    /// </summary>
    public static OrderBookUpdate? ToOrderBookUpdate(
        this HyperliquidOrderBookMessage hyperliquidOrderbook,
        Symbol symbol)
    {
        var levels = hyperliquidOrderbook.Levels;
        // Fewer than two level arrays means bids or asks are absent, so no update is produced.
        if (levels.Length < 2)
            return null;

        var orderbook = new HyperliquidOrderBookUpdate
        {
            Bids = MapLevel(symbol, levels[0]),
            Asks = MapLevel(symbol, levels[1]),
            IsSnapshot = true,
            LastUpdateId = hyperliquidOrderbook.Timestamp
        };

        ((HyperliquidOrderBook)symbol.OrderBook).ConvertToIncrement(ref orderbook);

        return orderbook;
    }

    /// <summary>
    /// Unlike the other two methods, the update id comes from the caller's timestamp rather than
    /// the message's own timestamp.
    /// </summary>
    public static OrderBookUpdate? ToOrderBookDiff(
        this HyperliquidOrderBookMessage hyperliquidOrderbook,
        Symbol symbol,
        long timestamp)
    {
        var levels = hyperliquidOrderbook.Levels;
        if (levels.Length < 2)
            return null;

        return new HyperliquidOrderBookUpdate
        {
            Bids = MapLevel(symbol, levels[0]),
            Asks = MapLevel(symbol, levels[1]),
            IsSnapshot = false,
            LastUpdateId = timestamp
        };
    }

    public static OrderBookUpdate? ToOrderBookSnapshot(
        this HyperliquidOrderBookMessage hyperliquidOrderbook,
        Symbol symbol)
    {
        var levels = hyperliquidOrderbook.Levels;
        if (levels.Length < 2)
            return null;

        return new HyperliquidOrderBookUpdate
        {
            Bids = MapLevel(symbol, levels[0]),
            Asks = MapLevel(symbol, levels[1]),
            IsSnapshot = true,
            LastUpdateId = hyperliquidOrderbook.Timestamp
        };
    }

    /// <summary>
    /// The target array has the same length and order as the source, so an empty side maps to an
    /// empty array without touching the tick size.
    /// </summary>
    private static OrderBookEntry[] MapLevel(
        Symbol symbol,
        HyperliquidOrderBookEntry[] source)
    {
        var target = new OrderBookEntry[source.Length];
        if (source.Length == 0)
            return target;

        // The first price is used unscaled to refresh the tick size, before the loop scales every
        // level.
        var firstPrice = source[0].Price;
        HyperliquidMarketDataProviderHelper.TryUpdateSymbolTickSize(symbol, (decimal)firstPrice.Value / NumericUtility.Pow10(firstPrice.Decimals));

        for (var i = 0; i < source.Length; i++)
        {
            var entry = source[i];

            // Scaling happens after the tick-size refresh above, so every level uses the possibly
            // updated TickSizeCount.
            target[i] = new(
                entry.Price.ToScaled(symbol.TickSizeCount),
                entry.Quantity.ToScaled(symbol.StepSizeCount));
        }

        return target;
    }
}

/*
 * Converts OKX order book data from socket messages or REST snapshots into OrderBookUpdate
 * objects. Prices are scaled by the symbol's TickSizeCount, and quantities go through
 * GetLongQuantity, with future sizes first multiplied by ContractValue. The REST path reads and
 * sets state on the symbol's OKXOrderBook, so it decides per call between a full conversion and an
 * incremental one.
 */
#region Using Directives

using System.Buffers;
using Braroro.Utils;

using TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;
using TradeApp.TradingSystem.Exchanges.OKX.MarketData;

using OKXRestOrderBook = TradeApp.Models.TradingSystem.Exchanges.OKX.REST.OKXOrderBook;
using OKXOrderBook = TradeApp.TradingSystem.Exchanges.OKX.MarketData.OKXOrderBook;
using OKXOrderBookEntry = TradeApp.Models.TradingSystem.Exchanges.OKX.REST.OKXOrderBookEntry;
using OKXSocketOrderBookEntry = TradeApp.Models.TradingSystem.Exchanges.OKX.Socket.OKXOrderBookEntry;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Mappers;

/// <summary>
/// Provides extension methods for mapping <see cref="OrderBookUpdate"/> between different OKX data models.
/// </summary>
internal static class OKXOrderBookMapper
{
    public static OrderBookUpdate ToOrderBookUpdate(this OKXOrderBookMessage okxOrderbook, Symbol symbol)
    {
        // A missing previous sequence id becomes 0 here. A missing sequence id likewise gives
        // LastUpdateId 0.
        var previousUpdateId = okxOrderbook.PreviousSequenceId.GetValueOrDefault();

        return new OKXOrderBookUpdate
        {
            PreviousUpdateID = previousUpdateId,
            LastUpdateId = okxOrderbook.SequenceId.GetValueOrDefault(),
            Bids = ConvertSide(symbol, okxOrderbook.Bids),
            Asks = ConvertSide(symbol, okxOrderbook.Asks),
        };
    }

    public static OKXOrderBookUpdate ToOrderBookUpdate(this OKXRestOrderBook okxOrderbook, Symbol symbol)
    {
        OrderBookEntry[] bids;
        OrderBookEntry[] asks;

        var okxOrderBook = (OKXOrderBook)symbol.OrderBook;
        // The incremental path runs only once a REST snapshot has set the flag and the book is
        // processing. Every other case, including the first snapshot, takes the full conversion
        // below.
        var isExtraUpdate = okxOrderBook.IsExtraSnapshotSet && okxOrderBook.IsProcessing;

        if (isExtraUpdate)
        {
            bids = ConvertSide(symbol, okxOrderbook.Bids, okxOrderBook, isBids: true);
            asks = ConvertSide(symbol, okxOrderbook.Asks, okxOrderBook, isBids: false);

            static OrderBookEntry[] ConvertSide(Symbol symbol, OKXOrderBookSide side, OKXOrderBook okxOrderBook, bool isBids)
            {
                var count = side.Count;

                // Rent can return an array longer than count, so count is passed on and only the
                // first count slots are filled.
                var entriesArray = ArrayPool<OrderBookEntry>.Shared.Rent(count);

                try
                {
                    for (var i = 0; i < count; i++)
                        entriesArray[i] = ConvertEntry(symbol, side[i]);

                    return okxOrderBook.ConvertSideToIncrement(entriesArray, count, isBids);
                }
                finally
                {
                    // The buffer goes back to the pool even when conversion throws. The caller
                    // receives whatever ConvertSideToIncrement returns, not this buffer.
                    ArrayPool<OrderBookEntry>.Shared.Return(entriesArray);
                }
            }
        }
        else
        {
            bids = ConvertSide(symbol, okxOrderbook.Bids);
            asks = ConvertSide(symbol, okxOrderbook.Asks);

            okxOrderBook.IsExtraSnapshotSet = true;
        }

        return new OKXOrderBookUpdate
        {
            PreviousUpdateID = -1L,
            LastUpdateId = okxOrderbook.SequenceId.GetValueOrDefault(),
            Bids = bids,
            Asks = asks,
            IsSnapshot = false,
            IsExtraUpdate = true,
        };
    }

    #region Helper methods

    static OrderBookEntry[] ConvertSide(Symbol symbol, OKXSocketOrderBookEntry[] side)
    {
        var entries = new OrderBookEntry[side.Length];

        for (int i = 0; i < side.Length; i++)
        {
            var e = side[i];

            // For futures, ContractValue must be non-null. For example, 5 contracts at 0.01 give
            // 0.05 before GetLongQuantity.
            var quantity = symbol.Type == Braroro.Enums.SymbolType.Future 
                ? symbol.GetLongQuantity(e.Quantity * symbol.ContractValue.Value) 
                : symbol.GetLongQuantity(e.Quantity);

            entries[i] = new OrderBookEntry(e.Price.ToScaled(symbol.TickSizeCount), quantity);
        }

        return entries;
    }
    
    static OrderBookEntry[] ConvertSide(Symbol symbol, OKXOrderBookSide side)
    {
        var entries = new OrderBookEntry[side.Count];

        for (int i = 0; i < side.Count; i++)
            entries[i] = ConvertEntry(symbol, side[i]);

        return entries;
    }

    /// <summary>
    /// Applies the same price and quantity rules as the socket overload to a single REST entry.
    /// </summary>
    static OrderBookEntry ConvertEntry(Symbol symbol, OKXOrderBookEntry e)
    {
        var quantity = symbol.Type == Braroro.Enums.SymbolType.Future 
            ? symbol.GetLongQuantity(e.Quantity * symbol.ContractValue.Value) 
            : symbol.GetLongQuantity(e.Quantity);

        return new OrderBookEntry(e.Price.ToScaled(symbol.TickSizeCount), quantity);
    }
    #endregion
}

/*
 * Futures order book that reports its current state as a Binance futures update flagged as a full
 * snapshot.
 */
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;

namespace TradeApp.TradingSystem.Exchanges.Binance.MarketData;

internal sealed class BinanceFuturesOrderBook(Symbol symbol) : OrderBook(symbol)
{
    public override OrderBookUpdate GetCurrentSnapshot()
    {
        // LastUpdateId carries the book's last sequence number beside the current Asks and Bids.
        return new BinanceFuturesOrderBookUpdate
        {
            LastUpdateId = LastSequenceNumber,
            Asks = Asks,
            Bids = Bids,
            IsSnapshot = true
        };
    }
}

/*
 * Order book for one BingX symbol that reports its current state as a BingX futures update marked
 * as a full snapshot.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.BingX;

namespace TradeApp.TradingSystem.Exchanges.BingX.MarketData;

internal sealed class BingXOrderBook : OrderBook
{
    public BingXOrderBook(Symbol symbol) : base(symbol)
    {
    }

    public override OrderBookUpdate GetCurrentSnapshot()
    {
        return new BingXFuturesOrderBookUpdate
        {
            LastUpdateId = LastSequenceNumber,
            Asks = Asks,
            Bids = Bids,
            IsSnapshot = true
        };
    }
}

/*
 * Order book for one symbol that reports auction support and builds snapshot updates carrying its
 * current asks, bids and last sequence number as the update id.
 */
namespace TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

internal sealed class PropBraroroOrderBook(Models.TradingSystem.Symbol symbol) : OrderBook(symbol)
{
    public override bool IsAuctionSupported => true;

    public override Models.TradingSystem.OrderBookUpdate GetCurrentSnapshot()
    {
        return new PropOrderBookUpdate
        {
            LastUpdateId = LastSequenceNumber,
            Asks = Asks,
            Bids = Bids,
            IsSnapshot = true
        };
    }
}

/*
 * Order book for a Kraken futures symbol; its current state is exported as a snapshot update that
 * uses the last sequence number as the update id.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Kraken;

namespace TradeApp.TradingSystem.Exchanges.Kraken.MarketData;

internal sealed class KrakenFuturesOrderBook(Symbol symbol) : OrderBook(symbol)
{
    public override OrderBookUpdate GetCurrentSnapshot()
        => new KrakenFuturesOrderBookUpdate
           {
               LastUpdateId = LastSequenceNumber,
               Asks = Asks,
               Bids = Bids,
               IsSnapshot = true
           };
}

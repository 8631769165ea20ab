/*
 * Gives OrderBook Binance spot snapshot output: GetCurrentSnapshot packs the book's last sequence
 * number, asks and bids into an update that is flagged as a snapshot.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;

namespace TradeApp.TradingSystem.Exchanges.Binance.MarketData;

internal sealed class BinanceSpotOrderBook(Symbol symbol) : OrderBook(symbol)
{
    public override OrderBookUpdate GetCurrentSnapshot() => new BinanceSpotOrderBookUpdate
    {
        LastUpdateId = LastSequenceNumber,
        Asks = Asks,
        Bids = Bids,
        IsSnapshot = true
    };
}

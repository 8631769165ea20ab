/*
 * Bitget order book whose snapshot hands back the current asks and bids, using LastSequenceNumber
 * as the update id and marking the result as a full snapshot.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Bitget;

namespace TradeApp.TradingSystem.Exchanges.Bitget.MarketData;

internal sealed class BitgetOrderBook(Symbol symbol) : OrderBook(symbol)
{
    public override OrderBookUpdate GetCurrentSnapshot() => new BitgetOrderBookUpdate()
    {
        LastUpdateId = LastSequenceNumber,
        Asks = Asks,
        Bids = Bids,
        IsSnapshot = true,
    };
}

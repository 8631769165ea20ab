/*
 * An Aster order book whose snapshot reports the last sequence number as LastUpdateId and passes
 * on the current asks and bids.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Aster;

namespace TradeApp.TradingSystem.Exchanges.Aster.MarketData;

internal sealed class AsterOrderBook(Symbol symbol) : OrderBook(symbol)
{
	public override OrderBookUpdate GetCurrentSnapshot() => new AsterOrderBookUpdate
	{
		LastUpdateId = LastSequenceNumber,
		Asks = Asks,
		Bids = Bids,
		IsSnapshot = true,
	};
}

/*
 * Adapts the shared OrderBook to MEXC futures and reports its current state as a snapshot update.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;

namespace TradeApp.TradingSystem.Exchanges.Mexc.MarketData;

/// <summary>
/// Order book для MEXC Futures
/// </summary>
internal sealed class MexcFuturesOrderBook : OrderBook
{
	public MexcFuturesOrderBook(Symbol symbol) : base(symbol)
	{
		// Runs only after base(symbol) has already executed with the given value.
		ArgumentNullException.ThrowIfNull(symbol);
	}

	public override OrderBookUpdate GetCurrentSnapshot()
	{
		return new MexcFuturesOrderBookUpdate
		{
			LastUpdateId = LastSequenceNumber,
			Asks = Asks,
			Bids = Bids,
			IsSnapshot = true,
		};
	}
}

/*
 * Mark price for a symbol as an optional long, set once at initialization.
 */
namespace TradeApp.Models.TradingSystem;

sealed class MarkPriceInfo
{
	public Symbol Symbol { get; init; }

	public long? MarkPrice { get; init; }
}

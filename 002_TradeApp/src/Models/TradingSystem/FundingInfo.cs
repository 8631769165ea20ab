/*
 * Funding rate and next funding time for a symbol, set once at initialization.
 */
namespace TradeApp.Models.TradingSystem;

sealed class FundingInfo
{
	public decimal FundingRate { get; init; }

	public long NextFundingTime { get; init; }

	public Symbol Symbol { get; init; }
}

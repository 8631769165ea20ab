/*
 * Slippage expressed as a percent or in ticks; Percent is the default.
 */
namespace TradeApp.Models.Configuration;

internal enum SlippageMode
{
	Percent,
	Ticks
}

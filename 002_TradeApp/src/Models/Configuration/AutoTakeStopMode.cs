/*
 * Modes for the auto take/stop; None is declared last, so the default is Money.
 */
namespace TradeApp.Models.Configuration;

internal enum AutoTakeStopMode
{
	Money,
	Percent,
	Ticks,
	None,
}

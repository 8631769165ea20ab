/*
 * Roulette display choice, where None is 0, Percent is 1 and Points is 2.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum RouletteDisplayType
{
	[Description("RouletteDisplayNone")]
	None = 0,

	[Description("RouletteDisplayPercent")]
	Percent = 1,

	[Description("RouletteDisplayPoints")]
	Points = 2,
}

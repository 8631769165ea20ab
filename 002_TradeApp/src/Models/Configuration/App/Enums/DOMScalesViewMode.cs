/*
 * DOM scale modes: Price has Description "X", Percent is the other mode.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum DOMScalesViewMode
{
	[Description("X")]
	Price,

	[Description("RouletteDisplayPercent")]
	Percent
}

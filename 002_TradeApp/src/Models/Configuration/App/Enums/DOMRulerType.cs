/*
 * DOM ruler kinds. Percent reuses the RouletteDisplayPercent description key.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum DOMRulerType
{
	[Description("RouletteDisplayPercent")]
	Percent,

	[Description("RulerTypeLiquidity")]
	Liquidity,

	[Description("RulerTypePnL")]
	PnL,

	[Description("RulerTypeTicks")]
	Ticks
}

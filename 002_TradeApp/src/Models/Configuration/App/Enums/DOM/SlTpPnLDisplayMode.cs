/*
 * Flag set for SL/TP PnL buttons; Usdt | Percent gives 3, and None is 0.
 */
using System;
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums.DOM;

[Flags]
public enum SlTpPnLDisplayMode
{
	[Description("NoButton")]
	None = 0,

	[Description("USDT")]
	Usdt = 1 << 0,

	[Description("%")]
	Percent = 1 << 1
}

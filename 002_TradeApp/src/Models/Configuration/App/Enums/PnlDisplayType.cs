/*
 * Ways to show PnL: remainder, total, or total with remainder.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum PnlDisplayType
{
	[Description("PnlDisplayRemainder")]
	Remainder,

	[Description("PnlDisplayTotal")]
	Total,

	[Description("PnlDisplayTotalRemainder")]
	TotalRemainder,
}

/*
 * Units for showing profit: money, percent, or points.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum ProfitDisplayType
{
	[Description("ProfitDisplayMoney")]
	Money,

	[Description("ProfitDisplayPercent")]
	Percent,

	[Description("ProfitDisplayPoints")]
	Points,
}

/*
 * Where a group chart sits: above (Top) or below (Bottom).
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum GroupChartLocation
{
	[Description("ChartLocationAbove")]
	Top,

	[Description("ChartLocationBelow")]
	Bottom
}

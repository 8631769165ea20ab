/*
 * PnL items that can be combined as flags. The values are 1, 2, 4 and 8, so all four together give
 * 15. No member has the value 0.
 */
using System;
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

[Flags]
public enum ChartPnLSettingsType
{
	[Description("ChartPnLSettingsDirection")]
	Direction = 1 << 0,

	[Description("ChartPnLSettingsDuration")]
	Duration = 1 << 1,

	[Description("ChartPnLSettingsFinRes")]
	FinRes = 1 << 2,

	[Description("ChartPnLSettingsPercentRes")]
	PercentRes = 1 << 3
}

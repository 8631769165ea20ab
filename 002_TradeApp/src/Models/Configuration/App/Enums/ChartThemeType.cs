/*
 * Chart themes; Light is 0 and so is the default.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum ChartThemeType
{
	[Description(nameof(Light))]
	Light,

	[Description(nameof(Dark))]
	Dark,
}

/*
 * Roulette settings as flags. Precent is 0, so it is the value when no bit is set. The other five
 * are 1, 2, 4, 8 and 16, and together they give 31.
 */
using System;
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

[Flags]
public enum RouletteSettingsType
{
	[Description("RouletteSettingsPrecent")]
	Precent = 0,

	[Description("RouletteSettingsPoints")]
	Points = 1 << 0,

	[Description("RouletteSettingsTime")]
	Time = 1 << 1,

	[Description("RouletteSettingsBars")]
	Bars = 1 << 2,

	[Description("RouletteSettingsPrice")]
	Price = 1 << 3,

	[Description("RouletteSettingsVolumeSum")]
	VolumeSum = 1 << 4
}

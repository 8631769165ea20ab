/*
 * Indicator flags. Volume is 0, so it is the value when no other flag is set. Enum.HasFlag(Volume)
 * returns true for any value.
 */
using System;
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

[Flags]
public enum IndicatorsType
{
	[Description("IndicatorsVolume")]
	Volume = 0,

	[Description("IndicatorsVolumeInCurrency")]
	VolumeInCurrency = 1 << 0,

	[Description("IndicatorsVWAP")]
	VWAP = 1 << 1,

	[Description("IndicatorsEMA")]
	EMA = 1 << 2
}

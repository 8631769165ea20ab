/*
 * Ways to draw an indicator: as candles or as an area.
 */
using System.ComponentModel;

namespace Braroro.Enums;

internal enum IndicatorDisplayMode{
	[Description("Candles")]
	Candles,
	[Description("Area")]
	Area
} 

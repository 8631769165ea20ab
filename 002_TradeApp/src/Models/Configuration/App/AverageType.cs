/*
 * Averaging kinds; each Description matches the member name because it uses nameof.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App;

internal enum AverageType
{
	[Description(nameof(SMA))]
	SMA,

	[Description(nameof(EMA))]
	EMA,

	[Description(nameof(RMA))]
	RMA,

	[Description(nameof(WMA))]
	WMA,
}

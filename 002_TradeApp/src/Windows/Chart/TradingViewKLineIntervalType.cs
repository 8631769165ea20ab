/*
 * Each chart interval's value is its length in seconds. Description holds a resolution code:
 * second intervals end in S, minute intervals are bare minute counts, and day, week and month
 * intervals use D, W and M.
 */
using System.ComponentModel;

namespace TradeApp.Windows.Chart;

internal enum TradingViewKLineIntervalType{
	[Description("1S")]
	OneSecond = 1,

	[Description("5S")]
	FiveSeconds = 5,

	[Description("10S")]
	TenSeconds = 10,

	[Description("15S")]
	FifteenSeconds = 15,

	[Description("30S")]
	ThirtySeconds = 30,

	[Description("1")]
	OneMinute = 60,

	[Description("5")]
	FiveMinutes = 300,

	[Description("15")]
	FifteenMinutes = 900,

	[Description("30")]
	ThirtyMinutes = 1800,

	[Description("60")]
	OneHour = 3600,

	[Description("120")]
	TwoHours = 7200,
	[Description("240")]
	FourHours = 14400,

	[Description("1D")]
	OneDay = 86400,

	[Description("1W")]
	OneWeek = 604800,

	/// <summary>
	/// OneMonth is 2419200 seconds, which is 28 days (28 × 86400).
	/// </summary>
	[Description("1M")]
	OneMonth = 2419200
}

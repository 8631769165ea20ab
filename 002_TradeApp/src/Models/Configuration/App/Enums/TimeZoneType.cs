/*
 * Time zones as whole-hour offsets from UTC. Each value equals its offset, so casting the value to
 * int gives the hours; for example, UTCm5 gives -5. Members run from UTC+13 down to UTC-3 and on
 * to UTC-10. No member exists for -1, -2 or below -10.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum TimeZoneType
{
#pragma warning disable CS1591
	[Description("UTC")]
	UTC = 0,

	[Description("UTC+1")]
	UTC1 = 1,

	[Description("UTC+2")]
	UTC2 = 2,

	[Description("UTC+3")]
	UTC3 = 3,

	[Description("UTC+4")]
	UTC4 = 4,

	[Description("UTC+5")]
	UTC5 = 5,

	[Description("UTC+6")]
	UTC6 = 6,

	[Description("UTC+7")]
	UTC7 = 7,

	[Description("UTC+8")]
	UTC8 = 8,

	[Description("UTC+9")]
	UTC9 = 9,

	[Description("UTC+10")]
	UTC10 = 10,

	[Description("UTC+11")]
	UTC11 = 11,

	[Description("UTC+12")]
	UTC12 = 12,

	[Description("UTC+13")]
	UTC13 = 13,

	[Description("UTC-3")]
	UTCm3 = -3,

	[Description("UTC-4")]
	UTCm4 = -4,

	[Description("UTC-5")]
	UTCm5 = -5,

	[Description("UTC-6")]
	UTCm6 = -6,

	[Description("UTC-7")]
	UTCm7 = -7,

	[Description("UTC-8")]
	UTCm8 = -8,

	[Description("UTC-9")]
	UTCm9 = -9,

	[Description("UTC-10")]
	UTCm10 = -10
#pragma warning restore CS1591
}

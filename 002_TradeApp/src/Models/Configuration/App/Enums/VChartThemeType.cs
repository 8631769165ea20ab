/*
 * Public chart theme kinds. Each Description attribute uses nameof, so its text always equals the
 * member name, for example Graphite.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum VChartThemeType
{
	[Description(nameof(Light))]
	Light,

	[Description(nameof(Asphalt))]
	Asphalt,

	[Description(nameof(Obsidian))]
	Obsidian,

	[Description(nameof(Graphite))]
	Graphite,

	[Description(nameof(Custom))]
	Custom
}

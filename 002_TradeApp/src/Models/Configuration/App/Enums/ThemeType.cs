/*
 * App themes, valued 0 to 3; DOMThemeType repeats these and adds Custom.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum ThemeType
{
	[Description(nameof(Light))]
	Light,

	[Description(nameof(Asphalt))]
	Asphalt,

	[Description(nameof(Obsidian))]
	Obsidian,

	[Description(nameof(Graphite))]
	Graphite
}

/*
 * DOM themes; these are the app themes plus Custom, which is value 4.
 */
using System.ComponentModel;

namespace TradeApp.Models.Configuration.App.Enums;

public enum DOMThemeType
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

/*
 * Which part of the app a theme provider serves; App is 0.
 */
namespace TradeApp.Models.Configuration.App.Enums;

#pragma warning disable CA1008
public enum ThemesProviderType
{
	App,
	DOM,
	Chart,
}
#pragma warning restore CA1008

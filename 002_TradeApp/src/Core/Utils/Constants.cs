/*
 * Holds one shared constant: the text shown in place of an empty value.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using TradeApp.Core.Enums;

namespace TradeApp.Core.Utils;

public static class Constants
{
	public const string EmptyValuePlaceholder = " — ";
}

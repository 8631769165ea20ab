/*
 * Contract for a window that reports its hotkey type.
 */
using TradeApp.Core.Enums.HotKeys;

namespace TradeApp.Core.Interfaces;

internal interface IWindow
{
	HotkeyType HotkeyType { get; }
}

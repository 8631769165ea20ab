/*
 * Contract for a window view model: window type, owner control, hotkey blocking.
 */
using System;
using Avalonia.Controls;

namespace TradeApp.Core.Interfaces;

internal interface IWindowViewModel
{
	Type WindowType { get; }
	Control OwnerControl { get; set; }
	bool IsHotkeysBlocked { get; set; }
}

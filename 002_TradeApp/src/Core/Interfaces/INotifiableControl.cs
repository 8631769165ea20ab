/*
 * Contract exposing a user control and the dockable that may hold it.
 */
using Avalonia.Controls;
using Dock.Model.Core;

namespace TradeApp.Core.Interfaces;

internal interface INotifiableControl
{
	UserControl Control { get; }
	IDockable? Dockable { get; }
}

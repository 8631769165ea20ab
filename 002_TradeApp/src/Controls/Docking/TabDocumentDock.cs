using Dock.Model.Avalonia.Controls;
using TradeApp.Core.Docking;

namespace TradeApp.Controls.Docking;

/// <summary>
/// The dock that holds a window's tabs (MainWindow.axaml gives it its own template).
/// </summary>
internal class TabDocumentDock : DocumentDock, ITabDocumentDock
{
}

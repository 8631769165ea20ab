using Dock.Model.Controls;

namespace TradeApp.Core.Docking;

/// <summary>
/// The dock that holds a window's tabs.
/// </summary>
internal interface ITabDocumentDock : IDocumentDock
{
}

using Avalonia.Controls.Primitives;
using Dock.Avalonia.Controls;

namespace TradeApp.Controls.Docking;

/// <summary>
/// The main window's dock host: a DockControl the dock factory tells apart from the other hosts
/// (floating windows), drawn with the DockControl theme. While the active tab has no document it
/// shows the empty-document view over itself.
/// </summary>
public class MainDockControl : DockControl
{
    protected override Type StyleKeyOverride => typeof(DockControl);

    internal void AddEmptyDocumentAdorner()
    {
        if (AdornerLayer.GetAdorner(this) is not EmptyDocumentControl)
            AdornerLayer.SetAdorner(this, new EmptyDocumentControl());
    }

    internal void RemoveEmptyDocumentAdorner() => AdornerLayer.SetAdorner(this, null);
}

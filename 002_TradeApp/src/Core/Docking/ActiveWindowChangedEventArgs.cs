using Dock.Model.Core;
using TradeApp.Core.Interfaces;

namespace TradeApp.Core.Docking;

/// <summary>
/// The active window document of a dock window has changed.
/// </summary>
/// <param name="activeWindow"> The window document that became active. </param>
/// <param name="parentWindow"> The dock window that holds it. </param>
internal sealed class ActiveWindowChangedEventArgs(IWindow? activeWindow, IDockWindow? parentWindow) : EventArgs
{
    public IWindow? ActiveWindow => activeWindow;

    public IDockWindow? ParentWindow => parentWindow;
}

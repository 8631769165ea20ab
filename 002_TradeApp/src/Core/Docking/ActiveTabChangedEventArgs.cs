using Dock.Model.Controls;
using Dock.Model.Core;

namespace TradeApp.Core.Docking;

/// <summary>
/// The active tab of a dock window has changed.
/// </summary>
/// <param name="activeTab"> The tab that became active. </param>
/// <param name="parentWindow"> The dock window that holds it. </param>
internal sealed class ActiveTabChangedEventArgs(IDockable? activeTab, IDockWindow? parentWindow) : EventArgs
{
    public IDockable? ActiveTab => activeTab;

    public IDockWindow? ParentWindow => parentWindow;
}

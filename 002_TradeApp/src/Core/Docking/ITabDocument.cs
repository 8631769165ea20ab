using Dock.Model.Core;

namespace TradeApp.Core.Docking;

/// <summary>
/// A tab of a window's tab strip (a tab or a tab group).
/// </summary>
internal interface ITabDocument : IDockable
{
}

using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using TradeApp.Controls;
using TradeApp.Core.Interfaces;
using static TradeApp.Controls.ContextMenuWindow;

namespace TradeApp.Core;

/// <summary>
/// Keeps the one context menu that is open: showing a menu closes the one before it, a menu is
/// found again by its id, and the press that took the focus from a menu does not reopen it.
/// </summary>
internal sealed class ContextMenuManager
{
    /// <summary>
    /// Where a closing menu is moved off the screens (outside macOS) before it is closed.
    /// </summary>
    internal static readonly PixelPoint ZeroPoint = new(-32000, -32000);

    /// <summary>
    /// How long after a menu was closed by a press a request to open the same menu is taken as
    /// that same press.
    /// </summary>
    private static readonly TimeSpan ClosedByPressInterval = TimeSpan.FromMilliseconds(300);

    private ContextMenuWindow? _menu;
    private string? _closedByPressId;
    private long _closedByPressAt;

    internal bool IsMenuOpened => _menu is { Status: not (ContextMenuStatus.Closing or ContextMenuStatus.Closed) };

    /// <summary>
    /// The menu items every tab and table menu starts with: the window linking menu of a view
    /// that listens to links.
    /// </summary>
    internal static List<Control> InitializeBaseContextMenuItems(object? viewModel)
        => viewModel is ILinkListener listener ? [listener.GetLinkMenuItem()] : [];

    internal bool ContextMenuVisible(string? menuId) => _menu?.ContextMenuVisible(menuId) == true;

    /// <summary>
    /// Shows the menu at a point of the owner; a null menu only closes the open one.
    /// </summary>
    internal ContextMenuWindow? ShowContextMenu(ContextMenuWindow? menu, Visual owner, Point position, string? menuId = null)
    {
        CloseContextMenu();
        if (menu is null)
            return null;

        _menu = menu;
        menu.ShowWindow(owner.PointToScreen(position), owner, TopLevel.GetTopLevel(owner) as Window);

        return menu;
    }

    /// <summary>
    /// Builds the menu with this id and shows it, unless the press that just closed that same
    /// menu is the one asking (then null: the press only closed it).
    /// </summary>
    internal ContextMenuWindow? ShowContextMenu(Func<string, ContextMenuWindow?> factory, Visual owner, Point position, string menuId)
    {
        if (menuId is not null && string.Equals(menuId, _closedByPressId, StringComparison.Ordinal)
            && Stopwatch.GetElapsedTime(_closedByPressAt) < ClosedByPressInterval)
        {
            _closedByPressId = null;
            return null;
        }

        return ShowContextMenu(factory(menuId!), owner, position, menuId);
    }

    /// <summary>
    /// Closes the open menu; with an id, only when the open menu is that one.
    /// </summary>
    internal void CloseContextMenu(string? menuId = null)
    {
        if (_menu is null || (menuId is not null && !_menu.ContextMenuVisible(menuId)))
            return;

        var menu = _menu;
        _menu = null;
        menu.CloseContextMenu();
    }

    internal void MarkClosedByPress(string? windowId)
    {
        _closedByPressId = windowId;
        _closedByPressAt = Stopwatch.GetTimestamp();
    }
}

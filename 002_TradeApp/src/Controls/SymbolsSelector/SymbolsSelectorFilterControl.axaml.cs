/*
 * Toggles a popup filter menu from the filter button: a click hides the menu if its window is
 * visible, otherwise opens it. Opening fills the first hosted control with quote items from the
 * view model, creates the menu window once and then reuses it, places it beside this control, sets
 * the ":open" pseudo-class and raises MenuOpenedEvent.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using TradeApp.Controls;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Controls.SymbolsSelector;

namespace TradeApp.Controls.SymbolsSelector;

public partial class SymbolsSelectorFilterControl : UserControl, IContextMenuRoot
{
    public static readonly RoutedEvent<RoutedEventArgs> MenuOpenedEvent =
        RoutedEvent.Register<ContextMenuRoot, RoutedEventArgs>(nameof(OnMenuOpened), RoutingStrategies.Bubble);

    private ContextMenuWindow? _contextMenu;

    /// <summary>
    /// A menu that was never created counts as inactive.
    /// </summary>
    private bool IsContextMenuActive => _contextMenu is { IsVisible: true };

    public event EventHandler<RoutedEventArgs>? OnMenuOpened
    {
        add => base.AddHandler(MenuOpenedEvent, value);
        remove => base.RemoveHandler(MenuOpenedEvent, value);
    }

    public List<Control> Controls { get; private set; }

    
    public SymbolsSelectorFilterControl()
    {
        InitializeComponent();
        // OpenContextMenu relies on index 0 being the control that receives the quote items.
        Controls = [ new SymbolSelectorCurrencyControl() ];
    }
    
    private SymbolsSelectorViewModel? ViewModel => DataContext as SymbolsSelectorViewModel;

    public void HideContextMenu()
    {
        PseudoClasses.Remove(":open");
        _contextMenu?.HideMenu();
    }

    public void CloseMenuWindow()
    {
        _contextMenu?.CloseMenuWindow();
    }

    public bool CheckContextMenuActive()
    {
        return _contextMenu?.CheckActive() ?? false;
    }

    private void HandleFilterButtonClick(object? sender, RoutedEventArgs e)
    {
        if (IsContextMenuActive)
        {
            HideContextMenu();
            return;
        }
        OpenContextMenu();        
    }

    private void OpenContextMenu()
    {
        var topLevel = TopLevel.GetTopLevel(this) as ContextMenuWindow;
        // The menu opens only when this control's top-level is a ContextMenuWindow; in any other
        // host the click does nothing.
        if (topLevel is null)
            return;

        if (IsContextMenuActive)
            return;

        // This is refreshed on every opening, so a reused window shows current data; it is null
        // when there is no view model.
        Controls[0].DataContext = ViewModel?.GetQuotesItems(false);
        
        // The window is built on the first opening only, so later changes to Controls don't reach
        // it.
        _contextMenu ??= new ContextMenuWindow(Controls, topLevel, null)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Background = topLevel.Background,
            Foreground = topLevel.Foreground,
            Width = double.NaN,
            MinWidth = 0
        };
        
        // This is one pixel past this control's right edge and five pixels above the button's top,
        // converted to screen coordinates.
        var point = this.PointToScreen(new Point(Bounds.Width + 1, QuotesFilterBtn.Bounds.Y - 5));
        _contextMenu.ShowWindow(point);
        
        PseudoClasses.Add(":open");
        RaiseEvent(new RoutedEventArgs(MenuOpenedEvent));
    }
}

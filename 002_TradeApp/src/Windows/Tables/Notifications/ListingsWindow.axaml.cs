/*
 * Hosts a listings table control, takes its view model from the DataContext, and opens two popup
 * menus anchored to toolbar buttons. Disposal runs on detach from the visual tree: the view model
 * is unlinked only when it still names this control as owner, and then the table is disposed. The
 * filters button toggles a menu: while one is open, a click closes it, and its Closed handler
 * clears the field and the view model's visibility flag. The settings popup is built through a
 * delegate and placed below the settings button, shifted left by the button's width, scaled to the
 * screen when a window owner exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Controls;
using TradeApp.Controls.Tables.Notifications.Listings;
using TradeApp.ViewModels.Tables.Notifications;

namespace TradeApp.Windows.Tables.Notifications;

internal sealed partial class ListingsWindow : UserControl, IWindow, IDisposable
{
    public TradeApp.Controls.Tables.Notifications.Listings.ListingsTable TableControl => ListingsTable;
    public HotkeyType HotkeyType => HotkeyType.ListingsTable;

    private ListingsTableViewModel? ViewModel { get; set; }
    private ContextMenuWindow? _filtersMenu;
    private PixelPoint _settingsPopupAnchorScreen;
    
    public ListingsWindow()
    {
        InitializeComponent();
    }
    
    public void Dispose()
    {
        if (ViewModel != null)
        {
            // If the view model's owner is some other control, it is left linked and this control
            // only disposes its own table.
            if (Equals(ViewModel?.OwnerControl, this))
            {
                ViewModel.UnlinkRecordsRow(); 
                ViewModel.OwnerControl = null;
                ViewModel = null;
            }
        }
        
        ListingsTable.Dispose();

        GC.SuppressFinalize(this);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        Dispose();
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    { 
        ViewModel = DataContext as ListingsTableViewModel;
        base.OnDataContextChanged(e);
    }

    private void OnListingsTable_GotFocus(object? sender, FocusChangedEventArgs a) => ViewModel?.Activate();

    private void FiltersBtn_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs a)
    {
        // Captured once so the Closed handler resets the flag on the same view model even if the
        // DataContext changes while the menu is open.
        var viewModel = ViewModel;

        // A click while the menu is open only closes it; the Closed handler then sets the field to
        // null, so the next click builds a fresh menu.
        if (_filtersMenu != null)
        {
            _filtersMenu.Close();
            return;
        }

        if (viewModel is not null)
            viewModel.IsFiltersMenuVisible = true;

        var control = new ListingsExchangeControl
        {
            DataContext = DataContext,
        };
        
        _filtersMenu = new ContextMenuWindow([control])
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        _filtersMenu.Closed += (_, _) =>
        {
            if (viewModel is not null)
                viewModel.IsFiltersMenuVisible = false;
            _filtersMenu = null;
        };

        if (Parent is Visual)
        {
            ContextMenuManager.ShowContextMenu(_filtersMenu, this, FiltersBtn.Bounds.TopLeft);
                
            // Overrides the placement after showing, putting the menu's top-left 5 pixels below
            // the button's left edge in screen coordinates.
            _filtersMenu.Position = this.PointToScreen(new Point(
                FiltersBtn.Bounds.Left,
                FiltersBtn.Bounds.Bottom + 5));
        }
    }

    private void NotificationSettingsBtn_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs a)
    {
        var anchor = new Point(NotificationSettingsBtn.Bounds.Right, NotificationSettingsBtn.Bounds.Bottom + 2);
        _settingsPopupAnchorScreen = this.PointToScreen(anchor);
        // The builder is passed as a delegate; if no popup comes back, nothing is positioned and
        // focus is left as is.
        var popup = ContextMenuManager.ShowContextMenu(BuildListingsNotificationSettingsMenu, this, anchor, "WatchlistTable");
        if (popup is null)
            return;

        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            // Without a window there is no screen scaling, so the raw width is used: anchor X 800
            // and width 30 give X 770.
            popup.Position = new PixelPoint(
                _settingsPopupAnchorScreen.X - (int)NotificationSettingsBtn.Width,
                _settingsPopupAnchorScreen.Y);
        }
        else
        {
            var screen = UserControlUtility.GetScreen(owner, _settingsPopupAnchorScreen);
            var scaling = screen?.Scaling ?? 1.0;
            // When no screen is found, scaling falls back to 1.0 and the work area to its default
            // value.
            var workArea = screen?.WorkingArea ?? default;
            // The width is converted to pixels: scaling 1.5 and width 30 shift the anchor 45
            // pixels left, so X 800 becomes 755.
            var rough = new PixelPoint(
                _settingsPopupAnchorScreen.X - (int)(NotificationSettingsBtn.Width * scaling),
                _settingsPopupAnchorScreen.Y);
            UserControlUtility.AdjustWindowPosition(rough, scaling, workArea, null, popup);
        }

        Core.Docking.DockingManager.ClearFocus(this);
    }
    
    /// <summary>
    /// Returns null when there is no view model, so no settings menu is built.
    /// </summary>
    private ContextMenuWindow? BuildListingsNotificationSettingsMenu(string menuName)
    {
        var vm = ViewModel;
        if (vm is null)
            return null;
            
        var content = new ListingNotificationSettingsControl
        {
            DataContext = vm,
        };

        var window = new ContextMenuWindow([content], this, vm, menuName)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            MinWidth = 40,
            SizeToContent = SizeToContent.WidthAndHeight,
        };
        return window;
    }
}

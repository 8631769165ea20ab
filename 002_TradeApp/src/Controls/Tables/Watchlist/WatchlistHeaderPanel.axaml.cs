/*
 * Header bar of a watchlist that opens three popups through the shared context menu manager: a
 * symbols selector beside the add-symbol button, a group submenu beside the add-group button, and
 * a settings panel left of the settings button. Each popup is built inside a factory callback,
 * which re-checks the cached view model and returns null when there is none. The view model is
 * cached on every data context change, and each opener returns early while it is null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Linq;
using TradeApp.Controls.SymbolsSelector;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Controls.Tables.Watchlist
{
    public partial class WatchlistHeaderPanel : UserControl
    {
        /// <summary>
        /// Null whenever DataContext is not a WatchlistViewModel.
        /// </summary>
        private WatchlistViewModel? _context;
        /// <summary>
        /// Screen position of the settings button's bottom-right corner, taken before the menu is
        /// shown and used afterwards to place the returned window.
        /// </summary>
        private PixelPoint _deadThreadGlobalPosition;

        public WatchlistHeaderPanel() => InitializeComponent();

        internal void OpenSymbolsSelector(string? titleFilter = null)
        {
            if (_context == null) return;

            var buttonPos = AddSymbolButton.Bounds;
            // Anchor sits 5 units right of the button's right edge, level with its top; bounds
            // X=10, Width=24, Y=4 give (39, 4).
            var point = new Point(buttonPos.X + buttonPos.Width + 5, buttonPos.Y);

            // Set before showing, so a null argument also replaces any filter left from an earlier
            // call.
            _context.SymbolsSelectorViewModel.TitleFilter = titleFilter;
            ProgramCore.ContextMenuManager.ShowContextMenu(a =>
            {
                if (_context == null) return null;

                var tablesPage = new SymbolsSelectorControl { DataContext = _context.SymbolsSelectorViewModel };
                _context.SymbolsSelectorViewModel.UpdateOwner(tablesPage);
                var symbolsSelector = new ContextMenuWindow([tablesPage], AddSymbolButton, _context, a)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    AllowVerticalResizing = true,
                    SizeToContent = SizeToContent.Width,
                    MinHeight = 66,
                    Height = ProgramCore.ConfigManager.General.SymbolsSelectorHeight,
                };
                symbolsSelector.SetZeroPadding();

                // Both local handlers capture this window; on Opened, the first
                // SymbolsSelectorControl in its panel gets OnOpen.
                void onSymbolsSelectorOpened(object? sender, EventArgs e)
                {
                    (symbolsSelector.ControlsPanel.Children
                        .FirstOrDefault(item => item is SymbolsSelectorControl) as SymbolsSelectorControl)?.OnOpen();
                }

                // Detaches both handlers from the window that raised OnHide, so they do not run
                // again for that window object.
                void onSymbolsSelectorClose(object? sender, RoutedEventArgs e)
                {
                    var selector = (ContextMenuWindow?)sender;
                    if (selector != null)
                    {
                        selector.Opened -= onSymbolsSelectorOpened;
                        selector.OnHide -= onSymbolsSelectorClose;
                    }
                }

                symbolsSelector.Opened += onSymbolsSelectorOpened;
                symbolsSelector.OnHide += onSymbolsSelectorClose;

                return symbolsSelector;
            }, this, point, _context.SymbolsSelectorId);
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            _context = DataContext as WatchlistViewModel;
        }

        private void OnMouseDown(object? sender, RoutedEventArgs a) => DockingManager.ClearFocus(this);
        private void AddSymbolButton_Click(object? sender, RoutedEventArgs a) => OpenSymbolsSelector();

        private void AddGroupButton_Click(object? sender, RoutedEventArgs a)
        {
            // Clears docking focus the same way a mouse-down does before opening the menu.
            OnMouseDown(sender, a);
            if (_context == null) return;

            var buttonPos = AddGroupButton.Bounds;
            var point = new Point(buttonPos.X + buttonPos.Width + 5, buttonPos.Y);

            // The key includes the view model's Id, so each watchlist uses its own menu key.
            ProgramCore.ContextMenuManager.ShowContextMenu(a =>
            {
                if (_context == null) return null;

                var addSymbol = _context.CreateAddSymbolSubMenuItems();
                // With no submenu items, the factory returns null instead of building an empty
                // window.
                if (addSymbol.Count == 0)
                    return null;

                return new ContextMenuWindow(addSymbol, _context, a, false)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                };
            }, AddGroupButton, point, $"WatchlistHeaderMenu{_context.Id}");
        }

        private void SettingsBtn_Click(object? sender, RoutedEventArgs a)
        {
            var buttonBounds = SettingsBtn.Bounds;
            var x = buttonBounds.Right;
            var y = buttonBounds.Bottom + 2;

            var point = new Point(x, y);
            // Converted to screen pixels here, because the window is positioned in screen
            // coordinates after it is returned.
            _deadThreadGlobalPosition = this.PointToScreen(point);

            var window = ProgramCore.ContextMenuManager.ShowContextMenu(a =>
            {
                if (_context == null) return null;

                var settings = new WatchlistSettingsControl { DataContext = _context };
                var window = new ContextMenuWindow([settings], this, _context, a)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    MinWidth = 40,
                };
                return window;
            }, this, point, "WatchlistTable");
            // A null window, for example when there was no view model, leaves nothing to position.
            if (window == null) return;

            /* place the window to the left of the settings button */
            if (TopLevel.GetTopLevel(this) is not Window parentWindow)
            {
                // Without an owning Window, the width is subtracted unscaled; X=800 and Width=200
                // give X=600.
                var pos = new PixelPoint(_deadThreadGlobalPosition.X - (int)window.Width, _deadThreadGlobalPosition.Y);
                window.Position = pos;
            }
            else
            {
                var screen = UserControlUtility.GetScreen(parentWindow, _deadThreadGlobalPosition);
                var scaling = screen?.Scaling ?? 1.0;
                var screenSize = screen?.WorkingArea ?? new PixelRect();
                // Width is multiplied by the screen's scaling to get pixels: 200 at 1.5 shifts
                // 300. An unknown screen falls back to scaling 1.0 and an empty working area.
                UserControlUtility.AdjustWindowPosition(new PixelPoint(_deadThreadGlobalPosition.X - (int)(window.Width * scaling), _deadThreadGlobalPosition.Y), scaling, screenSize, null, window);
            }
            // Focus is cleared again after the popup is placed.
            DockingManager.ClearFocus(this);
        }
    }
}

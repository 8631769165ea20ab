/*
 * Event handlers for theme changes, the symbol-selector popup's lifecycle and price-level alerts
 * on the shown symbol. CreateSymbolsSelectorMenu builds the popup and hooks its open and hide
 * handlers. The hide handler removes both handlers and clears SymbolsSelectorIsOpen, so each popup
 * carries one pair only while it is shown. The alert handlers act only when the event's symbol
 * equals Symbol and the event is not silent for the user.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Linq;
using TradeApp.Controls;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Utils;
using TradeApp.Controls.SymbolsSelector;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.Windows.TradeTape;

namespace TradeApp.ViewModels.Docking.Documents
{
    internal sealed partial class TradeTapeViewModel
    {
        private void OnAppThemeChanged(object sender, EventArgs e)
        {
            // Dropping the cached brush makes the lazy AlertsTabBackground getter rebuild it from
            // the new theme's color on its next read.
            _alertsTabBackground = null;
        }

        /// <summary>
        /// Passed as a factory to ContextMenuManager.ShowContextMenu in OpenSymbolsSelector, so a
        /// popup is built only when the menu manager asks for one.
        /// </summary>
        private ContextMenuWindow CreateSymbolsSelectorMenu(string name)
        {
            SymbolsSelectorControl control = new SymbolsSelectorControl() { DataContext = SymbolsSelectorViewModel };
            // The shared selector view model is re-pointed at the new control, because each popup
            // gets a fresh SymbolsSelectorControl.
            SymbolsSelectorViewModel.UpdateOwner(control);

            ContextMenuWindow contextMenu = new ContextMenuWindow(new[] { control },
                _tab, this, name)
            {
                // Placement is manual and only the height is user-resizable; the height comes from
                // general config and cannot go below 66.
                WindowStartupLocation = WindowStartupLocation.Manual,
                AllowVerticalResizing = true,
                SizeToContent = SizeToContent.Width,
                MinHeight = 66,
                Height = ProgramCore.ConfigManager.General.SymbolsSelectorHeight,
            };

            contextMenu.SetZeroPadding();
            contextMenu.Opened += OnSymbolsSelectorOpened;
            contextMenu.OnHide += OnSymbolsSelectorHide;

            return contextMenu;
        }

        private void OnSymbolsSelectorHide(object sender, RoutedEventArgs e)
        {
            // Both handlers are removed here, so a popup window that is hidden and dropped does
            // not keep calling into this view model.
            ContextMenuWindow contextMenu = (ContextMenuWindow)sender;
            contextMenu.Opened -= OnSymbolsSelectorOpened;
            contextMenu.OnHide -= OnSymbolsSelectorHide;
            SymbolsSelectorIsOpen = false;
        }

        private void OnSymbolsSelectorOpened(object sender, EventArgs e)
        {
            SymbolsSelectorIsOpen = true;
            ((ContextMenuWindow)sender).ControlsPanel.Children.OfType<SymbolsSelectorControl>().FirstOrDefault()?.OnOpen();
        }

        private void OnPriceLevelAlerted(object sender, PriceLevelEventArgs e)
        {
            // Alerts for other symbols, or alerts marked silent, change nothing.
            if (e.Symbol.Equals(Symbol) && !e.IsSilentForUser)
            {
                PriceLevelsStorage priceLevelsStorage = Symbol?.PriceLevels;

                if (priceLevelsStorage == null)
                    return;

                // The flag is set before the tab is touched, so SetupTab can restore the alerted
                // look if the tab is created later.
                IsTabAlerted = true;
                _tab?.SetAlertedState(priceLevelsStorage);
                DockFactory.FindOwner<TabDocumentViewModel>(this)?.SetAlertedState();
            }
        }

        private void OnPriceLevelResetAlert(object sender, PriceLevelEventArgs e)
        {
            // A non-silent reset for the shown symbol runs the full Activate path, which also
            // stops animations and clears the owner tab's alert.
            if (!e.IsSilentForUser && e.Symbol.Equals(Symbol))
                Activate();
        }
    }
}

/*
 * Code-behind for a connection settings view that creates its own view model, subscribes to the
 * shared localizer's language changes and undoes that subscription and the list's item source when
 * detached. Click handlers toggle the add-connection popup, open exchange registration or help
 * pages, and pass a chosen exchange to the view model. Key handlers mark the selected connection
 * connected on Space and start removal on Delete. Hover handlers show attached flyouts, and one
 * field tracks the open market-data filters window so a second click closes it. Static lists
 * expose every value of four enums.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EnumsNET;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Extensions;
using TradeApp.Core.Utils;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using Braroro.Enums;
using Braroro.Utils;
using ProxyType = Braroro.Enums.ProxyType;
using MarginMode = Braroro.Enums.MarginMode;

namespace TradeApp.Controls.Settings.Connections
{
    internal sealed partial class ConnectionSettingsControl : TradeAppReactiveUserControl<ConnectionSettingsViewModel>
    {
        /// <summary>
        /// Non-null only while the filters window is open; the window's Closed handler sets it back
        /// to null so the next click builds a new window.
        /// </summary>
        private ContextMenuWindow _marketDataViewModeContextMenu;

        /// <summary>
        /// Built once from every value of the enum and shared by all instances through the public
        /// static property below.
        /// </summary>
        private static readonly List<ProxyType> _ProxyTypeSource =
            [.. EnumsNET.Enums.GetValues<ProxyType>()];
        public static List<ProxyType> ProxyTypeSource => _ProxyTypeSource;

        private static readonly List<MarginMode> _MarginModeSource =
            [.. EnumsNET.Enums.GetValues<MarginMode>()];
        public static List<MarginMode> MarginModeSource => _MarginModeSource;

        private static readonly List<UserConnectionType> _ConnectionTypeSource =
            [.. EnumsNET.Enums.GetValues<UserConnectionType>()];
        public static List<UserConnectionType> ConnectionTypeSource => _ConnectionTypeSource;

        private static readonly List<ServerType> _ServerTypeSource =
            [.. EnumsNET.Enums.GetValues<ServerType>()];
        public static List<ServerType> ServerTypeSource => _ServerTypeSource;

        public ConnectionSettingsControl()
        {
            InitializeComponent();
            // Each control gets its own view model, assigned after the markup is loaded.
            DataContext = new ConnectionSettingsViewModel();

            // The localizer is static, so its event keeps a reference to this control until the
            // handler is removed on detach.
            ProgramCore.Localizer.OnLanguageChanged += OnLanguageChanged_Event;
        }

        protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
        {
            // Reset itemsource to prevent memory leaks 
            connectionsList.ItemsSource = null;

            ProgramCore.Localizer.OnLanguageChanged -= OnLanguageChanged_Event;
            base.OnDetachedFromLogicalTree(e);
        }

        async private void AddConnectionButton_Click(object sender, RoutedEventArgs a)
        {
            // The handler returns to its caller at this await, so the rest of the click's routing
            // completes before the popup state flips.
            await Task.Delay(1);
            AddNewConnectionPopup.IsOpen = !AddNewConnectionPopup.IsOpen;
        }

        private void AddNewConnectionPopupToggle_Click(object sender, RoutedEventArgs a)
        {
            AddNewConnectionPopup.IsOpen = !AddNewConnectionPopup.IsOpen;
        }

        private void RegisterBtn_Click(object sender, RoutedEventArgs a)
        {
            var item = sender as Button;

            // A null sender or a Tag that is not an ExchangeType ends the handler without opening
            // anything.
            if (item?.Tag is not ExchangeType exchangeType)
                return;

            var exchange = TradingCore.ExchangeStorage[exchangeType];
            HttpUtility.OpenUrl(exchange.RegistrationURL);
        }


        private void AddNewConnectionFlyout_ExchangeSelected(object sender, EventArgs a)
        {
            var newConnectionArgs = a as OnExchangeSelectedEventArgs;
            // With wrong argument types or no view model, the popup stays open.
            if (newConnectionArgs == null || ViewModel == null)
                return;

            // The popup closes even when no exchange was chosen.
            AddNewConnectionPopup.IsOpen = false;

            // SelectedExchange is nullable; a null value only closes the popup.
            if (newConnectionArgs.SelectedExchange != null)
                ViewModel.AddNewConnection((ExchangeType)newConnectionArgs.SelectedExchange);
        }


        private void ConnectionsList_KeyUp(object sender, KeyEventArgs a)
        {
            // Space only sets IsConnected to true and never clears it.
            if (a.Key == Key.Space && connectionsList.SelectedItem is UserConnectionViewModel userConnectionViewModel)
            {
                userConnectionViewModel.IsConnected = true;
            }
        }

        /// <summary>
        /// Auto scroll button log to end 
        /// </summary>
        private void TextBox_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs a)
        {
            // The event fires for every property, so only changes to Text scroll the log.
            if (!string.Equals(a.Property.Name, nameof(TextBox.Text), StringComparison.Ordinal))
                return;

            var textBox = sender as TextBox;
            if (textBox == null)
                return;

            // The ScrollViewer comes from the TextBox template; if none is found, nothing scrolls.
            var scrollViewer = textBox.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
            scrollViewer?.ScrollToEnd();
        }


        private void ToggleButton_OnClick(object? sender, RoutedEventArgs a)
        {
            // IsChecked is nullable, so unchecked and indeterminate states leave focus alone.
            if (sender is ToggleButton toggle && toggle.IsChecked == true)
            {
                DockingManager.ClearFocus(this);
            }
        }

        private void DockPanel_KeyUp(object? sender, KeyEventArgs a)
        {
            if (a.Key == Key.Delete)
            {
                // The call is made with this control and empty arguments, and its result is not
                // awaited.
                RemoveConnectionButton_ClickAsync(this, EventArgs.Empty);
            }
        }

        private void BtnOnPointerPressed(object? sender, PointerPressedEventArgs a)
        {
            HttpUtility.OpenUrl(ProgramCore.KnowledgeBaseURL + "terminal-start-for-working/create_and_settings_connection#подключение-к-бирже-mexc-с-использованием-u_id");
            if (sender is Visual visual) //close the popup
            {
                // The flyout's presenter sits inside a Popup; closing that Popup hides the flyout
                // after the link opens, and outside a flyout nothing is closed.
                if (visual.FindAncestorOfType<FlyoutPresenter>()?.Parent is Popup popup)
                {
                    popup.IsOpen = false;
                }
            }
        }

        private void UIDInputsControl_OnPointerEntered(object? sender, PointerEventArgs a)
        {
            // The flyout opens on hover rather than on click.
            if (sender is Control uIDInputsControl)
                FlyoutBase.ShowAttachedFlyout(uIDInputsControl);
        }

        private void RateLimitsControl_OnPointerEntered(object? sender, PointerEventArgs a)
        {
            if (sender is Control rateLimitsControl)
                FlyoutBase.ShowAttachedFlyout(rateLimitsControl);
        }


        private void MarketDataFiltersControl_Click(object? sender, RoutedEventArgs a)
        {
            // Close if already open
            if (_marketDataViewModeContextMenu != null)
            {
                // A second click closes the open window; its Closed handler clears the field, so
                // returning here leaves the toggle consistent.
                _marketDataViewModeContextMenu.Close();
                return;
            }

            // Set filters menu visible to keep hover state
            if (ViewModel != null)
                ViewModel.IsMarketDataFiltersMenuVisible = true;

            // Create MarketDataViewModeControl to display in context menu
            var content = new MarketDataViewModeControl
            {
                DataContext = DataContext
            };

            // Create context menu window
            _marketDataViewModeContextMenu = new ContextMenuWindow(new[] { content })
            {
                // Manual placement is needed for the Position set below to take effect.
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            _marketDataViewModeContextMenu.Closed += (_, _) =>
            {
                _marketDataViewModeContextMenu = null;
            };

            // Show the context menu
            if (Parent is Visual parent)
            {
                // The window is shown only when the control has a visual parent, anchored at the
                // button's bottom-left and then repositioned.
                ProgramCore.ContextMenuManager.ShowContextMenu(
                    _marketDataViewModeContextMenu,
                    this,
                    MarketDataFiltersBtn.Bounds.BottomLeft,
                    null
                );

                // Position the context menu below the control
                var offset = new Point(0, MarketDataFiltersBtn.Bounds.Height);
                // For a button 30 units high, the offset (0, 30) maps the button's bottom-left
                // corner to screen coordinates, so the window opens directly under it.
                var screenPosition = MarketDataFiltersBtn.PointToScreen(offset);
                _marketDataViewModeContextMenu.Position = screenPosition;

                // Size the context menu content
                _marketDataViewModeContextMenu.SizeToContent = SizeToContent.Height;
                // Window and content share the button's width, while SizeToContent lets the height
                // follow the content.
                _marketDataViewModeContextMenu.Width = content.Width = MarketDataFiltersBtn.Bounds.Width;
            }
        }


        private void OnLanguageChanged_Event(object? sender, string a)
        {
            // Combo boxes under this control are refreshed before the view model handles the new
            // language.
            UserControlUtility.RefreshComboBoxes(this);
            (DataContext as ConnectionSettingsViewModel)?.OnLanguageChanged();
        }
    }
}

/*
 * Acts as the header tab of a trade tape document in the dock layout, binding to the
 * TradeTapeViewModel found in its data context. Alert highlight and animation calls are forwarded
 * to one processor created in the constructor. Data context changes attach the symbol-changed
 * handler, while visual tree attachment adds the theme handler and the right-click handler on the
 * enclosing tab strip item. Detaching removes all three and clears the view model's tab through
 * SetupTab(null).
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Core;
using TradeApp.Core;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Core.Docking;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.TradeTape.Commands;

namespace TradeApp.Controls.Docking.Tabs
{
    public partial class TradeTapeTab : UserControl, IHighlghtedTab
    {
        readonly TabAlertedAnimationProcessor _tabAlertedAnimationProcessor;
        TradeTapeViewModel? _tradeTapeViewModel;
        /// <summary>
        /// Kept so the pointer handler is removed from the same tab strip item it was added to,
        /// even if the control has moved by the time it is detached.
        /// </summary>
        DocumentTabStripItem? _tabStripItem;

        public TradeTapeTab()
        {
            InitializeComponent();
            _tabAlertedAnimationProcessor = new TabAlertedAnimationProcessor(this);
        }

        public void HighlightTab(bool isHighlighted)
        {
            if (this.FindControl<Border>("AlertBorder") is { } border)
            {
                // If no element named AlertBorder exists, the call does nothing; otherwise false
                // resets the background to transparent.
                border.Background = isHighlighted ? ColorsUtility.GetBrush("alpha_3_brush") : Brushes.Transparent;
            }
        }

        internal void SetAlertedState(PriceLevelsStorage storage, Action? onTabAlertAnimationCompleted = null)
        {
            // The storage is marked as animated only when the processor reports that it started
            // the alert; otherwise the storage is left unchanged.
            if (_tabAlertedAnimationProcessor.SetAlertedState(onTabAlertAnimationCompleted))
            {
                storage.IsAnimated = true;
            }
        }

        internal void CancelPendingTabAlertAnimationCompletion()
        {
            _tabAlertedAnimationProcessor.CancelPendingAnimationCompletionCallback();
        }

        internal void ResetAlertedState()
        {
            _tabAlertedAnimationProcessor.ResetAlertedState(false);
        }

        internal void RestoreAlertedState()
        {
            _tabAlertedAnimationProcessor.RestoreAlertedState();
        }

        internal void OpenSymbolsSelector(string? titleFilter = null)
        {
            if (_tradeTapeViewModel == null)
            {
                return;
            }

            // Bottom-left and bottom-right share the same Y, so the point is 15 right of and 5
            // below the lower-left corner in Bounds coordinates; for Bounds (10, 20, 100, 30) it
            // is (25, 55).
            double hCoord = Bounds.BottomLeft.X + 15;
            double wCoord = Bounds.BottomRight.Y + 5;
            var point = new Point(hCoord, wCoord);

            // Group tabs hand the filter to the owning tab group's selector, and the view model's
            // own symbols selector is not touched.
            if (_tradeTapeViewModel.IsGroup)
            {
                DockFactory.FindOwner<TabGroupViewModel>(_tradeTapeViewModel).OpenGroupsSelector(this, point, titleFilter);
                return;
            }

            // A null filter, the default, clears any filter left from an earlier opening.
            _tradeTapeViewModel.SymbolsSelectorViewModel.TitleFilter = titleFilter;
            _tradeTapeViewModel.OpenSymbolsSelector(point);
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Runs before the field is replaced so the handler is removed from the previous view
            // model, not the new one.
            UnsubscribeEvents();

            _tradeTapeViewModel = DataContext as TradeTapeViewModel;
            if (_tradeTapeViewModel != null)
            {
                _tradeTapeViewModel.OnSymbolChanged += onSymbolChanged;
                _tabAlertedAnimationProcessor.InitAlertedTabBackColor(_tradeTapeViewModel.AlertsTabBackground);
            }

            // Also called on attach, so the view model gets the tab whether the data context
            // arrives before or after the control enters the visual tree.
            _tradeTapeViewModel?.SetupTab(this);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            ProgramCore.ThemesManager.OnDOMThemeChanged += onDOMThemeChanged;
            _tradeTapeViewModel?.SetupTab(this);

            // Outside a DocumentTabStripItem, no right-click menu is wired.
            if (this.FindAncestorOfType<DocumentTabStripItem>() is { } tab)
            {
                tab.PointerPressed += onTabPointerPressed;
                _tabStripItem = tab;
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            ProgramCore.ThemesManager.OnDOMThemeChanged -= onDOMThemeChanged;
            if (_tabStripItem != null)
            {
                _tabStripItem.PointerPressed -= onTabPointerPressed;
                _tabStripItem = null;
            }
            UnsubscribeEvents();
            // The view model is told to drop its tab only after this control's handlers are gone.
            _tradeTapeViewModel?.SetupTab(null);
            base.OnDetachedFromVisualTree(e);
        }

        private void onTabPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var pointerPoint = e.GetCurrentPoint(this);
            // The menu may be null for group tabs or when there is no view model; it is passed on
            // as is.
            if (UserControlUtility.IsRightButtonClicked(pointerPoint, e.KeyModifiers))
            {
                ProgramCore.ContextMenuManager.ShowContextMenu(getTabContextMenu(), this, pointerPoint.Position, null);
            }
        }

        private ContextMenuWindow? getTabContextMenu()
        {
            if (_tradeTapeViewModel == null || _tradeTapeViewModel.IsGroup)
            {
                return null;
            }

            // Items go in this order: base items, link items, clone, then open-to-all-exchanges;
            // the list is passed by ref so the link utility may replace it.
            List<Control> menuItems = [];
            menuItems.AddRange(ContextMenuManager.InitializeBaseContextMenuItems(_tradeTapeViewModel));
            LinkUtility.UpdateLinkContextMenu(_tradeTapeViewModel, ref menuItems);

            if (_tradeTapeViewModel.Symbol is not null)
            {
                // The command ignores its own argument and runs the registered clone hotkey
                // command with this tab's view model and a true flag.
                var cloneTradeTape = new ContextMenuItem
                {
                    ItemText = { Text = ProgramCore.Localizer["CloneTradeTapeCommand"] },
                    Tag = nameof(CloneTradeTapeCommand),
                    Command = ReactiveUI.ReactiveCommand.Create<HotkeyCommandArgs>(
                        _ => ProgramCore.HotKeysManager[typeof(CloneTradeTapeCommand)].Command.Execute(new HotkeyCommandArgs(_tradeTapeViewModel, true))
                    )
                };
                menuItems.Add(cloneTradeTape);

                if (!string.IsNullOrEmpty(_tradeTapeViewModel.Symbol.GroupName))
                {
                    // Added only for symbols with a non-empty group name; the symbol is captured
                    // as the command parameter when the menu is built, and nothing opens without
                    // an active window.
                    var groupCMI = new ContextMenuItem
                    {
                        ItemText = { Text = ProgramCore.Localizer["OpenToAllExchanges"] },
                        Command = ReactiveUI.ReactiveCommand.Create<Symbol>(
                            item =>
                            {
                                var mainWindow = ProgramCore.DockingManager.ActiveWindow;
                                if (mainWindow == null) return;
                                ProgramCore.DockingManager.OpenGroupTab(mainWindow, item.GroupName, false);
                            }
                    ),
                        CommandParameter = _tradeTapeViewModel.Symbol
                    };
                    menuItems.Add(groupCMI);
                }
            }

            // Manual startup placement stops the window from choosing its own centered position.
            return new ContextMenuWindow(menuItems)
            {
                WindowStartupLocation = WindowStartupLocation.Manual
            };
        }

        void onSymbolChanged(object? sender, Symbol? e)
        {
        }

        void _Button_PointerPressed(object? sender, RoutedEventArgs e)
        {
            // Opens without a filter, which clears any earlier one.
            OpenSymbolsSelector();
        }

        void _switchInstrument_Click(object? sender, RoutedEventArgs e)
        {
            if (_tradeTapeViewModel == null)
            {
                return;
            }

            _tradeTapeViewModel.SwitchInstrumentType();
        }

        private void UnsubscribeEvents()
        {
            if (_tradeTapeViewModel == null)
            {
                return;
            }

            _tradeTapeViewModel.OnSymbolChanged -= onSymbolChanged;
        }

        void onDOMThemeChanged(object? sender, DOMThemeChangedEventArgs e)
        {
            if (_tradeTapeViewModel == null)
            {
                return;
            }

            // The current alert background is read again on each theme change, so the processor
            // picks up brushes that depend on the theme.
            _tabAlertedAnimationProcessor.OnThemeChanged(_tradeTapeViewModel.AlertsTabBackground);
        }

        private void _close_Click(object? sender, RoutedEventArgs e)
        {
            if (_tradeTapeViewModel == null)
            {
                return;
            }

            // Closing goes through the dock factory with the view model as the dockable, so the
            // layout removes the document instead of only this control.
            ProgramCore.DockingManager.GetFactory().CloseDockable(_tradeTapeViewModel);
        }
    }
}

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Controls.Docking.Tabs.Tables.TradingTables
{
    /// <summary>
    /// Represents a tab for displaying an open accounts table within the application.
    /// </summary>
    public partial class AccountsTableTab : UserControl
    {
        private AccountsTableViewModel? _accountsTableContext;
        private Dock.Avalonia.Controls.DocumentTabStripItem? _documentTabStripItem;


        /// <summary>
        /// Initializes a new instance of the <see cref="AccountsTableTab"/> class.
        /// </summary>
        public AccountsTableTab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Overrides the OnAttachedToVisualTree method to add a right-click event handler.
        /// </summary>
        /// <param name="e">The VisualTreeAttachmentEventArgs parameter representing the attached visual tree.</param>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            if (this.FindAncestorOfType<Dock.Avalonia.Controls.DocumentTabStripItem>() is { } item)
            {
                // The handler is on the enclosing tab strip item so that a right-click anywhere on
                // the tab header, including its padding outside this control, opens the menu.
                item.PointerPressed += OnRightButtonClick;
                _documentTabStripItem = item;
            }
        }

        /// <summary>
        /// Removes the right-click handler from the tab strip item, so a re-attach does not add a
        /// second one.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            if (_documentTabStripItem is not null)
            {
                _documentTabStripItem.PointerPressed -= OnRightButtonClick;
                _documentTabStripItem = null;
            }
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Overrides the OnDataContextChanged method to handle changes in the data context and update the accounts table context.
        /// </summary>
        /// <param name="e">The EventArgs parameter representing the event that triggered the data context change.</param>
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            _accountsTableContext = DataContext as AccountsTableViewModel;
        }

        /// <summary>
        /// Handles the right button click event.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="a">The PointerPressedEventArgs parameter representing the event arguments.</param>
        private void OnRightButtonClick(object? sender, PointerPressedEventArgs a)
        {
            // The position is taken relative to this control, not the tab strip item, because the
            // menu is shown with this control as its anchor.
            var point = a.GetCurrentPoint(this);
            if (UserControlUtility.IsRightButtonClicked(point, a.KeyModifiers))
            {
                ProgramCore.ContextMenuManager.ShowContextMenu(GetContextMenu(), this, point.Position);
            }
        }

        /// <summary>
        /// Returns the context menu for the Open Accounts table.
        /// If the _accountsTableContext is null, returns null.
        /// Initializes the context menu with the base context menu items for the _accountsTableContext.
        /// </summary>
        /// <returns>The context menu for the Open Accounts table.</returns>
        private ContextMenuWindow? GetContextMenu()
        {
            // No menu is built until an accounts table model is set as the data context; the
            // manager receives null in that case.
            if (_accountsTableContext is null)
            {
                return null;
            }

            var items = new List<Control>();

            items.AddRange(ContextMenuManager.InitializeBaseContextMenuItems(_accountsTableContext));

            // Manual startup location lets the manager place the window at the pointer position
            // passed to it.
            return new ContextMenuWindow(items)
            {
                WindowStartupLocation = WindowStartupLocation.Manual
            };
        }

        /// <summary>
        /// Handles the KeyDown event of the TitleTextBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="a">An object that contains the event data.</param>
        private void OnTitlePreviewKeyDown(object? sender, KeyEventArgs a)
        {
            if (a.Key == Key.Enter)
            {
                // The data context is checked against the rename interface rather than the cached
                // accounts model, so renaming follows whatever the context implements.
                if (DataContext is IRenameViewModel viewModel)
                {
                    viewModel.IsRenamingMode = false;
                }
            }
        }

        /// <summary>
        /// Handles the <see cref="TextBox.PropertyChanged"/> event of the title text box.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="a">The event arguments.</param>
        private void OnTitlePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs a)
        {
            if (string.Equals(a.Property.Name, nameof(IsVisible), StringComparison.Ordinal) && TitleTextBox.IsVisible)
            {
                // Caret, selection and focus are applied only once the box is shown, since the box
                // is hidden whenever renaming mode is off.
                Dispatcher.UIThread.Invoke(() =>
                {
                    // With "Accounts" as the title, the caret goes to index 8 before the whole
                    // text is selected; an empty or null title gives 0.
                    TitleTextBox.CaretIndex = TitleTextBox.Text?.Length ?? 0;
                    TitleTextBox.SelectAll();
                    TitleTextBox.Focus();
                });
            }
            else if (string.Equals(a.Property.Name, nameof(IsKeyboardFocusWithin), StringComparison.Ordinal) && TitleTextBox.IsKeyboardFocusWithin == false)
            {
                if (DataContext is IRenameViewModel viewModel)
                {
                    viewModel.IsRenamingMode = false;
                }
            }
        }

        /// <summary>
        /// Handles the click event for the CloseButton.
        /// </summary>
        /// <param name="sender">The object that triggered the event.</param>
        /// <param name="args">The routed event arguments.</param>
        private void CloseButton_Click(object? sender, RoutedEventArgs args)
        {
            // Nothing is closed when the data context is not an accounts table model.
            if (_accountsTableContext != null)
            {
                ProgramCore.DockingManager.GetFactory().CloseDockable(_accountsTableContext);
            }
        }
    }
}

/*
 * Hosts an accounts table inside a user control. When the data context becomes an
 * AccountsTableViewModel, that view model is bound to the table. When the control leaves the
 * visual tree, it disposes itself, releasing the view model's owner link and the table.
 */
using Avalonia.Controls;
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp {
    internal sealed partial class AccountsWindow : UserControl, IWindow, IDisposable {
        AccountsTableViewModel? accountsTableViewModel;
        public AccountsWindow() {
            InitializeComponent();
        }
        public Controls.Tables.TradingTables.Accounts.AccountsTable TableControl => AccountsTable;
        public HotkeyType HotkeyType => HotkeyType.FinResultsTable;
        public void Dispose() {
            // The owner link is cleared only when it points at this control, so a view model now
            // owned by another control keeps its owner.
            if (accountsTableViewModel != null && Equals(accountsTableViewModel.OwnerControl, this))
            {
                accountsTableViewModel.OwnerControl = null;
                accountsTableViewModel = null;
            }
            AccountsTable.Dispose();
            GC.SuppressFinalize(this);
        }
        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            Dispose();
            base.OnDetachedFromVisualTree(e);
        }
        protected override void OnDataContextChanged(EventArgs e) {
            // Any other context type leaves the field null and the table uninitialized.
            accountsTableViewModel = DataContext as AccountsTableViewModel;
            if (accountsTableViewModel != null) {
                accountsTableViewModel.InitializeTable(AccountsTable);
                AccountsTable.UpdateColumnsVisibilityControl();
            }
            base.OnDataContextChanged(e);
        }
    }
}

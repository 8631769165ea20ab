/*
 * Shows a financial results table with a header panel. A FinResultsTableViewModel set as data
 * context is bound to the table, the table's column visibility and filter state are refreshed, and
 * a new header panel view model built from it becomes the header's data context. Detaching from
 * the visual tree disposes the control, which releases the view model's owner link and disposes
 * the table.
 */
using Avalonia.Controls;
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml;
using TradeApp.Controls.Tables;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Tables.TradingTables;
using TradeApp.Controls.Tables.TradingTables.FinResults;

namespace TradeApp {
    internal sealed partial class FinResultsWindow : UserControl, IWindow, IDisposable {
        FinResultsTableViewModel? ViewModel;
        public FinResultsWindow() {
            InitializeComponent();
        }
        public FinResultsTable TableControl => FinResultsTable;
        public HotkeyType HotkeyType => HotkeyType.FinResultsTable;
        public void Dispose() {
            // The owner link is released only when it points at this control, so a view model
            // taken over by another control is left alone.
            if (ViewModel != null && Equals(ViewModel?.OwnerControl, this))
            {
                ViewModel.OwnerControl = null;
                ViewModel = null;
            }
            FinResultsTable.Dispose();
            GC.SuppressFinalize(this);
        }
        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e) {
            Dispose();
            base.OnDetachedFromVisualTree(e);
        }
        protected override void OnDataContextChanged(EventArgs e) {
            // Any other context type leaves the field null, and the table and header stay as they
            // were.
            var viewModel = ViewModel = DataContext as FinResultsTableViewModel;
            if (viewModel != null) {
                viewModel.InitializeTable(FinResultsTable);
                FinResultsTable.UpdateColumnsVisibilityControl();
                BaseTable.UpdateFilterable(FinResultsTable.DataGrid, FinResultsTable.IsFiltered);
                viewModel.PanelViewModel = new FinResultsHeaderPanelViewModel(viewModel);
                HeaderPanel.DataContext = viewModel.PanelViewModel;
            }
            base.OnDataContextChanged(e);
        }
    }
}

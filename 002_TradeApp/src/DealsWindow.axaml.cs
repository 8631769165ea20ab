/*
 * Shows a deals table with a header panel. A DealsTableViewModel set as data context is bound to
 * the table, the table's column visibility and filter state are refreshed, and a new header panel
 * view model built from it becomes the header's data context. Detaching from the visual tree
 * disposes the control: when this control owns the view model, it unlinks the records row and
 * owner link, then it disposes the table.
 */
using Avalonia.Controls;
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml;
using TradeApp.Controls.Tables;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Tables.TradingTables;
using TradeApp.Controls.Tables.TradingTables.Deals;

namespace TradeApp {
    internal sealed partial class DealsWindow : UserControl, IWindow, IDisposable {
        DealsTableViewModel? ViewModel;
        public DealsWindow()
        {
            InitializeComponent();
        }
        public DealsTable TableControl => DealsTable;
        public HotkeyType HotkeyType => HotkeyType.DealsTable;
        public void Dispose() {
            if (ViewModel != null && Equals(ViewModel?.OwnerControl, this))
            {
                ViewModel.UnlinkRecordsRow();
                ViewModel.OwnerControl = null;
                ViewModel = null;
            }
            DealsTable.Dispose();
            GC.SuppressFinalize(this);
        }
        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            Dispose();
            base.OnDetachedFromVisualTree(e);
        }
        protected override void OnDataContextChanged(EventArgs e) {
            var viewModel = ViewModel = DataContext as DealsTableViewModel;
            if (viewModel != null) {
                viewModel.InitializeTable(DealsTable);
                DealsTable.UpdateColumnsVisibilityControl();
                BaseTable.UpdateFilterable(DealsTable.DataGrid, DealsTable.IsFiltered);
                // Each data context change builds a fresh header panel view model, replacing any
                // previous one on the view model.
                viewModel.PanelViewModel = new DealsHeaderPanelViewModel(viewModel);
                HeaderPanel.DataContext = viewModel.PanelViewModel;
            }
            base.OnDataContextChanged(e);
        }
    }
}

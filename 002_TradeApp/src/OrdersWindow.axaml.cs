/*
 * Avalonia control that shows the orders table with a header panel. When an OrdersTableViewModel
 * is set as DataContext, the control hands it the table and binds a new header panel view model.
 * Detaching from the visual tree disposes the control, which unlinks the view model only if this
 * control still owns it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using TradeApp.Controls.Tables;
using TradeApp.Controls.Tables.TradingTables.Orders;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp;

/// <summary> Окно с таблицей заявок </summary>
internal sealed partial class OrdersWindow : UserControl, IWindow, IDisposable
{
    /// <summary> Контрол таблица с данными </summary>
    public OrdersTable TableControl => OrdersTable;

    /// <summary> Тип горячих клавиш </summary>
    public HotkeyType HotkeyType => HotkeyType.OrdersTable;

    /// <summary> ViewModel таблицы заявок </summary>
    [SuppressMessage("CodeQuality", "IDE0052:Удалить непрочитанные закрытые члены", Justification = "That is right")]
    private OrdersTableViewModel ViewModel { get; set; }

    /// <summary> Конструктор окна </summary>
    public OrdersWindow()
    {
        InitializeComponent();
    }

    /// <summary> Освобождение ресурсов </summary>
    public void Dispose()
    {
        // Only the control recorded as the view model's owner unlinks and clears it, so a view
        // model that now belongs to another control is left intact.
        if (ViewModel is not null)
            if (Equals(ViewModel?.OwnerControl, this))
            {
                ViewModel.UnlinkRecordsRow();
                ViewModel.OwnerControl = null;
                ViewModel = null;
            }

        // The table is disposed even when no view model was set or another control owns it.
        OrdersTable.Dispose();
        GC.SuppressFinalize(this);
    }

    ///<inheritdoc/>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        Dispose();
        base.OnDetachedFromVisualTree(e);
    }

    ///<inheritdoc/>
    protected override void OnDataContextChanged(EventArgs e)
    {
        // A null DataContext or one of another type leaves ViewModel null and skips all setup.
        ViewModel = DataContext as OrdersTableViewModel;
        if (ViewModel is { } viewModel)
        {
            // The table is handed to the view model before column visibility and filtering are
            // refreshed from it.
            viewModel.InitializeTable(OrdersTable);
            OrdersTable.UpdateColumnsVisibilityControl();
            BaseTable.UpdateFilterable(OrdersTable.DataGrid, OrdersTable.IsFiltered);
            // A new header panel view model is built on each DataContext change and stored on the
            // table view model.
            viewModel.PanelViewModel = new OrdersHeaderPanelViewModel(viewModel);
            HeaderPanel.DataContext = viewModel.PanelViewModel;
        }

        base.OnDataContextChanged(e);
    }
}

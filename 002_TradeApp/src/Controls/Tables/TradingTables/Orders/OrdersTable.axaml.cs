/*
 * Code-behind for the orders grid that links the grid's sorting, copy, pointer, row-loading and
 * column events to the OrdersTableViewModel found in DataContext. Sort state moves both ways: a
 * new data context restores the view model's saved column index and mode onto the grid, and a sort
 * event writes the grid's current column and direction back when they differ. Right clicks on a
 * header, or anywhere once every column is hidden, open a context popup, and left-pressing a cell
 * starts dragging the row's symbol. Handlers attached in the constructor and in
 * OnDataGridInitialized are detached again in Dispose.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ReactiveUI;
using System;
using System.Linq;
using System.Threading.Tasks;
using TradeApp.Controls.DataGrid;
using TradeApp.Controls.Tables.TradingTables.Orders;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.ViewModels.Tables;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Orders;

internal sealed partial class OrdersTable : BaseTable
{
    private bool _isRowCopying;
    private readonly SymbolDragDropProcessor _symbolDragDropProcessor;

    public OrdersTable()
    {
        InitializeComponent();

        // DataGrid is set before the subscriptions below, which go through that base property.
        DataGrid = OrdersDataGrid;

        Type = TableType.Orders;

        DataGrid.Sorting += OnDataGridSorting;
        DataGrid.CopyingRowClipboardContent += OnCopyingRowClipboardContent;

        // The visibility control gets an empty view model here; UpdateColumnsVisibilityControl
        // fills it later, once a table view model exists.
        TableVisibilityViewModel visibilityControlViewModel = new();
        ColumnsVisibilityControl.DataContext = visibilityControlViewModel;

        _symbolDragDropProcessor = new SymbolDragDropProcessor(this);
    }

    public OrdersTableViewModel? ViewModel => DataContext as OrdersTableViewModel;

    public override bool IsFiltered
    {
        // Reading gives false when there is no view model; setting goes to UpdateFilterable on the
        // grid rather than to the view model flag that is read.
        get => ViewModel?.IsFiltered == true;
        set => UpdateFilterable(DataGrid, value);
    }

    public override void OnDataGridInitialized()
    {
        ViewModel?.OnLoaded();

        DataGridExtension.SubscribeColumnsEvents(DataGrid, OnColumnHeaderPropertyChanged, OnColumnPropertyChanged);
    }

    public override void Dispose()
    {
        if (DataGrid is not null)
        {
            DataGrid.Sorting -= OnDataGridSorting;
            DataGrid.CopyingRowClipboardContent -= OnCopyingRowClipboardContent;
            DataGridExtension.UnsubscribeColumnsEvents(DataGrid, OnColumnHeaderPropertyChanged, OnColumnPropertyChanged);
        }

        if (ViewModel is OrdersTableViewModel ordersvm)
        {
            ordersvm.DetachFromVisualTree();

            // Only a widget view model is unlinked from its record rows and disposed here; any
            // other one is only detached from the visual tree.
            if (ordersvm.IsWidget)
            {
                ordersvm.UnlinkRecordsRow();
                ordersvm.Dispose();
            }
        }

        base.Dispose();
    }

    internal void UpdateColumnsVisibilityControl()
    {
        if (ColumnsVisibilityControl.DataContext is TableVisibilityViewModel viewModel
            && ViewModel is not null)
        {
            viewModel.Initialize(ViewModel);
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        ColumnsVisibilityControl.ListBox.ItemsSource = null;

        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        if (ViewModel is OrdersTableViewModel ordersVM)
        {
            // A stored index of -1 means no sort column; any other value indexes
            // OrdersDataGrid.Columns and must be in range. For example, index 2 makes the third
            // column LastSortingColumn before RestoreSorting applies it.
            LastSortingColumn = ordersVM.TableSortingColumnIndex == -1 ? null : OrdersDataGrid.Columns[ordersVM.TableSortingColumnIndex];
            CurrentSortDirection = ordersVM.TableSortingMode;

            RestoreSorting();
        }

        UpdateColumnsVisibilityControl();

        base.OnDataContextChanged(e);
    }

    private void OnDataGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(OrdersDataGrid);

        if (UserControlUtility.IsRightButtonClicked(point, e.KeyModifiers))
        {
            // The hit element may be the header's content or a child of it, which is why the check
            // below looks one and two parents up.
            if (OrdersDataGrid.InputHitTest(point.Position) is not StyledElement element) return;

            if (element.Parent is DataGridColumnHeader || element.Parent?.Parent is DataGridColumnHeader || DataGrid.Columns.All(x => !x.IsVisible))
            {
                ContextPopup.PlacementRect = new Avalonia.Rect(point.Position.X, point.Position.Y, 1, 1);
                ContextPopup.Open();
            }
        }
    }

    private void OnCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        if (e.PointerPressedEventArgs.GetCurrentPoint(OrdersDataGrid).Properties.IsLeftButtonPressed)
        {
            OrderRecord? record = (e.Row as DataGridRow)?.DataContext as OrderRecord;
            _symbolDragDropProcessor.StartDragging(record?.Symbol);
        }
    }

    private void OnRowLoading(object? sender, DataGridRowEventArgs e)
    {
        if ((e.Row as DataGridRow)?.DataContext is OrderRecord record)
        {
            // Each loaded row is kept on its record, which lets the copy handler animate that
            // record's row later.
            record.Row = e.Row;
            record.RowID = e.Row.Index;
        }
    }

    private void OnDataGridSorting(object? sender, DataGridColumnEventArgs e)
    {
        if (ViewModel is not OrdersTableViewModel ordersVM) return;

        // A missing sort column becomes -1, the same value that OnDataContextChanged reads as no
        // sort column.
        int currentColumnIndex = LastSortingColumn is null ? -1 : DataGrid.Columns.IndexOf(LastSortingColumn);

        if (currentColumnIndex != ordersVM.TableSortingColumnIndex
            || CurrentSortDirection != ordersVM.TableSortingMode)
        {
            ordersVM.TableSortingColumnIndex = currentColumnIndex;
            ordersVM.TableSortingMode = CurrentSortDirection;
        }
    }

    private async void OnCopyingRowClipboardContent(object? sender, DataGridRowClipboardEventArgs e)
    {
        // Clearing the default row content stops the grid from copying cell text, so only the
        // symbol name reaches the clipboard.
        e.ClipboardRowContent.Clear();

        if (OrdersDataGrid.SelectedItem is null) return;

        if (OrdersDataGrid.SelectedItem is not OrderRecord record) return;

        string symbol = record.SymbolName;

        if (string.IsNullOrEmpty(symbol)) return;

        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

        if (clipboard is not null)
            await clipboard.SetTextAsync(symbol).ConfigureAwait(true);

        // The flag keeps a second animation from starting while one is still running, but the
        // clipboard text is still set on every copy.
        if (_isRowCopying) return;

        _isRowCopying = true;

        await DataGridExtension.AnimateRowCopying(record.Row).ConfigureAwait(true);

        _isRowCopying = false;
    }

    private void OnColumnHeaderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        DataGridExtension.OnColumnHeaderPropertyChanged(DataGrid, sender as DataGridColumnHeader, ViewModel, e);

        // After the shared header handling, a change to the filter text also refreshes the panel's
        // filtered state.
        if (e.Property == DataGridColumnHeaderExtension.ColumnFilterTextProperty)
            ViewModel?.PanelViewModel?.UpdateFilteredState();
    }

    private void OnColumnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        DataGridExtension.OnColumnPropertyChangedd((sender as DataGridColumn), ViewModel, e.Property);
    }
}

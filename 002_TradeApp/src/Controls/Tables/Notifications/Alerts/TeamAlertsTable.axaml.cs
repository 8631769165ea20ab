/*
 * Shows team alert records in an Avalonia data grid, lets a left-button press on a row start
 * dragging that row's symbol, and copies the selected row's symbol title to the clipboard with a
 * row animation. The constructor hooks the grid's row-loading and copy events. Dispose unhooks
 * them, along with the column property subscriptions made once the grid is initialized. The view
 * model comes from DataContext. When the control leaves the visual tree while the view model has
 * no owner, the table state is saved and the reference dropped; reattaching hands the
 * column-visibility panel back to the view model.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.Controls.Tables.Notifications.Alerts.Comparers;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.ViewModels.Tables;
using TradeApp.ViewModels.Tables.Notifications;
using Avalonia.Input.Platform;
using LiveChartsCore.Measure;
using ReactiveUI;
using TradeApp.Controls.DataGrid;
using TradeApp.Models.Tables.Notifications;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using Braroro.Utils;

namespace TradeApp.Controls.Tables.Notifications.Alerts;

internal sealed partial class TeamAlertsTable : BaseTable
{
    /// <summary>
    /// Set while a copy animation runs, so repeated copies still update the clipboard but do not
    /// start overlapping animations.
    /// </summary>
    private bool _copyAnimationInProgress;
    private readonly SymbolDragDropProcessor _dragDropper;

    private TeamAlertsTableViewModel? ViewModel { get; set; }

    public TeamAlertsTable()
    {
        InitializeComponent();
        // The grid is assigned before the handlers below are attached, since they subscribe
        // through DataGrid.
        DataGrid = TeamAlertsDataGrid;
        Type = TableType.Alerts;

        DataGrid.LoadingRow += OnRowLoadingRow;
        DataGrid.CopyingRowClipboardContent += OnCopyingRow;
        _dragDropper = new SymbolDragDropProcessor(this);
    }

    public override bool IsFiltered
    {
        // This table never reports itself as filtered, and the setter ignores any assigned value.
        get => false;
        set { }
    }

    public override void OnDataGridInitialized()
    {
        ViewModel?.OnLoaded();
        DataGridExtension.SubscribeColumnsEvents(DataGrid, OnNativePropertyChanged, OnBoundPropertyChanged);
    }

    public override void Dispose()
    {
        if (DataGrid is not null)
        {
            DataGrid.LoadingRow -= OnRowLoadingRow;
            DataGrid.CopyingRowClipboardContent -= OnCopyingRow;
            DataGridExtension.UnsubscribeColumnsEvents(DataGrid, OnNativePropertyChanged, OnBoundPropertyChanged);
        }

        // Only the owning control unlinks the records row and clears ownership. If ViewModel is
        // null the comparison is false, so ViewModel is non-null inside.
        if (Equals(ViewModel?.OwnerControl, this))
        {
            ViewModel.UnlinkRecordsRow();
            ViewModel.OwnerControl = null;
        }

        base.Dispose();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // State is saved and the reference released only when no control owns the view model; an
        // owned view model is kept as is.
        if (ViewModel is not null && ViewModel.OwnerControl is null)
        {
            ViewModel.SaveTableState(this);
            ViewModel = null;
        }

        // The visibility list's items are dropped while detached; on reattach its DataContext is
        // set again from the view model.
        ColumnsVisibilityControl.ListBox.ItemsSource = null;
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        if (ViewModel is not null)
        {
            ViewModel.OnAttachedToVisualTree();
            ColumnsVisibilityControl.DataContext = ViewModel.TableVisibilityViewModel;
        }
        
        base.OnAttachedToVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        ViewModel = DataContext as TeamAlertsTableViewModel;
        base.OnDataContextChanged(e);
    }

    private void DataGridPointerPressed(object? sender, DataGridCellPointerPressedEventArgs a)
    {
        // Only left-button presses start a drag; rows without a TeamAlertRecord or without a
        // symbol are ignored.
        if (a.PointerPressedEventArgs.GetCurrentPoint(TeamAlertsDataGrid).Properties.IsLeftButtonPressed)
        {
            if (a.Row.DataContext is not TeamAlertRecord rowData || rowData.Symbol == null)
                return;

            var symbol = rowData.Symbol;
            var exchange = TradingCore.ExchangeStorage[symbol.Exchange];
            // For a Braroro exchange with no default connection, the drag falls back to the same
            // symbol on its base exchange if that one is connected; otherwise the original symbol
            // is kept.
            if (exchange.IsBraroro)
            {
                if (exchange.DefaultExchangeUserConnection == null)
                {
                    var baseExchange = TradingCore.ExchangeStorage[ExchangeTypeUtility.GetBaseExchangeType(symbol.Exchange)];
                    if (baseExchange?.DefaultExchangeUserConnection != null)
                    {
                        symbol = baseExchange.SymbolStorage[symbol.Name, symbol.Type];
                    }
                }
            }
            else
            {
                // Non-Braroro symbols are swapped for the related exchange's symbol only when that
                // exchange has a default connection.
                var relatedExchange = TradingCore.ExchangeStorage.GetRelatedExchange(symbol.Exchange);
                if (relatedExchange?.DefaultExchangeUserConnection != null)
                {
                    symbol = relatedExchange.SymbolStorage[symbol.Name, symbol.Type];
                }
            }
            
            // A storage lookup above may yield no symbol, in which case no drag starts.
            if (symbol != null)
            {
                _dragDropper.StartDragging(symbol);
            }
        }
    }

    private void OnRowLoadingRow(object? sender, DataGridRowEventArgs a)
    {
        // Remembers the realized row on the record so the copy handler can animate that exact row.
        if (a.Row.DataContext is TeamAlertRecord teamAlertRecord)
            teamAlertRecord.Row = a.Row;
    }

    private async void OnCopyingRow(object? sender, DataGridRowClipboardEventArgs a)
    {
        // The grid's default row text is discarded, so the copy puts only the symbol title on the
        // clipboard.
        a.ClipboardRowContent.Clear();

        if (DataGrid.SelectedItem is null)
            return;

        var objectForSelectedRow = DataGrid.SelectedItem;
        if (objectForSelectedRow is not TeamAlertRecord teamAlertRecord)
            return;

        var symbolName = teamAlertRecord.Symbol?.Title;
        if (string.IsNullOrEmpty(symbolName))
            return;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(symbolName).ConfigureAwait(true);
        }

        // The clipboard is written on every copy, but a new animation starts only if none is
        // already running.
        if (_copyAnimationInProgress)
            return;

        _copyAnimationInProgress = true;
        // Resuming on the captured context lets the flag be cleared on the UI thread after the
        // animation ends.
        await DataGridExtension.AnimateRowCopying(teamAlertRecord.Row).ConfigureAwait(true);
        _copyAnimationInProgress = false;
    }

    private void OnNativePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
    }

    private void OnBoundPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // A sender that is not a DataGridColumn is passed on as null, and ViewModel may also be
        // null here.
        DataGridExtension.OnColumnPropertyChangedd(sender as DataGridColumn, ViewModel, e.Property);
    }
}

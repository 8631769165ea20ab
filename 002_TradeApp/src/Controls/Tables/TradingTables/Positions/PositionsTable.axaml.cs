/*
 * Hosts the positions grid. The constructor fills the base table's DataGrid slot, hooks sorting
 * and row copying, and gives the column-visibility panel its own view model, which is initialized
 * against the positions view model once a data context is set. On a data context change, the saved
 * sorting column index and direction are read into the base table and reapplied. When the user
 * sorts, they are written back to the view model. Pointer handlers open the context popup from
 * headers and start symbol dragging from cells, and row loading links each record to its row so
 * that copying can animate it.
 */
using System;
using TradeApp.ViewModels.Tables.TradingTables;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using TradeApp.Controls.DataGrid;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.ViewModels.Tables;
using AvaloniaProperty = Avalonia.AvaloniaProperty;
using Avalonia.Threading;
using Avalonia;

namespace TradeApp.Controls.Tables.TradingTables.Positions;

internal sealed partial class PositionsTable : BaseTable
{
    /// <summary>
    /// Set while a copy animation runs; a copy made during that time still sets the clipboard text
    /// but skips the animation.
    /// </summary>
    private bool _isPositionsCopied;
    private SymbolDragDropProcessor symbolDragDropProcessor;

    public PositionsTable()
    {
        InitializeComponent();

        DataGrid = PositionsDataGrid;
        Type = TableType.Positions;

        DataGrid.Sorting += OnDataGridSorting;
        DataGrid.CopyingRowClipboardContent += OnCopyingRowClipboardContent;

        TableVisibilityViewModel viewModel = new();
        ColumnsVisibilityControl.DataContext = viewModel;
        symbolDragDropProcessor = new(this);
    }

    public PositionsTableViewModel? ViewModel => DataContext as PositionsTableViewModel;
    /// <summary>
    /// Reading asks the view model and gives false without one; setting pushes the value to the
    /// grid through UpdateFilterable instead of storing it here.
    /// </summary>
    public override bool IsFiltered { get => ViewModel?.IsFiltered ?? false; set => UpdateFilterable(DataGrid, value); }

    public override void OnDataGridInitialized()
    {
        ViewModel?.OnLoaded();

        DataGridExtension.SubscribeColumnsEvents(DataGrid, OnColumnHeaderChanged, OnColumnChanged);
    }

    public override void Dispose()
    {
        if (DataGrid != null)
        {
            DataGrid.Sorting -= OnDataGridSorting;
            DataGrid.CopyingRowClipboardContent -= OnCopyingRowClipboardContent;

            DataGridExtension.UnsubscribeColumnsEvents(this.DataGrid, OnColumnHeaderChanged, OnColumnChanged);
        }

        // The view model is always detached from the visual tree, but its record rows are unlinked
        // and it is disposed only when it is a widget.
        if (ViewModel is { } viewModel)
        {
            viewModel.DetachFromVisualTree();

            if (viewModel.IsWidget)
            {
                viewModel.UnlinkRecordsRow();
                viewModel.Dispose();
            }
        }

        base.Dispose();
    }

    internal void UpdateColumnsVisibilityControl()
    {
        if (ColumnsVisibilityControl.DataContext is TableVisibilityViewModel ColumnsVisibilityVisibilityViewModel && ViewModel is not null)
        {
            ColumnsVisibilityVisibilityViewModel.Initialize(ViewModel);
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        ColumnsVisibilityControl.ListBox.ItemsSource = null;

        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        if (ViewModel is { } viewModel)
        {
            // -1 stands for no sorting column; any other index is used directly on Columns, so a
            // saved value of 2 picks the third column and must be in range for the current
            // columns.
            LastSortingColumn = viewModel.TableSortingColumnIndex == -1 ? null : PositionsDataGrid.Columns[viewModel.TableSortingColumnIndex];
            CurrentSortDirection = viewModel.TableSortingMode;
            RestoreSorting();
        }

        // Called even without a positions view model; the method then skips initialization itself.
        UpdateColumnsVisibilityControl();

        base.OnDataContextChanged(e);
    }

    #region || EVENTS ||

    private void OnPositionsDataGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        PointerPoint pointerPoint = e.GetCurrentPoint(this.PositionsDataGrid);

        if (UserControlUtility.IsRightButtonClicked(pointerPoint, e.KeyModifiers))
        {
            // A right-click whose hit-test result is not a StyledElement ends here without a
            // popup.
            if (this.PositionsDataGrid.InputHitTest(pointerPoint.Position) is not StyledElement hitElement)
            {
                return;
            }

            // Opens the popup for a header or an element two levels inside one, or anywhere once
            // every column is hidden, because no header is left to click then; right-clicks on
            // cells open nothing here.
            if (hitElement.Parent is DataGridColumnHeader || hitElement.Parent?.Parent is DataGridColumnHeader || this.DataGrid.Columns.All(x => !x.IsVisible))
            {
                this.ContextPopup.PlacementRect = new(pointerPoint.Position.X, pointerPoint.Position.Y, 1, 1);
                this.ContextPopup.Open();
            }
        }
    }

    private void OnDataGridCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        if (e.PointerPressedEventArgs.GetCurrentPoint(PositionsDataGrid).Properties.IsLeftButtonPressed)
        {
            PositionRecord? position = (e.Row.DataContext as PositionRecord);
            // The symbol is null when the row's data context is not a PositionRecord, and it is
            // passed on as is.
            symbolDragDropProcessor.StartDragging(position?.Symbol);
        }
    }

    private void OnDataGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only the first added item is used; a pure deselection adds nothing and leaves
        // SelectedPosition unchanged.
        if (e.AddedItems.Count > 0 && ViewModel != null)
            ViewModel.SelectedPosition = e.AddedItems[0] as PositionRecord;

    }

    private void OnDataGridSorting(object? sender, DataGridColumnEventArgs e)
    {
        if (ViewModel is { } viewModel)
        {
            // Turns the column back into an index, or -1 if there is none, matching how
            // OnDataContextChanged reads it; the view model is written only when index or
            // direction changed.
            var lastSortingColumnIndex = LastSortingColumn == null ? -1 : this.DataGrid.Columns.IndexOf(LastSortingColumn);

            if (lastSortingColumnIndex != viewModel.TableSortingColumnIndex || CurrentSortDirection != viewModel.TableSortingMode)
            {
                viewModel.TableSortingColumnIndex = lastSortingColumnIndex;
                viewModel.TableSortingMode = CurrentSortDirection;
            }
        }
    }

    private async void OnCopyingRowClipboardContent(object? sender, DataGridRowClipboardEventArgs e)
    {
        // Clearing the grid's own row content means only the symbol name below reaches the
        // clipboard.
        e.ClipboardRowContent.Clear();

        if (PositionsDataGrid.SelectedItem != null)
        {
            object item = PositionsDataGrid.SelectedItem;

            if (item is PositionRecord position)
            {
                string symbolName = position.SymbolName;

                if (!string.IsNullOrEmpty(symbolName))
                {
                    IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

                    if (clipboard is not null)
                    {
                        // ConfigureAwait(true) resumes on the UI thread, which the flag and row
                        // animation that follow rely on.
                        await clipboard.SetTextAsync(symbolName).ConfigureAwait(true);
                    }

                    if (!_isPositionsCopied)
                    {
                        _isPositionsCopied = true;
                        await DataGridExtension.AnimateRowCopying(position.Row).ConfigureAwait(true);
                        _isPositionsCopied = false;
                    }
                }
            }
        }
    }

    private void OnLoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is PositionRecord position)
        {
            // The copy handler animates position.Row, so each loaded row is stored on its record
            // together with its index.
            position.Row = e.Row;
            position.RowID = e.Row.Index;
        }
    }

    private void OnColumnHeaderChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        DataGridExtension.OnColumnHeaderPropertyChanged(this.DataGrid, sender as DataGridColumnHeader, ViewModel, e);
        // After the shared header handling, a change to the column filter text also refreshes the
        // panel's filtered state.
        if (e.Property == DataGridColumnHeaderExtension.ColumnFilterTextProperty)
        {
            ViewModel?.PanelViewModel?.UpdateFilteredState();
        }
    }

    private void OnColumnChanged(object? sender, AvaloniaPropertyChangedEventArgs e) =>
        DataGridExtension.OnColumnPropertyChangedd(sender as DataGridColumn, ViewModel, e.Property);

    #endregion EVENTS

}

/*
 * Hosts the watchlist data grid and connects it to a WatchlistViewModel taken from the control's
 * DataContext. The constructor subscribes to grid events for sorting, selection, row loading and
 * clipboard copy, and to app theme changes. Dispose removes those subscriptions and releases the
 * view model only when this control is its owner. Left presses on cells start a symbol drag and
 * update the selection. Right presses open either a header popup or a row context menu built from
 * the view model's commands. Sort state and the selected symbol hash are written back to the view
 * model as they change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using TradeApp.Controls.DataGrid;
using TradeApp.Controls.Tables.Watchlist.Comparers;
using TradeApp.Core;
using TradeApp.Core.Converters.XAML;
using TradeApp.Core.Enums;
using TradeApp.Core.Localization;
using TradeApp.Core.Utils;
using TradeApp.Models.Tables.Watchlist;
using TradeApp.ViewModels.Tables.Watchlist;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input.Platform;

namespace TradeApp.Controls.Tables.Watchlist;

internal sealed partial class WatchlistTable : BaseTable
{

    #region Private fields

    /// <summary>
    /// Set when a row context menu is shown; the next left press on a cell only clears it and skips
    /// the drag start and selection update.
    /// </summary>
    private bool DragStartedOnRow;

    /// <summary>
    /// Created in the constructor for this control; each accepted left press on a cell passes the
    /// record's symbol to StartDragging.
    /// </summary>
    private SymbolDragDropProcessor? SDDP;

    /// <summary>
    /// True while the copy animation runs, so repeated copies still set the clipboard but start no
    /// second animation.
    /// </summary>
    private bool CopyingRow;

    #endregion


    #region Public properties

    /// <summary>
    /// Reads fall back to false without a view model; writes are not stored here but passed to
    /// UpdateFilterable for the grid.
    /// </summary>
    public override bool IsFiltered
    {
        get => ViewModel?.IsFiltered ?? false;
        set => UpdateFilterable(WatchlistDataGrid, value);
    }

    internal WatchlistViewModel? ViewModel { get; set; }

    #endregion


    #region Constructor

    public WatchlistTable()
    {
        InitializeComponent();

        // The base DataGrid property must be set before the subscriptions below, which go through
        // it.
        DataGrid = WatchlistDataGrid;
        Type = TableType.Watchlist;

        DataGrid.Sorting += SaveSortingState;
        DataGrid.SelectionChanged += SaveSelectedSymbol;
        DataGrid.LoadingRow += OnLoadingRow;
        DataGrid.CopyingRowClipboardContent += OnCopyingRowClipboardContent;

        ProgramCore.ThemesManager.OnAppThemeChanged += OnAppThemeUpdated;

        SDDP = new SymbolDragDropProcessor(this);
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Notifies the view model first, then subscribes to column and header property changes;
    /// Dispose unsubscribes the same handler pair.
    /// </summary>
    public override void OnDataGridInitialized()
    {
        ViewModel?.OnLoaded();

        DataGridExtension.SubscribeColumnsEvents(DataGrid, OnColumnHeaderPropertyChanged, OnColumnPropertyChanged);
    }

    public override void Dispose()
    {
        ProgramCore.ThemesManager.OnAppThemeChanged -= OnAppThemeUpdated;

        if (DataGrid != null)
        {
            DataGrid.Sorting -= SaveSortingState;
            DataGrid.SelectionChanged -= SaveSelectedSymbol;
            DataGrid.LoadingRow -= OnLoadingRow;
            DataGrid.CopyingRowClipboardContent -= OnCopyingRowClipboardContent;

            DataGridExtension.UnsubscribeColumnsEvents(DataGrid, OnColumnHeaderPropertyChanged, OnColumnPropertyChanged);
        }

        // Equals(null, this) is false, so with no view model this block is skipped; otherwise only
        // the owning control clears the records' row links and releases ownership.
        if (Equals(ViewModel?.OwnerControl, this))
        {
            ViewModel.UnlinkRecordsRow();
            ViewModel.OwnerControl = null;
        }

        base.Dispose();
    }

    internal WatchlistRecord? GetSelectedRecord()
    {
        return (WatchlistRecord?)DataGrid.SelectedItem;
    }

    #endregion

    #region Controls handlers

    /// <summary>
    /// A right click anywhere on the grid is marked handled so it is not processed further after
    /// the menu opens.
    /// </summary>
    private void OnDataGridPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(WatchlistDataGrid);

        if (UserControlUtility.IsRightButtonClicked(point, e.KeyModifiers))
        {
            HandleContextMenu(point);

            e.Handled = true;
        }
    }

    /// <summary>
    /// Callers must ensure ViewModel is not null, since it is dereferenced without a check;
    /// HandleContextMenu returns early when it is null. The Add submenu appears only when the view
    /// model supplies items. Clear All appears only when records exist. The group item appears only
    /// for a clicked record whose symbol has a group name.
    /// </summary>
    private ContextMenuWindow? BuildWatchlistContextMenu(WatchlistRecord? dataContext = null)
    {
        var symbolsMenuItems = ViewModel.CreateAddSymbolSubMenuItems();

        ContextMenuRoot? symbolsMenuItem = null;
        if (symbolsMenuItems.Count > 0)
        {
            symbolsMenuItem = new ContextMenuRoot
            {
                RootText =
                {
                    Text = ProgramCore.Localizer["Add"]
                }
            };
            symbolsMenuItem.Controls.AddRange(symbolsMenuItems);
        }

        ContextMenuItem? clearAllMenuItem = null;
        if (ViewModel?.HasRecords ?? false)
        {
            clearAllMenuItem = new ContextMenuItem
            {
                ItemText =
                {
                    Text = ProgramCore.Localizer["ClearAll"]
                },
                Command = ViewModel.ClearWatchlistCommand
            };
        }

        ContextMenuItem? groupMenuItem = null;
        if (dataContext != null && !string.IsNullOrEmpty(dataContext.Symbol.GroupName))
            groupMenuItem = new ContextMenuItem
            {
                ItemText =
                {
                    Text = ProgramCore.Localizer["OpenToAllExchanges"]
                },
                Command = ViewModel.CreateSymbolsGroupCommand,
                CommandParameter = dataContext
            };

        // A clicked record alone is enough to build the window, even when none of the three items
        // was created and the list stays empty.
        if (symbolsMenuItem != null || clearAllMenuItem != null || dataContext != null)
        {
            var controls = new List<Control>();
            if (symbolsMenuItem != null)
                controls.Add(symbolsMenuItem);
            if (clearAllMenuItem != null)
                controls.Add(clearAllMenuItem);
            if (groupMenuItem != null)
                controls.Add(groupMenuItem);

            // Manual startup location leaves placement to ShowContextMenu, which receives the
            // pointer position.
            return new ContextMenuWindow(controls, ViewModel)
            {
                WindowStartupLocation = WindowStartupLocation.Manual
            };
        }

        return null;
    }

    private void OnCellPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        var point = e.PointerPressedEventArgs.GetCurrentPoint(WatchlistDataGrid);

        if (point.Properties.IsLeftButtonPressed)
        {
            // The press that follows a shown context menu is consumed here.
            if (DragStartedOnRow)
            {
                DragStartedOnRow = false;
                return;
            }

            var dataContext = e.Row.DataContext as WatchlistRecord;

            // The record may be null for a row without a WatchlistRecord; UpdateSelected gets true
            // here, while the grid's own selection change passes false.
            SDDP?.StartDragging(dataContext?.Symbol);
            ViewModel?.UpdateSelected(dataContext, true);
        }
        else if (UserControlUtility.IsRightButtonClicked(point, e.PointerPressedEventArgs.KeyModifiers))
        {
            HandleContextMenu(point, e.Row.DataContext as WatchlistRecord);

            e.PointerPressedEventArgs.Handled = true;
        }
    }

    private void OnGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ViewModel?.UpdateSelected(WatchlistDataGrid.SelectedItem as WatchlistRecord, false);
    }

    private void OnFavoriteDropDownOpened(object? sender, EventArgs e)
    {
        if (ViewModel == null)
            return;

        ViewModel.IsFavoriteEditing = true;
    }

    private void OnFavoriteDropDownClosed(object? sender, EventArgs e)
    {
        if (ViewModel == null)
            return;

        ViewModel.IsFavoriteEditing = false;
    }

    private void HandleContextMenu(PointerPoint point, WatchlistRecord? dataContext = null)
    {
        // Nothing hit, or a hit that is not a StyledElement, shows no menu.
        var hitTestResult = WatchlistDataGrid.InputHitTest(point.Position) as StyledElement;
        if (hitTestResult == null)
            return;

        //ColumnHeader
        if (hitTestResult.FindLogicalAncestorOfType<DataGridColumnHeader>() != null
            || DataGrid.Columns.All(x => !x.IsVisible))
        {
            // A 1×1 rectangle at the pointer anchors the popup at the click point; this branch
            // also runs when every column is hidden, since no header is then left to click.
            HeaderContextPopup.PlacementRect = new Rect(point.Position.X, point.Position.Y, 1, 1);
            HeaderContextPopup.Open();
        }
        else
        {
            var parentDataGrid = hitTestResult.FindLogicalAncestorOfType<Avalonia.Controls.DataGrid>();
            var parentCell = hitTestResult.FindLogicalAncestorOfType<DataGridCell>();

            if (parentDataGrid != null || parentCell != null)
            {
                if (ViewModel == null)
                    return;

                var window = BuildWatchlistContextMenu(dataContext);
                if (window != null)
                {
                    // Marks the press so the next left press on a cell does not start a drag or
                    // change the selection.
                    DragStartedOnRow = true;

                    ProgramCore.ContextMenuManager.ShowContextMenu(window, this, point.Position);
                }
            }
        }
    }

    /// <summary>
    /// Stores each loaded visual row on its record, so the copy animation and UnlinkRecordsRow can
    /// reach it.
    /// </summary>
    private void OnLoadingRow(object? sender, DataGridRowEventArgs e)
    {
        var dataContext = e.Row.DataContext as WatchlistRecord;
        if (dataContext != null)
        {
            dataContext.Row = e.Row;
        }
    }

    /// <summary>
    /// Clears the grid's default row content, so only the selected record's SymbolName reaches the
    /// top-level clipboard. An empty SymbolName copies nothing and plays no animation. The handler
    /// is async void, so an exception thrown here is not returned to the grid.
    /// </summary>
    private async void OnCopyingRowClipboardContent(object? sender, DataGridRowClipboardEventArgs e)
    {
        e.ClipboardRowContent.Clear();

        if (DataGrid.SelectedItem != null)
        {
            var selectedItem = DataGrid.SelectedItem;

            var symbol = selectedItem as WatchlistRecord;
            if (symbol == null)
                return;

            string? copyText = symbol.SymbolName;

            if (!string.IsNullOrEmpty(copyText))
            {
                var topLevel = TopLevel.GetTopLevel(this);

                var clipboard = topLevel?.Clipboard;

                if (clipboard != null)
                    await clipboard.SetTextAsync(copyText).ConfigureAwait(true);

                if (!CopyingRow)
                {
                    CopyingRow = true;
                    // The animation uses the row stored by OnLoadingRow, and ConfigureAwait(true)
                    // resumes on the UI thread.
                    await DataGridExtension.AnimateRowCopying(symbol.Row).ConfigureAwait(true);
                    CopyingRow = false;
                }
            }
        }
    }

    private void OnAppThemeUpdated(object? sender, EventArgs e)
    {
        ViewModel?.OnAppThemeUpdated();
    }

    private void OnColumnHeaderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        DataGridExtension.OnColumnHeaderPropertyChanged(DataGrid, sender as DataGridColumnHeader, ViewModel, e);

        // A change to a header's filter text also refreshes the view model's filter toggle state.
        if (e.Property == DataGridColumnHeaderExtension.ColumnFilterTextProperty)
            ViewModel?.UpdateFilterToggle();
    }

    private void OnColumnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        DataGridExtension.OnColumnPropertyChangedd(sender as DataGridColumn, ViewModel, e.Property);
    }

    private void SaveSortingState(object? sender, DataGridColumnEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel != null)
        {
            // The sort column is saved as its index in Columns, or -1 when there is none. For
            // example, sorting the third column stores 2 together with CurrentSortDirection.
            var newIndex = LastSortingColumn == null ? -1 : DataGrid.Columns.IndexOf(LastSortingColumn);

            // Both values are written only when either one differs from what the view model
            // already holds.
            if (newIndex != viewModel.TableSortingColumnIndex || CurrentSortDirection != viewModel.TableSortingMode)
            {
                viewModel.TableSortingColumnIndex = newIndex;
                viewModel.TableSortingMode = CurrentSortDirection;
            }
        }
    }

    private void SaveSelectedSymbol(object? sender, SelectionChangedEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel != null)
        {
            // Stores -1 when no WatchlistRecord is selected.
            viewModel.TableSelectedSymbolHash = GetSelectedRecord()?.SymbolHash ?? -1;
        }
    }

    #endregion

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // The view model reference is dropped only when no control owns it. The column list's
        // items are cleared on each detach.
        if (ViewModel != null && ViewModel.OwnerControl == null)
            ViewModel = null;
        ColumnsVisibilityControl.ListBox.ItemsSource = null;
        base.OnDetachedFromVisualTree(e);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // A view model present at attach time is notified and supplies the context for the column
        // visibility control.
        if (ViewModel != null)
        {
            ViewModel.OnAttachedToVisualTree();
            ColumnsVisibilityControl.DataContext = ViewModel.TableVisibilityViewModel;
        }

        // Columns at indexes 3 and 4 get the negative filter flag on each attach, which requires
        // the grid to have at least five columns.
        DataGridColumnHeaderExtension.SetIsNegativeFilterValue(DataGridColumnExtension.GetColumnHeader(DataGrid.Columns[3]), true);
        DataGridColumnHeaderExtension.SetIsNegativeFilterValue(DataGridColumnExtension.GetColumnHeader(DataGrid.Columns[4]), true);

        base.OnAttachedToVisualTree(e);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Any DataContext other than a WatchlistViewModel leaves ViewModel null, which the
        // handlers above check before use.
        ViewModel = DataContext as WatchlistViewModel;

        base.OnDataContextChanged(e);
    }
}

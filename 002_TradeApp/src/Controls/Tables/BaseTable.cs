/*
 * Provides the shared base for table controls that wrap an Avalonia DataGrid. It builds the list
 * of table types offered, switches the grid's filterable styling, and tracks a per-table sort
 * cycle of Ascending, Descending and, optionally, None. OnDataGridSorting moves that cycle forward
 * on each sorting event and ends any restore in progress. RestoreSorting re-applies a saved column
 * and direction by stepping the state back one and calling Sort on the column, waiting until the
 * column header is in the visual tree. The DataGrid must be given at construction, and its
 * Initialized event is forwarded to the abstract OnDataGridInitialized.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;

using ReactiveUI;

using TradeApp.Controls.DataGrid;
using TradeApp.Core.Enums;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Tables;
using Avalonia.VisualTree;
using TradeApp.Core.Product;

namespace TradeApp.Controls.Tables;

internal abstract partial class BaseTable : UserControl, IDisposable
{
    #region Private Fields

    private readonly Avalonia.Controls.DataGrid dataGrid;

    /// <summary>
    /// Set when the Descending step clears the sort; the next sorting event for the same column
    /// while the direction is None is swallowed once and resets this flag instead of starting
    /// Ascending.
    /// </summary>
    private bool ignoreSorting;

    /// <summary>
    /// True from the Sort call in RestoreSorting until OnDataGridSorting handles a sorting event,
    /// so repeated restore requests in between return early.
    /// </summary>
    private bool restoreSortingMode;

    #endregion Private Fields

    #region Constructors

    /// <summary>
    /// Static field initializers run before this body, so TableTypeSource already holds every
    /// TableType value; the four types below are never offered, and only one of FinResults or
    /// Accounts is dropped. If the product context is not initialized, Accounts is removed as for a
    /// non-prop product.
    /// </summary>
    static BaseTable()
    {
        TableTypeSource.Remove(TableType.Watchlist);
        TableTypeSource.Remove(TableType.Notfications);
        TableTypeSource.Remove(TableType.Alerts);
        TableTypeSource.Remove(TableType.Listings);

        if (ProductContext.IsInitialized && ProductContext.Current.IsProp)
        {
            TableTypeSource.Remove(TableType.FinResults);
        }
        else
        {
            TableTypeSource.Remove(TableType.Accounts);
        }
    }

    #endregion Constructors

    #region Public Properties

    public static List<TableType> TableTypeSource { get; } = new(Enum.GetValues<TableType>());

    public TableType Type { get; protected set; }

    public virtual bool IsFiltered { get; set; } = false;

    #endregion Public Properties

    #region Internal Properties

    /// <summary>
    /// Required at object creation; the init accessor hooks Initialized so subclasses get
    /// OnDataGridInitialized once the grid is ready.
    /// </summary>
    internal required Avalonia.Controls.DataGrid DataGrid
    {
        get => dataGrid;
        init
        {
            dataGrid = value;
            dataGrid.Initialized += OnDataGridInitializedEvent;
        }
    }

    internal DataGridColumn? LastSortingColumn { get; set; }

    internal ListSortDirectionEnum CurrentSortDirection { get; set; }

#endregion Internal Properties

#region Protected Properties

    /// <summary>
    /// Subclasses return false to make the cycle go from Descending back to Ascending instead of
    /// clearing the sort.
    /// </summary>
    protected virtual bool CanClearSorting => true;

#endregion Protected Properties

#region Public Methods

    public virtual void Dispose()
    {
        GC.SuppressFinalize(this);
    }


#endregion Public Methods

#region Internal Methods

    /// <summary>
    /// Posted to the UI thread so callers on any thread can use it; the two style classes are
    /// swapped so this method leaves only one of IsFilterable and IsNonFilterable set.
    /// </summary>
    internal static void UpdateFilterable(Avalonia.Controls.DataGrid grid, bool isFilterable)
    {
        Dispatcher.UIThread.Post(() =>
        {
            DataGridExtension.SetHasFilters(grid, isFilterable);
            if (isFilterable)
            {
                grid.Classes.Remove("IsNonFilterable");
                grid.Classes.Add("IsFilterable");
            }
            else
            {
                grid.Classes.Remove("IsFilterable");
                grid.Classes.Add("IsNonFilterable");
            }
        });
    }

    internal void RestoreSorting()
    {
        if (restoreSortingMode)
        {
            return;
        }

        if (CurrentSortDirection == ListSortDirectionEnum.None)
        {
            return;
        }

        // Steps back one in the cycle (Ascending becomes None, Descending becomes Ascending)
        // because OnDataGridSorting moves one step forward when it handles the sort started below;
        // a saved Descending is stored as Ascending and the handler moves it back to Descending.
        var dir = CurrentSortDirection == ListSortDirectionEnum.Ascending
            ? ListSortDirectionEnum.None
            : ListSortDirectionEnum.Ascending;

        // With no column to sort, only the stepped-back direction is kept.
        if (LastSortingColumn == null)
        {
            CurrentSortDirection = dir;
            return;
        }

        var header = DataGridColumnExtension.GetColumnHeader(LastSortingColumn);
        // A header not yet in the visual tree defers the restore; the handler unsubscribes itself
        // and calls RestoreSorting again.
        if (header != null && !header.IsAttachedToVisualTree())
        {
            header.AttachedToVisualTree += OnHeaderAttachedToVisualTree;
            return;
        }

        restoreSortingMode = true;
        // The saved direction is read before being overwritten and then passed to Sort; None
        // cannot reach here because of the early return above.
        var direction = CurrentSortDirection;
        CurrentSortDirection = dir;
        LastSortingColumn?.Sort(direction == ListSortDirectionEnum.Ascending
            ? ListSortDirection.Ascending
            : ListSortDirection.Descending);
    }

    private void OnHeaderAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs a)
    {
        if (sender is DataGridColumnHeader header)
        {
            header.AttachedToVisualTree -= OnHeaderAttachedToVisualTree;
        }

        RestoreSorting();
    }

    /// <summary>
    /// Re-runs the collection view's filter and sort only when one is active, and only for a
    /// DataGridCollectionView source; other sources are left untouched.
    /// </summary>
    internal void Refresh()
    {
        if (!IsFiltered && CurrentSortDirection == ListSortDirectionEnum.None)
        {
            return;
        }

        if (DataGrid == null)
        {
            return;
        }

        if (DataGrid.ItemsSource == null)
        {
            return;
        }

        if (DataGrid.ItemsSource is DataGridCollectionView view)
        {
            view.Refresh();
        }
    }

    #endregion Internal Methods


    #region Protected Methods

    /// <summary>
    /// Advances the per-column cycle; a different column forgets the previous one and falls through
    /// to start at Ascending. Example with clearing allowed: events on one column give Ascending,
    /// then Descending, then None with the sort cleared; the fourth is swallowed by ignoreSorting
    /// and the fifth returns to Ascending.
    /// </summary>
    protected void OnDataGridSorting(object sender, DataGridColumnEventArgs e)
    {
        if (LastSortingColumn != null)
        {
            if (Equals(LastSortingColumn, e.Column))
            {
                switch (CurrentSortDirection)
                {
                    case ListSortDirectionEnum.None:
                        if (ignoreSorting)
                        {
                            ignoreSorting = false;
                        }
                        else
                        {
                            CurrentSortDirection = ListSortDirectionEnum.Ascending;
                        }

                        break;

                    case ListSortDirectionEnum.Ascending:
                        CurrentSortDirection = ListSortDirectionEnum.Descending;
                        break;

                    case ListSortDirectionEnum.Descending:
                        if (CanClearSorting)
                        {
                            CurrentSortDirection = ListSortDirectionEnum.None;
                            LastSortingColumn.ClearSort();
                            ignoreSorting = true;
                        }
                        else
                        {
                            CurrentSortDirection = ListSortDirectionEnum.Ascending;
                        }

                        break;
                }
            }
            else
            {
                LastSortingColumn = null;
            }
        }

        if (LastSortingColumn == null)
        {
            LastSortingColumn = e.Column;
            CurrentSortDirection = ListSortDirectionEnum.Ascending;
        }

        // Any sorting event ends a restore started by RestoreSorting.
        restoreSortingMode = false;
    }

    #endregion Protected Methods

    #region Private Methods

    /// <summary>
    /// Clears the grid's data source and removes the Initialized handler added in the DataGrid init
    /// accessor.
    /// </summary>
    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        DataGridExtension.SetDataSource(DataGrid, null);
        dataGrid.Initialized -= OnDataGridInitializedEvent;

        base.OnDetachedFromLogicalTree(e);
    }

    private void OnDataGridInitializedEvent(object? sender, EventArgs a)
    {
        OnDataGridInitialized();
    }

    public abstract void OnDataGridInitialized();

#endregion Private Methods
}

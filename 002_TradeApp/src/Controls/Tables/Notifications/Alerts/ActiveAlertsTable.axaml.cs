/*
 * Code-behind for an Avalonia data grid that lists active alerts, built on BaseTable. The
 * constructor binds the XAML grid and hooks row-loading and copy events, and Dispose unhooks them.
 * The view model comes from DataContext, is re-linked when the control is attached, and is saved
 * and dropped on detach when no owner control holds it. A press on a cell either starts symbol
 * drag-and-drop or opens a context menu, while a right click on a header opens a header popup.
 * Copying a row puts the selected record's symbol name on the clipboard and plays a row animation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using TradeApp.Controls.DataGrid;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Tables.Notifications;
using TradeApp.ViewModels.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts;

internal sealed partial class ActiveAlertsTable : BaseTable
{
    #region constructor

    public ActiveAlertsTable()
    {
        InitializeComponent();

        // DataGrid is assigned before the event subscriptions below, because they are made through
        // this property.
        DataGrid = ActiveAlertsDataGrid;
        Type = TableType.Alerts;

        DataGrid.LoadingRow += ActiveAlertsDataGrid_OnLoadingRow;
        DataGrid.CopyingRowClipboardContent += ActiveAlertsDataGrid_CopyingRowClipboardContent;

        _symbolDragDropProcessor = new SymbolDragDropProcessor(this);
    }

    #endregion

    #region public properties

    /// <summary>
    /// Filtering is never reported for this table, and assigned values are discarded.
    /// </summary>
    public override bool IsFiltered
    {
        get => false;
        set { }
    }

    #endregion

    #region public methods

    /// <summary>
    /// The view model is notified first, then the column handlers are attached; Dispose removes the
    /// same two handlers.
    /// </summary>
    public override void OnDataGridInitialized()
    {
        ViewModel?.OnLoaded();

        DataGridExtension.SubscribeColumnsEvents(DataGrid,
            HandleColumnVisibilityPropertyChanged_ActiveAlertsDataGrid,
            HandleColumnDisplayIndexPropertyChanged_ActiveAlertsDataGrid);
    }

    /// <summary>
    /// Dispose reverses the subscriptions made in the constructor and in OnDataGridInitialized.
    /// </summary>
    public override void Dispose()
    {
        if (DataGrid is not null)
        {
            DataGrid.LoadingRow -= ActiveAlertsDataGrid_OnLoadingRow;
            DataGrid.CopyingRowClipboardContent -= ActiveAlertsDataGrid_CopyingRowClipboardContent;

            DataGridExtension.UnsubscribeColumnsEvents(DataGrid,
                HandleColumnVisibilityPropertyChanged_ActiveAlertsDataGrid,
                HandleColumnDisplayIndexPropertyChanged_ActiveAlertsDataGrid);
        }

        // The view model is unlinked only when this control is its owner, so a view model that
        // another control has taken over keeps its row links.
        if (ViewModel is not null && Equals(ViewModel.OwnerControl, this))
        {
            ViewModel.UnlinkRecordsRow();
            ViewModel.OwnerControl = null;
        }

        base.Dispose();
    }

    #endregion

    #region private methods

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs aEvent)
    {
        // With no owner control, the table state is saved and the reference dropped; an owned view
        // model is left to its owner's Dispose.
        if (ViewModel is not null && ViewModel.OwnerControl == null)
        {
            ViewModel.SaveTableState(this);
            ViewModel = null;
        }

        // The column-visibility list is detached on every detach, whether or not the view model
        // was kept.
        ColumnsVisibilityControl.ListBox.ItemsSource = null;

        base.OnDetachedFromVisualTree(aEvent);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs aEvent)
    {
        // On reattach the column-visibility control gets its data context again, using the view
        // model that survived detach.
        if (ViewModel is not null)
        {
            ViewModel.OnAttachedToVisualTree();
            ColumnsVisibilityControl.DataContext = ViewModel.TableVisibilityViewModel;
        }

        base.OnAttachedToVisualTree(aEvent);
    }

    protected override void OnDataContextChanged(EventArgs aEvent)
    {
        // Any DataContext that is not an ActiveAlertsTableViewModel leaves ViewModel null, which
        // most handlers below check for.
        ViewModel = DataContext as ActiveAlertsTableViewModel;

        base.OnDataContextChanged(aEvent);
    }

    #endregion

    #region DataGrid events

    private void ActiveAlertsDataGrid_OnSorting(object sender, DataGridColumnEventArgs a)
    {
        OnDataGridSorting(sender, a);

        //Set current datagrid's sort settings for custom comparer
        if (a.Column.CustomSortComparer is Comparers.PushComparer pushComparer)
        {
            // A PushComparer does not read the grid's sort direction, so the new direction is
            // copied into it after the base sorting has run.
            pushComparer.IsDescending =
                CurrentSortDirection == ListSortDirectionEnum.Descending;
        }
    }

    private void ActiveAlertsDataGrid_OnPointerPressed(object sender, PointerPressedEventArgs a)
    {
        var p = a.GetCurrentPoint(ActiveAlertsDataGrid);
        if (UserControlUtility.IsRightButtonClicked(p, a.KeyModifiers))
            ActiveAlertsDataGrid_ShowContextMenu(p);
    }

    private void ActiveAlertsDataGrid_OnCellPointerPressed(object sender, DataGridCellPointerPressedEventArgs a)
    {
        var p = a.PointerPressedEventArgs.GetCurrentPoint(ActiveAlertsDataGrid);

        // Presses in the HasPush column return here, so they neither start a drag nor open a
        // context menu.
        if (a.Column?.Tag?.ToString() == "HasPush")
        {
            // skip row symbol DnD
            return;
        }

        if (p.Properties.IsLeftButtonPressed)
        {
            // The flag is set when a context menu opens, so the first left press after that only
            // clears it and starts no drag.
            if (isContextMenuPointerPressed)
                //If we showed the popup with clicking on the context menu button, don't change the current symbol
            {
                isContextMenuPointerPressed = false;
                return;
            }

            // If the row is not a BaseLevelAlertRecord, the drag is started with a null symbol.
            _symbolDragDropProcessor.StartDragging((a.Row.DataContext as BaseLevelAlertRecord)?.Symbol);
        }
        else if (UserControlUtility.IsRightButtonClicked(p, a.PointerPressedEventArgs.KeyModifiers))
        {
            ActiveAlertsDataGrid_ShowContextMenu(p, a.Row.DataContext as BaseLevelAlertRecord);
        }
    }

    private void ActiveAlertsDataGrid_ShowContextMenu(PointerPoint pointerPoint,
        BaseLevelAlertRecord? alertRecord = null)
    {
        // The visual under the pointer decides which menu opens; if it is not a StyledElement,
        // nothing opens.
        if (ActiveAlertsDataGrid.InputHitTest(pointerPoint.Position) is not StyledElement element)
            return;

        // A press on a header, or anywhere when every column is hidden, opens the header popup
        // anchored to a 1×1 rectangle at the pointer.
        var isHeaderClicked = element.FindLogicalAncestorOfType<DataGridColumnHeader>() != null ||
                              DataGrid.Columns.All(x => !x.IsVisible);

        if (isHeaderClicked)
        {
            HeaderContextPopup.PlacementRect =
                new Avalonia.Rect(pointerPoint.Position.X, pointerPoint.Position.Y, 1, 1);
            HeaderContextPopup.Open();
            return;
        }

        if (element.FindLogicalAncestorOfType<Avalonia.Controls.DataGrid>() is null &&
            element.FindLogicalAncestorOfType<DataGridCell>() is null)
            return;

        if (ViewModel is null)
            return;

        // BuildDefaultWindow returns null when there are no menu items, and then no menu opens.
        var defaultWindow = BuildDefaultWindow(alertRecord);
        if (defaultWindow is null) return;

        isContextMenuPointerPressed = true;

        ProgramCore.ContextMenuManager.ShowContextMenu(defaultWindow, this, pointerPoint.Position);
    }


    ///<summary>Create list of context menu buttons</summary>
    private ContextMenuWindow? BuildDefaultWindow(
        BaseLevelAlertRecord? alertRecord = null)
    {
        ContextMenuItem? clearAlertsButton = null;
        ContextMenuItem? showSymbolToAllGroupButton = null;

        // The menu has up to two items. Clear All needs records. Open-to-all-exchanges needs a
        // record whose symbol has a non-empty group name. Example: a right click on empty grid
        // space with records present gives a menu with only Clear All.
        if (ViewModel?.HasRecords == true)
        {
            clearAlertsButton = new ContextMenuItem
            {
                ItemText = { Text = ProgramCore.Localizer["ClearAll"] },
                Command = ViewModel.ClearAlertsCommand
            };
        }


        if (alertRecord?.Symbol != null && !string.IsNullOrEmpty(alertRecord.Symbol.GroupName))
        {
            showSymbolToAllGroupButton = new ContextMenuItem
            {
                ItemText = { Text = ProgramCore.Localizer["OpenToAllExchanges"] },
                Command = ViewModel.CreateSymbolsGroupCommand,
                CommandParameter = alertRecord
            };
        }


        if (clearAlertsButton is not null || showSymbolToAllGroupButton is not null)
        {
            var items = new List<ContextMenuItem>();
            if (clearAlertsButton is not null) items.Add(clearAlertsButton);
            if (showSymbolToAllGroupButton is not null) items.Add(showSymbolToAllGroupButton);

            var defaultWindow = new ContextMenuWindow(items)
            {
                WindowStartupLocation = WindowStartupLocation.Manual
            };

            // The window is passed to Clear All as its command parameter after the window exists,
            // because the window must first be built from the item list.
            if (clearAlertsButton is not null)
                clearAlertsButton.CommandParameter = defaultWindow;

            return defaultWindow;
        }

        return null;
    }

    private void ActiveAlertsDataGrid_OnLoadingRow(object sender, DataGridRowEventArgs a)
    {
        // The row is stored on the record so that the copy handler can animate it later.
        if (a.Row.DataContext is ActiveAlertRecord r)
            r.Row = a.Row;
    }

    private async void ActiveAlertsDataGrid_CopyingRowClipboardContent(object sender,
        DataGridRowClipboardEventArgs e)
    {
        // The grid's default row text is cleared, so the clipboard receives only the symbol name.
        e.ClipboardRowContent.Clear();

        if (ActiveAlertsDataGrid.SelectedItem is not null)
        {
            var item = ActiveAlertsDataGrid.SelectedItem;

            if (item is ActiveAlertRecord alertRecord)
            {
                var symbolName = alertRecord.SymbolName;

                if (string.IsNullOrEmpty(symbolName) == false)
                {
                    var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;

                    if (clipboard is not null)
                    {
                        await clipboard.SetTextAsync(symbolName).ConfigureAwait(true);
                    }

                    // While an animation is running, a repeated copy still sets the clipboard text
                    // but skips a second overlapping animation.
                    if (isRenderingClipboard == false)
                    {
                        isRenderingClipboard = true;

                        await DataGridExtension.AnimateRowCopying(alertRecord.Row).ConfigureAwait(true);

                        isRenderingClipboard = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only display-index changes are forwarded; this handler is paired with the other one in the
    /// subscribe and unsubscribe calls.
    /// </summary>
    private void HandleColumnVisibilityPropertyChanged_ActiveAlertsDataGrid(object sender,
        AvaloniaPropertyChangedEventArgs a)
    {
    }

    private void HandleColumnDisplayIndexPropertyChanged_ActiveAlertsDataGrid(object sender,
        AvaloniaPropertyChangedEventArgs a)
    {
        // The changed column and property are forwarded together with the view model, which may be
        // null after detach.
        DataGridExtension.OnColumnPropertyChangedd(sender as DataGridColumn, ViewModel, a.Property);
    }

    #endregion

    #region private fields

    /// <summary>
    /// Set from DataContext and cleared on detach when no owner control holds it.
    /// </summary>
    private ActiveAlertsTableViewModel? ViewModel { get; set; }

    /// <summary>
    /// Set when a context menu is shown, and cleared by the next left press on a cell.
    /// </summary>
    private bool isContextMenuPointerPressed = false;

    private SymbolDragDropProcessor _symbolDragDropProcessor;

    /// <summary>
    /// True only while a copy animation is awaited.
    /// </summary>
    private bool isRenderingClipboard;

    #endregion
}

/*
 * Mirrors the notification records of the program-wide table notifier into a UI-thread list, and
 * exposes that list to a notifications window along with column visibility, sorting state and
 * rename mode. The constructor copies the notifier's current records on the UI thread and then
 * subscribes to its add, remove and clear events. Their handlers post each change back onto the UI
 * thread under a lock and raise HasRecords. Sort column index, sort direction and column info are
 * written to and read from a layout database context. SaveTableState pulls the sort from the live
 * table, and RestoreTableState pushes it back after the table attaches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using TradeApp.Controls;
using TradeApp.Controls.DataGrid;
using TradeApp.Controls.Tables.Notifications.Notifications;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Exceptions;
using TradeApp.Models.Tables;
using TradeApp.Models.Tables.Notifications;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;
using TradeApp.Windows.Tables.Notifications;
using Braroro.Enums;
using Braroro.Utils;


namespace TradeApp.ViewModels.Tables.Notifications;

/// <summary>
///     View model for notifications table
/// </summary>
internal sealed class NotificationsTableViewModel : WindowDocument, ITableViewModel, IWindowViewModel, IDisposable,
    IRenameViewModel
{
    /// <summary>
    /// Guards NotificationsDataSource so that HasRecords reads a count that is not mid-change while
    /// the UI thread adds, removes or clears records.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Set once by Dispose, and also read by ClearNotificationsAsync, which then clears without
    /// asking.
    /// </summary>
    private bool _isDisposed;
    private bool _isRenamingMode;
    /// <summary>
    /// Set by OnAttachedToVisualTree and reset by RestoreTableState, so the saved sort is applied
    /// once per attach.
    /// </summary>
    private bool _isTableStateRestorePending;

    public NotificationsTableViewModel()
    {
        ColumnsInfo = new AvaloniaDictionary<string, TableColumnInfo>();
        TableFilters = [];
        HotkeyType = HotkeyType.NotificationsTable;

        RenameCommand = ReactiveCommand.Create(HandleRenameCommand);
        ClearNotificationsCommand = ReactiveCommand.Create<ContextMenuWindow>(ClearNotificationsAsync);
        // Each entry names a visibility property below. UpdateVisibility matches a column name
        // against these by substring, so "Date" finds "IsDateVisible".
        ColumnsVisibilityPropertiesName = ["IsDateVisible", "IsExchangeVisible", "IsExceptionIDVisible",
            "IsExceptionMessageVisible"];
        // The data source must be filled here, before InitializeColumns hands this view model to
        // the visibility view model.
        SubscribeToEvents();
        InitializeColumns();
    }

    public ReactiveCommand<Unit, Unit> RenameCommand { get; set; }

    public ReactiveCommand<ContextMenuWindow, Unit> ClearNotificationsCommand { get; }

    public Type WindowType => typeof(NotificationsWindow);

    public Control? OwnerControl { get; set; }

    public bool IsHotkeysBlocked { get; set; } = false;

    public bool IsRenamingMode
    {
        get => _isRenamingMode;
        set
        {
            if (_isRenamingMode == value) return;
            _isRenamingMode = value;
            this.RaisePropertyChanged();
            // Hotkeys are switched off while renaming and back on when it ends, under the
            // "Exceptions.Renaming" key.
            ProgramCore.HotKeysManager.SetState(!value, "Exceptions.Renaming");
        }
    }

    public bool IsFiltered { get; set; }

    /// <summary>
    /// A value of -1 means no sort column; the default of 3 sorts on the fourth grid column.
    /// </summary>
    public int TableSortingColumnIndex { get; set; } = 3;

    public ListSortDirectionEnum TableSortingMode { get; set; } = ListSortDirectionEnum.Descending;

    public AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo { get; }

    public List<DataGridFilterInfo> TableFilters { get; }

    public List<string> ColumnsVisibilityPropertiesName { get; }

    public bool HasRecords
    {
        get
        {
            using (_lock.EnterScope())
                return NotificationsDataSource.Count > 0;
        }
    }

    public TableVisibilityViewModel? TableVisibilityViewModel { get; set; }

    /// <summary>
    /// These indexers need the four keys added by InitializeColumns. LoadFromDB only overwrites or
    /// adds entries, so the keys stay present.
    /// </summary>
    public bool IsDateVisible => ColumnsInfo["Date"].IsVisible;

    public bool IsExchangeVisible => ColumnsInfo["Exchange"].IsVisible;

    public bool IsExceptionIDVisible => ColumnsInfo["ExceptionID"].IsVisible;

    public bool IsExceptionMessageVisible => ColumnsInfo["ExceptionMessage"].IsVisible;

    private NotificationsWindow? Window => (OwnerControl as NotificationsWindow);

    private AvaloniaList<NotificationRecord> NotificationsDataSource { get; set; }

    public override void SaveToDB(LayoutDBContext context)
    {
        // Refreshes the sort fields from the live table first. With no window open, the values
        // last stored are written instead.
        SaveTableState();
        // Uses the invariant culture, matching the parse in LoadFromDB, so the value round-trips
        // on any locale.
        _ = context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingColumnIndex)), TableSortingColumnIndex
            .ToString(System.Globalization.CultureInfo.InvariantCulture)));
        _ = context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingMode)), TableSortingMode.AsString()));
        _ = context.Add(new DBSettingItem(GetPropertyID("ColumnsInfo"),
            DBSettingItemBase.ToString([.. ColumnsInfo.Values])));
    }

    public override void LoadFromDB(LayoutDBContext context)
    {
        var tempColumn = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingColumnIndex)));
        // A missing or unparsable entry falls back to 3; a stored "x", for example, gives 3.
        TableSortingColumnIndex = tempColumn is not null &&
            int.TryParse(tempColumn.Data, System.Globalization.CultureInfo.InvariantCulture, out var columnIndex)
            ? columnIndex
            : 3;

        var tableSortingModeData = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingMode)));
        // A missing entry gives Descending, while stored text is converted by FromString with None
        // passed to it.
        TableSortingMode = tableSortingModeData is null
            ? ListSortDirectionEnum.Descending
            : tableSortingModeData.Data.FromString(ListSortDirectionEnum.None);

        var tableColumnsInfoData = context.Find<DBSettingItem>(GetPropertyID("ColumnsInfo"));
        // Without stored data an empty list is used, leaving the constructor's columns untouched.
        // Stored entries replace columns by name.
        var columnsInfo = tableColumnsInfoData is null
            ? new List<TableColumnInfo>(5)
            : TableColumnInfo.FromListString(tableColumnsInfoData.Data);

        foreach (var columnInfo in columnsInfo)
        {
            ColumnsInfo[columnInfo.Name] = columnInfo;
        }

        // Re-initialized so that the visibility view model sees the column info just loaded.
        TableVisibilityViewModel!.Initialize(this);
    }

    async public void ClearNotificationsAsync(ContextMenuWindow? window)
    {
        bool resultAnswer;

        // Without a top-level window the method returns early, leaving the context menu open and
        // the records untouched.
        if (TopLevel.GetTopLevel(Window!) is Window windowObj)
        {
            if (_isDisposed)
            {
                resultAnswer = true;
            }
            else
            {
                // ConfigureAwait(true) resumes on the UI thread, where the context menu is then
                // closed.
                resultAnswer = await new MessageBox(ProgramCore.Localizer["ClearNotificationsConfirmation"],
                        ProgramCore.Localizer["Confirmation"], MessageBox.ButtonsType.YesNo,
                        MessageBox.ConfirmationType.Removing)
                    .ShowDialog<bool>(windowObj).ConfigureAwait(true);
            }
        }
        else
        {
            return;
        }

        // The menu closes whether or not the user confirmed.
        window?.CloseContextMenu();

        if (resultAnswer)
        {
            // Only the notifier is cleared here. The local list empties when
            // OnNotifierClearNotifications handles the resulting event.
            ProgramCore.Notifier.TableNotifier.ClearNotificationRecords();
        }
    }

    public void UpdateVisibility(string columnName)
    {
        // Takes the first ordinal substring match. An unmatched name raises nothing.
        var item = ColumnsVisibilityPropertiesName
            .Find(item => item.Contains(columnName, StringComparison.Ordinal));

        if (item is not null)
            this.RaisePropertyChanged(item);
    }

    public void RemoveException(object? tableRow)
    {
        if (tableRow is not NotificationRecord notification)
        {
            return;
        }

        // The local list is updated later, through the OnRemoveNotification handler.
        ProgramCore.Notifier.TableNotifier.RemoveNotificationRecord(notification);
    }

    public void OpenKnowledgeLink(object? tableRow)
    {
        if (tableRow is not NotificationRecord notification)
        {
            return;
        }

        // A null link is passed as an empty string, and a blank resulting URL opens nothing.
        string url = DefaultRestException.GetFullKnowledgeBaseLink(notification.Exchange, notification.Link ?? string.Empty);

        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        HttpUtility.OpenUrl(url);
    }

    public void Dispose()
    {
        // A repeated call returns here, so the handlers are detached only once.
        if (_isDisposed) return;
        _isDisposed = true;

        ProgramCore.Notifier.TableNotifier.OnAddNotification -= OnNotifierNotificationAdded;
        ProgramCore.Notifier.TableNotifier.OnRemoveNotification -= OnNotifierNotificationRemoved;
        ProgramCore.Notifier.TableNotifier.OnClearNotifications -= OnNotifierClearNotifications;
    }

    [MemberNotNull(nameof(NotificationsDataSource))]
    private void SubscribeToEvents()
    {
        // Invoke runs synchronously, so NotificationsDataSource is assigned before the constructor
        // continues, as MemberNotNull promises.
        Dispatcher.UIThread.Invoke(() =>
        {
            using (_lock.EnterScope())
#pragma warning disable CA2000
                NotificationsDataSource = new AvaloniaList<NotificationRecord>(ProgramCore.Notifier.TableNotifier
                    .NotificationRecords);
#pragma warning restore CA2000
            this.RaisePropertyChanged("HasRecords");
        });

        // Attached after the initial copy, so later records arrive through these handlers.
        ProgramCore.Notifier.TableNotifier.OnAddNotification += OnNotifierNotificationAdded;
        ProgramCore.Notifier.TableNotifier.OnRemoveNotification += OnNotifierNotificationRemoved;
        ProgramCore.Notifier.TableNotifier.OnClearNotifications += OnNotifierClearNotifications;
    }

    [MemberNotNull(nameof(TableVisibilityViewModel))]
    private void InitializeColumns()
    {
        // TryAdd keeps any entry already present under the same name.
        AppendToColumns("Date", 0);
        AppendToColumns("Exchange", 1);
        AppendToColumns("ExceptionID", 2);
        AppendToColumns("ExceptionMessage", 3);

        TableVisibilityViewModel = new TableVisibilityViewModel();
        TableVisibilityViewModel.Initialize(this);
    }

    private void AppendToColumns(string name, byte index) => ColumnsInfo.TryAdd(name, new TableColumnInfo(name, index));

    private void HandleRenameCommand() => IsRenamingMode = !IsRenamingMode;

    internal void SaveTableState(NotificationsTable? table = null)
    {
        // When no table is passed, the window's own table control is used.
        table ??= Window?.TableControl;

        if (table is null)
        {
            return;
        }

        // Stores -1 when the table has no sort column; sorting by the third grid column, for
        // example, stores 2.
        TableSortingColumnIndex = table.LastSortingColumn is null
            ? -1
            : table.DataGrid.Columns.IndexOf(table.LastSortingColumn);

        TableSortingMode = table.CurrentSortDirection;
    }

    internal void OnLoaded()
    {
        if (Window is null)
        {
            return;
        }

        // On load, the table reapplies its current sort setting.
        Window.TableControl.RestoreSorting();
    }

    internal void OnAttachedToVisualTree()
    {
        // A table attached again after its window let go of this view model has no window to restore.
        if (Window is null)
        {
            return;
        }

        _isTableStateRestorePending = true;

        var table = Window.TableControl;

        // Widths are loaded from every ColumnsInfo entry, hidden columns included.
        var visibleColumnsInfo = ColumnsInfo.Values.ToList();

        BaseTableViewModel.LoadWidthFromColumnsInfo(visibleColumnsInfo, table.DataGrid);

        RestoreTableState();
    }

    internal void RemoveSelected()
    {
        var dataGrid = Window?.NotificationsTable.DataGrid;

        if (dataGrid is null)
        {
            return;
        }

        // Copied with ToList so the selection being iterated is a fixed snapshot while records are
        // removed.
        var selectedNotifications = DataGridExtension.GetSelectedRecords<NotificationRecord>(dataGrid).ToList();

        if (selectedNotifications == null || selectedNotifications.Count == 0)
        {
            return;
        }

        // Each record goes through RemoveException, which routes the removal via the notifier.
        foreach (var notification in selectedNotifications)
        {
            RemoveException(notification);
        }
    }

    private void RestoreTableState()
    {
        if (!_isTableStateRestorePending || Window is null)
        {
            return;
        }

        _isTableStateRestorePending = false;

        var table = Window.TableControl;

        // -1 maps to no sort column, and any other value indexes DataGrid.Columns directly.
        table.LastSortingColumn = TableSortingColumnIndex == -1
            ? null
            : table.DataGrid.Columns[TableSortingColumnIndex];

        table.CurrentSortDirection = TableSortingMode;

        // Raising the visibility properties makes bound columns reread IsVisible before the
        // refresh.
        RaiseVisibilityPropertiesChanged();
        table.Refresh();
    }

    private void RaiseVisibilityPropertiesChanged()
    {
        foreach (var visibleProperty in ColumnsVisibilityPropertiesName)
        {
            // Raised for all four names regardless of whether their values changed.
            this.RaisePropertyChanged(visibleProperty);
        }
    }

    private void OnNotifierNotificationAdded(object? sender, ExchangeExceptionEventArgs args)
    {
        // Post queues the change on the UI thread, where the grid's bound list lives. HasRecords
        // is raised after the lock is released.
        Dispatcher.UIThread.Post(() =>
        {
            using (_lock.EnterScope())
                NotificationsDataSource.Add(args.Record);

            this.RaisePropertyChanged("HasRecords");
        });
    }

    private void OnNotifierClearNotifications(object? sender, EventArgs args)
    {
        Dispatcher.UIThread.Post(() =>
        {
            using (_lock.EnterScope())
                NotificationsDataSource.Clear();

            this.RaisePropertyChanged("HasRecords");
        });
    }

    private void OnNotifierNotificationRemoved(object? sender, ExchangeExceptionEventArgs args)
    {
        Dispatcher.UIThread.Post(() =>
        {
            using (_lock.EnterScope())
                _ = NotificationsDataSource.Remove(args.Record);

            this.RaisePropertyChanged("HasRecords");
        });
    }
}

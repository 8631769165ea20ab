using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using TradeApp.Controls.DataGrid;
using TradeApp.Controls.Docking.Tabs.Tables.Notifications;
using TradeApp.Controls.Tables.Notifications.Listings;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Tables;
using TradeApp.Models.Tables.Notifications;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using EnumsNET;
using Braroro.Enums;
using Braroro.Utils;
using static TradeApp.Core.ProgramCore;
using Enum = System.Enum;

namespace TradeApp.ViewModels.Tables.Notifications;

/// <summary>
///     The table view model that manages listings and IPO notifications data.
/// </summary>
/// <seealso cref="ViewModels.Docking.Documents.WindowDocument" />
/// <seealso cref="IWindowViewModel" />
/// <seealso cref="ITableViewModel" />
/// <seealso cref="IDisposable" />
internal sealed class ListingsTableViewModel : WindowDocument, ITableViewModel, IWindowViewModel, IDisposable, IRenameViewModel
{
    /// <summary>
    ///     Stream path icon with an indicator of no connection.
    /// </summary>
    private static readonly StreamGeometry? s_disconnectedWifi;

    /// <summary>
    ///     Stream path icon with an indicator of established connection.
    /// </summary>
    private static readonly StreamGeometry? s_connectedWifi;

#region Fields

    /// <summary>
    ///     The synchronization object used to protect the collection of listings records from race conditions.
    /// </summary>
    private readonly Lock _lockRows = new();

    /// <summary>
    ///     A value indicating whether the table is waiting to be prepared.
    /// </summary>
    private bool _isToolTipPrepared;

    /// <summary>
    ///     A value indicating whether this table tab model is in renaming mode.
    /// </summary>
    private bool _isRenaming;

    /// <summary>
    ///     A value indicating whether this ViewModel has been disposed.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    ///     Display data grid of date and time column.
    /// </summary>
    private string _dateColumnTitle = string.Empty;

    /// <summary>
    ///     A value indicating whether the table is in alert mode.
    /// </summary>
    private bool _isInAlertMode;

    /// <summary>
    ///     The tab that owns this view model.
    /// </summary>
    private ListingsTab? _tab;

    /// <summary>
    ///     The number of times the lock was acquired and not yet released.
    /// </summary>
    private int _lockCount;

    /// <summary>
    ///     Title of exchanges filters section in a menu's button.
    /// </summary>
    private string _exchangeFiltersTitle = string.Empty;

    /// <summary>
    ///     A value indicating whether symbols is rerfreshing.
    /// </summary>
    private bool _isSymbolsRerfreshing;

    /// <summary>
    ///     Path data for the current connection status icon.
    /// </summary>
    private StreamGeometry? _connectionStatusPath;

    /// <summary>
    ///     Brush for the current connection status icon.
    /// </summary>
    private SolidColorBrush? _connectionStatusBrush;

    /// <summary>
    ///     A value indicating whether a menu of additional filters is displaed.
    /// </summary>
    private bool _isFiltersMenuVisible;

    /// <summary>
    ///     A control that owns the ViewModel.
    /// </summary>
    private Control? _ownerControl;

    /// <summary>
    ///     A value indicating whether the settings for notification about all listings are applied.
    /// </summary>
    private bool _isNotifyAllApplied;

    /// <summary>
    ///     Collection of all available column saved properties.
    /// </summary>
    private readonly List<string> _columnsVisibilityPropertiesName;

    /// <summary>
    ///     The collection of exchange filters.
    /// </summary>
    private readonly List<ListingsTableExchangeViewModel> _exchanges = new(16);

    #endregion

#region Constructors

    static ListingsTableViewModel()
    {
        // The same variable receives both lookups; a missing resource leaves the icon null and the
        // status icon is simply not drawn.
        object? icon = null;
        Application.Current?.TryGetResource("connectedWifi", out icon);
        s_connectedWifi = icon as StreamGeometry;
        Application.Current?.TryGetResource("disconnectedWifi", out icon);
        s_disconnectedWifi = icon as StreamGeometry;
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="ListingsTableViewModel" /> class.
    /// </summary>
    public ListingsTableViewModel()
    {
        HotkeyType = HotkeyType.ListingsTable;

        RenameCommand = ReactiveCommand.Create(() => { IsRenamingMode = !IsRenamingMode; });
        RefreshCommand = ReactiveCommand.Create(() => { TradingCore.SymbolsManager.GetSymbolsByExchangesAsync(); });
        CreateSymbolsGroupCommand = ReactiveCommand.Create<ListingRecord>(symbol =>
            {
                MainWindowViewModel? window = DockingManager.ActiveWindow;
                if (window == null) return;

                DockingManager.OpenGroupTab(window, symbol.Symbol.GroupName, false);
            }
        );

        _columnsVisibilityPropertiesName =
        [
            nameof(IsDateVisible),
            nameof(IsExchangeNameVisible),
            nameof(IsSymbolTypeTitleVisible),
            nameof(IsSymbolNameVisible)
        ];

        // Every handler attached here is detached in Dispose; adding a subscription here without
        // removing it there keeps this instance alive through the static managers.
        TradingCore.SymbolsManager.OnPretrading += TradingCore_OnPretrading;
        TradingCore.SymbolsManager.OnListing += TradingCore_OnListing;
        TradingCore.SymbolsManager.OnDelisting += TradingCore_OnDelisting;
        TradingCore.SymbolsManager.OnAnimateResetRaised += TradingCore_OnAnimateResetRaised;
        TradingCore.SymbolsManager.OnSymbolsRefreshing += TradingCore_OnSymbolsRefreshing;
        TradingCore.SymbolsManager.OnSymbolsLoaded += TradingCore_OnSymbolsLoaded;
        TradingCore.SymbolsManager.OnConnectionStatusChanged += TradingCore_OnConnectionStatusChanged;
        ThemesManager.OnAppThemeChanged += ThemesManager_OnAppThemeChanged;
        ConfigManager.General.PropertyChanged += General_PropertyChanged;
        Localizer.OnLanguageChanged += OnLanguageChanged;
        ConfigManager.Tables.OnSettingsChanged += Tables_OnSettingsChanged;

        // Column info must exist before InitializeData and the visibility properties, which index
        // ColumnsInfo by name and throw on a missing key.
        PreparePathIconForConnectionStatus();
        PrepareColumnsInfo();
        AttachEventToAllExchanges();
        PrepareExchangesSource();
        InitializeData();
    }

#endregion

#region Properties

    /// <summary>
    ///     Collection of all available column saved properties.
    /// </summary>
    public List<string> ColumnsVisibilityPropertiesName => _columnsVisibilityPropertiesName;

    /// <summary>
    ///     Gets or sets the command to rename current table.
    /// </summary>
    public ReactiveCommand<Unit, Unit> RenameCommand { get; set; } = null!;

    /// <summary>
    ///     Gets or sets the command to refresh current table.
    /// </summary>
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; set; } = null!;

    /// <summary>
    ///     Gets the command to open symbols group.
    /// </summary>
    public ReactiveCommand<ListingRecord, Unit> CreateSymbolsGroupCommand { get; }

    public Type WindowType => typeof(Windows.Tables.Notifications.ListingsWindow);

    /// <summary>
    ///     Gets or sets a window instance that owns the view model.
    /// </summary>
    public Control? OwnerControl
    {
        get => _ownerControl;
        set => _ownerControl = value;
    }

    /// <summary>
    ///     Gets or sets a value indicating whether to block the hotkeys for this ViewModel.
    /// </summary>
    public bool IsHotkeysBlocked { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether this table tab model is in renaming mode.
    /// </summary>
    public bool IsRenamingMode
    {
        get => _isRenaming;
        set
        {
            if (_isRenaming == value) return;
            
            _isRenaming = value;
            this.RaisePropertyChanged();
            // Hotkeys are turned off while renaming so typed keys go to the name editor; the key
            // string identifies this lock in the hotkeys manager.
            HotKeysManager.SetState(!value, "Listings.Renaming");
        }
    }

    /// <summary>
    ///     Gets or sets a value indicating whether this table tab model is filtered.
    /// </summary>
    public bool IsFiltered { get; set; }

    /// <summary>
    ///     Gets or sets the index of the current sorting column.
    /// </summary>
    public int TableSortingColumnIndex { get; set; }

    /// <summary>
    ///     Gets or sets the sort direction currently used for IPO table.
    /// </summary>
    public ListSortDirectionEnum TableSortingMode { get; set; } = ListSortDirectionEnum.Ascending;

    /// <summary>
    ///     Gets the column's info instance used by the associated data grid.
    /// </summary>
    public AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo { get; } = new();

    /// <summary>
    ///     Gets the table column filters used by the table state loader.
    /// </summary>
    public List<DataGridFilterInfo> TableFilters { get; } = [];

    /// <summary>
    ///     Gets or sets the table visibility ViewModel.
    /// </summary>
    public TableVisibilityViewModel TableVisibilityViewModel { get; set; } = null!;

    /// <summary>
    ///     A value indicating whether the date column is visible.
    /// </summary>
    public bool IsDateVisible => ColumnsInfo["Date"].IsVisible;

    /// <summary>
    ///     A value indicating whether the exchange column is visible.
    /// </summary>
    public bool IsExchangeNameVisible => ColumnsInfo["Exchange"].IsVisible;

    /// <summary>
    ///     A value indicating whether the symbol type column is visible.
    /// </summary>
    public bool IsSymbolTypeTitleVisible => ColumnsInfo["SymbolTypeTitle"].IsVisible;

    /// <summary>
    ///     A value indicating whether the symbol name column is visible.
    /// </summary>
    public bool IsSymbolNameVisible => ColumnsInfo["SymbolName"].IsVisible;

    /// <summary>
    ///     Display data grid of date and time column.
    /// </summary>
    public string DateColumnTitle
    {
        get => _dateColumnTitle;
        set
        {
            if (String.Equals(_dateColumnTitle, value, StringComparison.Ordinal)) return;
            
            _dateColumnTitle = value;
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    ///     A value indicating whether the menu of the additional filters is displayed.
    /// </summary>
    public bool IsFiltersMenuVisible
    {
        get => _isFiltersMenuVisible;
        set
        {
            if (value == _isFiltersMenuVisible) return;

            _isFiltersMenuVisible = value;
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    ///     Gets the collection of exchange filters needed for filtering made by the exchange type.
    /// </summary>
    internal List<ListingsTableExchangeViewModel> Exchanges => _exchanges;

    /// <summary>
    ///     Title of exchanges filters section in a menu's button.
    /// </summary>
    internal string ExchangeFiltersTitle
    {
        get => _exchangeFiltersTitle;
        set => this.RaiseAndSetIfChanged(ref _exchangeFiltersTitle, value);
    }

    /// <summary>
    ///     Gets the collection of listings records used as a data source in the table.
    /// </summary>
    private AvaloniaList<ListingRecord> ListingsDataSource { get; set; } =
        [];

    /// <summary>
    ///     Gets a window that owns the view model.
    /// </summary>
    private Windows.Tables.Notifications.ListingsWindow? Window => OwnerControl as Windows.Tables.Notifications.ListingsWindow;

    /// <summary>
    ///     Gets a value indicating whether table was user initialized.
    /// </summary>
    internal bool IsInternalInit => _lockCount > 0;

    /// <summary>
    ///     A value indicating whether symbols is rerfreshing.
    /// </summary>
    internal bool IsSymbolsRerfreshing
    {
        get => _isSymbolsRerfreshing;
        set => this.RaiseAndSetIfChanged(ref _isSymbolsRerfreshing, value);
    }

    /// <summary>
    ///     A value indicating whether the settings for notification about all listings are applied.
    /// </summary>
    internal bool IsNotifyAllListings
    {
        get => ConfigManager.Tables.IsNotifyAllListings;
        set
        {
            if (ConfigManager.Tables.IsNotifyAllListings == value) return;

            // The flag suppresses Tables_OnSettingsChanged while the config is written, so this
            // setter raises its own change only once, at the end.
            _isNotifyAllApplied = true;
            ConfigManager.Tables.IsNotifyAllListings = value;
            // The table setting and the general listing notification setting are kept equal.
            ConfigManager.Notifications.ShowListingNotification = value;

            // Update UI state without creation new collection.
            using (_lockRows.EnterScope())
            {
                foreach (var row in ListingsDataSource) row.RefreshNotificationButtons();
            }

            _isNotifyAllApplied = false;
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    ///     A value indicating whether the notifications on listing is shown.
    /// </summary>
    internal bool ShowNotificationsOnListing
    {
        get => ConfigManager.Tables.ListingNotificationOffset.Contains(ListingNotificationOffset.OnListing);
        set
        {
            // Each offset setter toggles membership rather than using the value passed in; the
            // caller is expected to assign the opposite of the current state.
            if (!ShowNotificationsOnListing)
                ConfigManager.Tables.ListingNotificationOffset.Add(ListingNotificationOffset.OnListing);
            else
                ConfigManager.Tables.ListingNotificationOffset.Remove(ListingNotificationOffset.OnListing);

            // The notification time frame is rebuilt from the whole offset set after each toggle.
            ConfigManager.Notifications.SetListingNotificationTimeFrame(ConfigManager.Tables.ListingNotificationOffset);

            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    ///     A value indicating whether the notifications of 5 minutes listing is shown.
    /// </summary>
    internal bool ShowNotificationsMinutes5
    {
        get => ConfigManager.Tables.ListingNotificationOffset.Contains(ListingNotificationOffset.Minutes5);
        set
        {
            if (!ShowNotificationsMinutes5)
                ConfigManager.Tables.ListingNotificationOffset.Add(ListingNotificationOffset.Minutes5);
            else
                ConfigManager.Tables.ListingNotificationOffset.Remove(ListingNotificationOffset.Minutes5);

            ConfigManager.Notifications.SetListingNotificationTimeFrame(ConfigManager.Tables.ListingNotificationOffset);

            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    ///     A value indicating whether the notifications of 15 minutes listing is shown.
    /// </summary>
    internal bool ShowNotificationsMinutes15
    {
        get => ConfigManager.Tables.ListingNotificationOffset.Contains(ListingNotificationOffset.Minutes15);
        set
        {
            if (!ShowNotificationsMinutes15)
                ConfigManager.Tables.ListingNotificationOffset.Add(ListingNotificationOffset.Minutes15);
            else
                ConfigManager.Tables.ListingNotificationOffset.Remove(ListingNotificationOffset.Minutes15);

            ConfigManager.Notifications.SetListingNotificationTimeFrame(ConfigManager.Tables.ListingNotificationOffset);

            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    ///     A value indicating whether the notifications of 60 minutes listing is shown.
    /// </summary>
    internal bool ShowNotificationsMinutes60
    {
        get => ConfigManager.Tables.ListingNotificationOffset.Contains(ListingNotificationOffset.Minutes60);
        set
        {
            if (!ShowNotificationsMinutes60)
                ConfigManager.Tables.ListingNotificationOffset.Add(ListingNotificationOffset.Minutes60);
            else
                ConfigManager.Tables.ListingNotificationOffset.Remove(ListingNotificationOffset.Minutes60);

            ConfigManager.Notifications.SetListingNotificationTimeFrame(ConfigManager.Tables.ListingNotificationOffset);

            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    ///     Gets or sets the path data for the current connection status icon.
    /// </summary>
    internal StreamGeometry? ConnectionStatusPath
    {
        get => _connectionStatusPath;
        set
        {
            if (value == _connectionStatusPath) return;
            
            _connectionStatusPath = value;
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    ///     Gets or sets the brush for the current connection status icon.
    /// </summary>
    internal SolidColorBrush? ConnectionStatusBrush
    {
        get => _connectionStatusBrush;
        set
        {
            if (value == _connectionStatusBrush) return;
            
            _connectionStatusBrush = value;
            this.RaisePropertyChanged();
        }
    }

#endregion

#region ISaveable methods

    /// <inheritdoc cref="ISaveable.SaveToDB(LayoutDBContext)" />
    public override void SaveToDB(LayoutDBContext context)
    {
        // Sort state is pulled from the live grid first so the values written below match what the
        // user last saw; without a window the previously loaded values are saved.
        SaveTableState();

        context.Add(
            new DBSettingItem(GetPropertyID(nameof(TableSortingColumnIndex)),
                TableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)
            )
        );

        context.Add(
            new DBSettingItem(GetPropertyID(nameof(TableSortingMode)),
                TableSortingMode.AsString()
            )
        );

        context.Add(
            new DBSettingItem(GetPropertyID(nameof(ColumnsInfo)),
                DBSettingItemBase.ToString(ColumnsInfo.Values.ToList())
            )
        );
    }

    /// <inheritdoc cref="ISaveable.LoadFromDB(LayoutDBContext)" />
    public override void LoadFromDB(LayoutDBContext context)
    {
        DBSettingItem? tableSortingColumnIndex = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingColumnIndex)));
        // A missing or unparsable index becomes 0, the first column. A saved -1 (no sort column)
        // parses and is kept.
        TableSortingColumnIndex = tableSortingColumnIndex != null
                                  && Int32.TryParse(tableSortingColumnIndex.Data,
                                      CultureInfo.InvariantCulture,
                                      out int tempTableSortingColumnIndex
                                  )
            ? tempTableSortingColumnIndex
            : 0;

        DBSettingItem? tableSortingMode = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingMode)));
        // A missing item gives Descending, while an unparsable saved value falls back to None;
        // both differ from the Ascending field default.
        TableSortingMode = tableSortingMode == null
            ? ListSortDirectionEnum.Descending
            : tableSortingMode.Data.FromString(ListSortDirectionEnum.None);

        DBSettingItem? columnsInfo = context.Find<DBSettingItem>(GetPropertyID(nameof(ColumnsInfo)));
        // With no saved item the list is empty and the columns keep the defaults set in
        // PrepareColumnsInfo; restored entries overwrite defaults with the same name.
        List<TableColumnInfo> restoredColumnsInfo = columnsInfo == null ? new List<TableColumnInfo>(5) : TableColumnInfo.FromListString(columnsInfo.Data);
        foreach (TableColumnInfo columnInfo in restoredColumnsInfo) ColumnsInfo[columnInfo.Name] = columnInfo;

        // Settings saved with three columns lack the symbol type column.
        if (restoredColumnsInfo.Count == 3) UpdateColumnInfo("SymbolTypeTitle", 2);

        // The visibility view model is reinitialized because restored column info may have
        // replaced entries it read in the constructor.
        TableVisibilityViewModel.Initialize(this);
        UpdateAllExchangesState();
    }

#endregion

#region ITableViewModel methods

    /// <summary>
    ///     Updates visibility state of the column.
    /// </summary>
    /// <param name="columnName">The column name.</param>
    public void UpdateVisibility(string columnName)
    {
        // The first visibility property whose name contains the column name is raised; a column
        // name with no match raises nothing.
        string? visibilityColumn = _columnsVisibilityPropertiesName.Find(item => item.Contains(columnName, StringComparison.Ordinal)
        );

        if (visibilityColumn != null) this.RaisePropertyChanged(visibilityColumn);
    }

#endregion

#region IDisposable methods

    /// <summary>
    ///     Disposes the instance.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;

        _isDisposed = true;
        DetachEventFromAllExchanges();

        TradingCore.SymbolsManager.OnPretrading -= TradingCore_OnPretrading;
        TradingCore.SymbolsManager.OnListing -= TradingCore_OnListing;
        TradingCore.SymbolsManager.OnDelisting -= TradingCore_OnDelisting;
        TradingCore.SymbolsManager.OnAnimateResetRaised -= TradingCore_OnAnimateResetRaised;
        TradingCore.SymbolsManager.OnSymbolsRefreshing -= TradingCore_OnSymbolsRefreshing;
        TradingCore.SymbolsManager.OnSymbolsLoaded -= TradingCore_OnSymbolsLoaded;
        TradingCore.SymbolsManager.OnConnectionStatusChanged -= TradingCore_OnConnectionStatusChanged;
        ThemesManager.OnAppThemeChanged -= ThemesManager_OnAppThemeChanged;
        ConfigManager.General.PropertyChanged -= General_PropertyChanged;
        Localizer.OnLanguageChanged -= OnLanguageChanged;
        ConfigManager.Tables.OnSettingsChanged -= Tables_OnSettingsChanged;
    }

#endregion

#region Methods

    /// <summary>
    ///     Removes the specified listing from the table and stops tracking notifications for it.
    /// </summary>
    /// <param name="tableRow">Row record instance that will be removed from table.</param>
    public void RemoveListing(object? tableRow)
    {
        if (tableRow is not ListingRecord record) return;

        // Unlike the other row changes, this removal takes no lock and does not switch to the UI
        // thread, so it is expected to be called on the UI thread.
        ListingsDataSource.Remove(record);
    }

    /// <summary>
    ///     Unlink to records rows and release them.
    /// </summary>
    public void UnlinkRecordsRow()
    {
        using (_lockRows.EnterScope())
        {
            // Clearing row links lets the records drop references to grid rows that are no longer
            // shown.
            foreach (ListingRecord record in ListingsDataSource) record.Row = null;
        }
    }

    /// <summary>
    ///     Saves table settings state.
    /// </summary>
    /// <param name="table">The table to store state from. Can be null to retrieve it from the owner window.</param>
    internal void SaveTableState(ListingsTable? table = null)
    {
        table ??= Window?.TableControl;
        if (table == null) return;

        TableSortingMode = table.CurrentSortDirection;
        // -1 marks "no sort column"; PrepareTable maps it back to null.
        TableSortingColumnIndex = table.LastSortingColumn == null ? -1 : table.DataGrid.Columns.IndexOf(table.LastSortingColumn);
    }

    /// <summary>
    ///     Called when window is loaded.
    /// </summary>
    internal void OnLoaded()
    {
        Window?.TableControl.RestoreSorting();
    }

    /// <summary>
    ///     Called when the window has been attached to the visual tree.
    /// </summary>
    internal void OnAttachedToVisualTree()
    {
        if (Window == null) return;

        _isToolTipPrepared = true;

        ListingsTable table = Window.TableControl;
        BaseTableViewModel.LoadWidthFromColumnsInfo(ColumnsInfo.Values
                                                             .ToList(), table.DataGrid
        );

        // Apply DB settings.
        PrepareTable(); // Should be after BaseTableViewModel.LoadWidthFromColumnsInfo.
    }

    /// <summary>
    ///     Removes the selected listing from the table and stops tracking notifications for it.
    /// </summary>
    internal void RemoveSelected()
    {
        DataGrid? dataGrid = Window?.ListingsTable.DataGrid;
        if (dataGrid == null) return;

        // GetSelectedRecords is materialized before posting so the selection captured now is
        // removed, even if it changes before the UI thread runs the action.
        List<ListingRecord>? selected = DataGridExtension.GetSelectedRecords<ListingRecord>(dataGrid)
                                                .ToList();
        if (selected is null || selected.Count == 0) return;

        Dispatcher.UIThread.Post(() =>
            {
                using (_lockRows.EnterScope())
                    ListingsDataSource.RemoveAll(selected);
            }
        );
    }

    /// <summary>
    ///     Prepares a tab that owns this view model.
    /// </summary>
    /// <param name="tab">The tab that owns this view model.</param>
    internal void SetupTab(ListingsTab tab)
    {
        _tab = tab;

        // An alert raised before the tab existed is restored on it once it is attached.
        if (_isInAlertMode) _tab?.RestoreAlertedState();
    }

    /// <summary>
    ///     Activates controls for the table.
    /// </summary>
    internal void Activate()
    {
        _isInAlertMode = false;
        // Turning animation off here stops the blinking for the whole symbols manager, not only
        // for this table.
        if (TradingCore.SymbolsManager.IsAnimated)
            // Disable blinking animation SymbolsList.
            TradingCore.SymbolsManager.IsAnimated = false;

        // Rows stop being marked new once the user activates the table.
        using (_lockRows.EnterScope())
            foreach (ListingRecord record in ListingsDataSource)
                record.IsNew = false;
    }

    /// <summary>
    ///     Increases the lock count by 1.
    /// </summary>
    internal void BeginInternalInit()
    {
        _lockCount++;
    }

    /// <summary>
    ///     Decreases the lock count by 1 if positive.
    /// </summary>
    internal void EndInternalInit()
    {
        // The counter never drops below zero, so an unmatched End call is ignored.
        if (_lockCount != 0) _lockCount--;
    }

    /// <summary>
    ///     Updates all single exchanges state.
    /// </summary>
    /// <param name="value">The new value to set.</param>
    internal void UpdateAllSingleExchangesState(bool? value)
    {
        BeginInternalInit();

        try
        {
            // Skip(1) leaves the "all" entry untouched so only individual exchanges receive the
            // new value.
            foreach (ListingsTableExchangeViewModel exchange in _exchanges.Skip(1))
            {
                exchange.IsChecked = value;
            }
        }
        finally
        {
            EndInternalInit();
        }
    }

    /// <summary>
    ///     Updates state of all exchanges.
    /// </summary>
    internal void UpdateAllExchangesState()
    {
        // The init counter brackets the update so IsInternalInit is true while checkbox states are
        // set programmatically; the finally block keeps the counter balanced if an exchange setter
        // throws.
        BeginInternalInit();

        try
        {
            List<ListingsTableExchangeViewModel> exchanges = _exchanges.Skip(1)
                .ToList();
            // The "all" entry becomes true when every exchange is checked, false when none is, and
            // null (indeterminate) for a mix. With no single exchanges, both tests pass on an
            // empty list and the state is true.
            bool? state = exchanges.TrueForAll(x => x.IsChecked == true)
                ? true
                : exchanges.TrueForAll(x => x.IsChecked == false)
                    ? false
                    : null;

            _exchanges[0]
                .UpdateThreeState(state);
        }
        finally
        {
            EndInternalInit();
        }
    }

    /// <summary>
    ///     Initializes the data for the IPO table.
    /// </summary>
    [MemberNotNull(nameof(ListingsDataSource))]
    internal void InitializeData()
    {
        int year = DateTime.Now.Year;
        // Rows are built only for pre-trading symbols listed in the current local year, on an
        // exchange enabled in the listings filter, that pass notification and exchange checks. The
        // query is deferred, so it runs when the posted action enumerates it on the UI thread, not
        // here.
        IOrderedEnumerable<ListingRecord> collection = SymbolsManager.GetSymbols(TradeStatus.PreTrading, false)
                                .Where(x => ConfigManager.General.ListingsExchangesFilter.Contains(x.Exchange) &&
                                            x.GetListingDateTime()
                                             ?.Year == year &&
                                            SymbolsManager.IsValidSymbolForNotification(x) &&
                                            IsValidExchange(x)
                                )
                                .Select(x => new ListingRecord(x) { IsNew = false }
                                )
                                .OrderBy(r => r.Symbol.ListingTime
                                )
                                .ThenBy(r => r.Symbol.Exchange
                                );

        // Replacing the rows is posted to the UI thread because this is also called from
        // symbol-load, time zone and connection events that may arrive on other threads; the bound
        // collection must only change on the UI thread.
        Dispatcher.UIThread.Post(() =>
            {
                using (_lockRows.EnterScope())
                {
                    // Clear-then-add reuses the same collection instance, so bindings to it stay
                    // attached; records created earlier are dropped and rebuilt with IsNew false.
                    ListingsDataSource.Clear();

                    ListingsDataSource.AddRange(collection);
                    this.RaisePropertyChanged(nameof(ListingsDataSource));
                }
            }
        );
    }

    /// <summary>
    ///     This method is caused by the global state of the exchanges.
    /// </summary>
    internal void GlobalExchangesStateUpdate()
    {
        PrepareExchangesSource();
    }

    /// <summary>
    ///     Updates the filter state for exchanges.
    /// </summary>
    internal void UpdateExchangesFiltersState()
    {
        // The count is shown only when not every exchange is selected. Example: three enabled
        // exchanges give "title (3)".
        ExchangeFiltersTitle = Localizer["ExchangeTitle"]
          + (_exchanges[0].IsChecked == true ? string.Empty : $" ({ConfigManager.General.ListingsExchangesFilter.Count})");
    }

#endregion

#region Support

    /// <summary>
    ///     Returns the validity of the exchange.
    /// </summary>
    /// <param name="symbol">The symbol to validation.</param>
    private static bool IsValidExchange(Symbol symbol)
    {
        IExchange exchange = TradingCore.ExchangeStorage[symbol.Exchange];
        // Default data is allowed only for an exchange that is not itself the Braroro variant and
        // whose Braroro counterpart has no user connections. Example: with no connections
        // anywhere, a non-Braroro exchange is valid; once its Braroro counterpart gains a
        // connection, it is valid only if it has its own connection.
        bool isAllowedDefaultData = !exchange.IsBraroro
                          && !TradingCore.ExchangeStorage.GetBraroro(symbol.Exchange)
                                        .UserConnections.HasConnections;

        return exchange.UserConnections.HasConnections || isAllowedDefaultData;
    }

    /// <summary>
    ///     Creates an exchange source for a selecting.
    /// </summary>
    private void PrepareExchangesSource()
    {
        _exchanges.Clear();
        // Index 0 is always the "all quotes" entry; UpdateAllExchangesState,
        // UpdateAllSingleExchangesState and UpdateExchangesFiltersState all rely on this slot and
        // skip or read it by position.
        _exchanges.Insert(0,
            new ListingsTableExchangeViewModel(this,
                Localizer["AllQuotes"],
                false,
                true
            )
        );

        foreach (ExchangeType item in EnumsNET.Enums.GetValues<ExchangeType>())
        {
            // BitgetBraroro and exchanges absent from storage get no filter entry, so they cannot
            // be toggled from the menu.
            if (item == ExchangeType.BitgetBraroro || !TradingCore.ExchangeStorage.Contains(item)) continue;
            
            _exchanges.Add(new ListingsTableExchangeViewModel(this,
                    item,
                    ConfigManager.General.ListingsExchangesFilter.Contains(item),
                    false
                )
            );
        }

        // The "all" entry is created unchecked and only takes its real state here, after every
        // single exchange has been added.
        UpdateAllExchangesState();
        UpdateExchangesFiltersState();
    }

    /// <summary>
    ///     Update column info by specified values.
    /// </summary>
    /// <param name="name">The column name.</param>
    /// <param name="position">The column index.</param>
    private void UpdateColumnInfo(string name, byte position)
    {
        ColumnsInfo.TryAdd(name,
            new TableColumnInfo(name, position));
    }

    /// <summary>
    ///     Prepares extra properties of the data grid.
    /// </summary>
    private void PrepareTable()
    {
        // The flag set in OnAttachedToVisualTree makes this run once per attach, after column
        // widths are loaded.
        if (!_isToolTipPrepared || Window == null) return;
        _isToolTipPrepared = false;

        ListingsTable tableControl = Window.TableControl;

        // A saved index is used as a direct grid column index, so it must be -1 or within the
        // grid's column count.
        tableControl.LastSortingColumn = TableSortingColumnIndex == -1
            ? null
            : tableControl.DataGrid.Columns[TableSortingColumnIndex];

        tableControl.CurrentSortDirection = TableSortingMode;
        RefreshColumnState();
        tableControl.Refresh();
    }

    /// <summary>
    ///     Refreshes save state for the columns.
    /// </summary>
    private void RefreshColumnState()
    {
        foreach (string name in _columnsVisibilityPropertiesName) this.RaisePropertyChanged(name);
    }

    /// <summary>
    ///     Called when reached the time of next listing symbol.
    /// </summary>
    private void TradingCore_OnPretrading(object? sender, PretradingEventArgs e)
    {
        // Only symbols quoted in USDT, compared case-insensitively, become live rows; any other
        // quote asset is ignored before the other checks run.
        if (!e.Symbol.QuoteAsset.Equals("USDT", StringComparison.OrdinalIgnoreCase)) return;
        
        if (!IsValidExchange(e.Symbol)) return;
        
        if (!ConfigManager.General.ListingsExchangesFilter.Contains(e.Symbol.Exchange)) return;

        // A symbol with no listing date gives a null year, which never equals the current year, so
        // it is skipped.
        int? listingYear = e.Symbol.GetListingDateTime()
                            ?.Year;
        int year = DateTime.Now.Year;
        if (listingYear != year) return;

        // Invoke blocks the raising thread until the row is added, so the alerted tab state is set
        // before the event handler returns.
        Dispatcher.UIThread.Invoke(() =>
            {
                using (_lockRows.EnterScope())
                    if (ListingsDataSource.FirstOrDefault(x => x.Symbol.Equals(e.Symbol)) == null)
                        ListingsDataSource.Add(new ListingRecord(e.Symbol) { IsNew = true });
                
                // The tab is alerted even when the symbol was already present; if no tab is set up
                // yet, _isInAlertMode is not raised here, so SetupTab has nothing to restore from
                // this event.
                _tab?.SetAlertedState();
            }
        );
    }

    /// <summary>
    ///     Called when symbol is listed on exchange.
    /// </summary>
    private void TradingCore_OnListing(object? sender, ListingEventArgs e)
    {
        Dispatcher.UIThread.Invoke(() =>
            {
                using (_lockRows.EnterScope())
                {
                    // Listing and delisting both drop the row; an unknown symbol is a no-op.
                    ListingRecord? item = ListingsDataSource.FirstOrDefault(x => x.Symbol.Equals(e.Symbol));
                    if (item != null) ListingsDataSource.Remove(item);
                }
            }
        );
    }

    /// <summary>
    ///     Called when symbol is off list on exchange.
    /// </summary>
    private void TradingCore_OnDelisting(object? sender, ListingEventArgs e)
    {
        Dispatcher.UIThread.Invoke(() =>
            {
                using (_lockRows.EnterScope())
                {
                    ListingRecord? item = ListingsDataSource.FirstOrDefault(x => x.Symbol.Equals(e.Symbol));
                    if (item != null) ListingsDataSource.Remove(item);
                }
            }
        );
    }

    /// <summary>
    ///     Called when animation should be reset raised.
    /// </summary>
    private void TradingCore_OnAnimateResetRaised(object? sender, EventArgs e)
    {
        _isInAlertMode = false;
        _tab?.ResetAlertedState();
    }

    /// <summary>
    ///     Called when refreshing of the symbols list is started.
    /// </summary>
    private void TradingCore_OnSymbolsRefreshing(object? sender, EventArgs e)
    {
        IsSymbolsRerfreshing = true;
    }

    /// <summary>
    ///     Called when symbols loaded.
    /// </summary>
    private void TradingCore_OnSymbolsLoaded(object? sender, SymbolLoadedEventArgs e)
    {
        // Rows are rebuilt from the newly loaded symbols once loading ends.
        IsSymbolsRerfreshing = false;
        InitializeData();
    }

    /// <summary>
    ///     Called when connection status changed.
    /// </summary>
    private void TradingCore_OnConnectionStatusChanged(object? sender, EventArgs e)
    {
        PreparePathIconForConnectionStatus();
    }

    /// <summary>
    ///     Called when localizer language changed.
    /// </summary>
    private void OnLanguageChanged(object? sender, string e)
    {
        SetDateColumnTitle();
        UpdateExchangesFiltersState();
    }

    /// <summary>
    ///     Sets the title of the date column in the table.
    /// </summary>
    private void SetDateColumnTitle()
    {
        DateColumnTitle = Localizer["TimeColumnTitle"] + ", " + ConfigManager.General.TimeZone.GetDescription();
    }

    /// <summary>
    ///     Called when notifications settings changed.
    /// </summary>
    private void General_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a time zone change matters: the title shows the zone and rows are rebuilt with the
        // new zone.
        if (!String.Equals(e.PropertyName, nameof(TradeApp.Models.Configuration.App.GeneralConfig.TimeZone), StringComparison.Ordinal)) return;
        
        SetDateColumnTitle();
        InitializeData();
    }

    /// <summary>
    ///     Called when settings change.
    /// </summary>
    private void Tables_OnSettingsChanged()
    {
        // Changes made by the IsNotifyAllListings setter are skipped; changes from elsewhere
        // refresh the bound checkbox.
        if (_isNotifyAllApplied) return;
        
        this.RaisePropertyChanged(nameof(IsNotifyAllListings));
    }

    /// <summary>
    ///     Initializes the columns info of the table and the table visibility ViewModel.
    /// </summary>
    [MemberNotNull(nameof(TableVisibilityViewModel))]
    private void PrepareColumnsInfo()
    {
        UpdateColumnInfo("Date", 0);
        UpdateColumnInfo("Exchange", 1);
        UpdateColumnInfo("SymbolTypeTitle", 2);
        UpdateColumnInfo("SymbolName", 3);

        TableVisibilityViewModel = new TableVisibilityViewModel();
        TableVisibilityViewModel.Initialize(this);
        SetDateColumnTitle();
    }

    /// <summary>
    ///     Prepares the path icon for the connection status.
    /// </summary>
    private void PreparePathIconForConnectionStatus()
    {
        // The brush follows the state for every status, while the icon has only two forms:
        // connected, and disconnected for all other states.
        SolidColorBrush brush = ColorsUtility.GetBrush(ConnectionStatusEx.GetBrushCaption(TradingCore.SymbolsManager.State));
        if (TradingCore.SymbolsManager.State == ConnectionStatus.Connected)
        {
            ConnectionStatusPath = s_connectedWifi;
            ConnectionStatusBrush = brush;

            return;
        }

        ConnectionStatusPath = s_disconnectedWifi;
        ConnectionStatusBrush = brush;
    }

    /// <summary>
    ///     Called when application theme changed.
    /// </summary>
    private void ThemesManager_OnAppThemeChanged(object? sender, EventArgs e)
    {
        // The brush is resolved again because theme colours change while the connection state
        // stays the same.
        PreparePathIconForConnectionStatus();
    }

    /// <summary>
    ///     Attaches event handler to all exchanges.
    /// </summary>
    private void AttachEventToAllExchanges()
    {
        // Only exchanges present at construction are subscribed; Dispose detaches from whatever
        // the storage returns at that time.
        foreach (IExchange exchange in TradingCore.ExchangeStorage.GetAll())
            exchange.UserConnections.OnCollectionChanged += UserConnections_OnCollectionChanged;
    }

    /// <summary>
    ///     Detaches the event handler from all exchanges.
    /// </summary>
    private void DetachEventFromAllExchanges()
    {
        foreach (IExchange exchange in TradingCore.ExchangeStorage.GetAll())
            exchange.UserConnections.OnCollectionChanged -= UserConnections_OnCollectionChanged;
    }

    /// <summary>
    ///     Raises when the collection of the user connections has been updated.
    /// </summary>
    private void UserConnections_OnCollectionChanged(object? sender, UserConnectionsUpdatedEventArgs e)
    {
        // Adding or removing a connection changes IsValidExchange results, so the rows are
        // rebuilt; other change types leave them as they are.
        switch (e.ChangingType)
        {
            case CollectionChangesType.Added:
            case CollectionChangesType.Removed:
                InitializeData();
                break;
        }
    }

#endregion
}

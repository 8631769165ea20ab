/*
 * Maintains the financial-results table: one row per asset and user connection, holding that
 * asset's balances plus the fees and financial results summed from it within the chosen date
 * filter. InitializeData rebuilds the whole row set from every exchange connection, and it runs
 * again when the date filter changes, a new day begins or results are cleared. Between rebuilds,
 * bus messages from exchange accounts update balances and add to the sums. Changes to the row list
 * go through a reader-writer lock, and most of them are posted to the UI thread. The table runs
 * either as a widget, whose sorting, filters and columns live in shared config, or as a window
 * that keeps its own copies.
 */
using TradeApp.Controls.Tables;
namespace TradeApp.ViewModels.Tables.TradingTables;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using Core;
using Core.Bus;
using Core.Configuration.Contexts;
using Core.Enums;
using Core.Interfaces;
using Docking;
using Docking.Documents;
using Models;
using Models.Configuration;
using Models.Configuration.App;
using Models.Tables;
using Models.Tables.TradingTables;
using Models.TradingSystem;
using ReactiveUI;
using TradingSystem;
using TradingSystem.Interfaces;
using Braroro.Utils;

internal sealed class FinResultsTableViewModel : BaseTableViewModel,
    IAssetListener,
    IFinancialResultListener,
    IWindowViewModel,
    IRenameViewModel
{
    /// <summary>
    /// Column settings keyed by column name, used only when not a widget; widgets read the shared
    /// per-table dictionary in the config.
    /// </summary>
    private readonly AvaloniaDictionary<string, TableColumnInfo> tableColumnsInfo;
    private bool isRenamingMode;
    private List<DataGridFilterInfo> tableFilters;
    private int tableSortingColumnIndex;
    private ListSortDirectionEnum tableSortingMode;
    private bool isTableFiltered;
    /// <summary>
    /// Guards the row list across bus threads and the UI thread. Dispose releases it, so work
    /// posted earlier checks isDisposed before taking it.
    /// </summary>
    private ReaderWriterLockSlim locker = new();
    /// <summary>
    /// Set to 1 once by Dispose through Interlocked.Exchange; volatile so posted UI-thread
    /// callbacks see the flag.
    /// </summary>
    private volatile int isDisposed;
    private Control? control;
    private bool isHotkeysBlocked;
    private ReactiveCommand<Unit, Unit> renameCommand;
    private AvaloniaList<FinancialResultRecord> collectionItems = new();
    private FinResultsHeaderPanelViewModel panelViewModel;

    /// <summary>
    /// Window variant: the private constructor runs first with isWidget false, then this body gives
    /// the instance its own filter list and column dictionary.
    /// </summary>
    public FinResultsTableViewModel()
        : this(false)
    {
        tableFilters = new List<DataGridFilterInfo>(16);
        tableColumnsInfo = new AvaloniaDictionary<string, TableColumnInfo>();
    }

    /// <summary>
    /// Widget variant, bound at once to the given table control; its state is kept in the shared
    /// config.
    /// </summary>
    public FinResultsTableViewModel(BaseTable tableControl)
        : this(true)
    {
        InitializeTable(tableControl);
    }

    /// <summary>
    /// Subscriptions made here are removed in Dispose; both events lead to a full InitializeData
    /// rebuild.
    /// </summary>
    private FinResultsTableViewModel(bool isWidget)
    {
        IsWidget = isWidget;
        RenameCommand = ReactiveCommand.Create(RenameWindow);
        ProgramCore.Clock.OnNewDayBegun += OnNewDayBegun;
        TradingCore.TradingSystem.OnFinancialResultCleared += OnAssetsCleared;
    }

    public Type WindowType
    {
        get => typeof(FinResultsWindow);
    }

    public Control? OwnerControl
    {
        get => control;
        set => control = value;
    }

    public bool IsHotkeysBlocked
    {
        get => isHotkeysBlocked;
        set => isHotkeysBlocked = value;
    }

    public ReactiveCommand<Unit, Unit> RenameCommand
    {
        get => renameCommand;
        set => renameCommand = value;
    }

    public bool IsRenamingMode
    {
        get => isRenamingMode;
        set
        {
            if (isRenamingMode == value) { return; }

            isRenamingMode = value;
            this.RaisePropertyChanged(nameof(IsRenamingMode));
            // Hotkeys are turned off while renaming so that typed keys do not trigger shortcuts,
            // and turned back on when renaming ends.
            ProgramCore.HotKeysManager.SetState(!value, "FinResults.Renaming");
        }
    }

    public DateFilterType DateFilterType
    {
        get => ProgramCore.ConfigManager.Tables.FinResultsDateFilterType;
        set
        {
            // The filter lives in shared config, so every instance shares it; a change rebuilds
            // the rows with the new date range.
            if (Equals(value, ProgramCore.ConfigManager.Tables.FinResultsDateFilterType)) { return; }

            ProgramCore.ConfigManager.Tables.FinResultsDateFilterType = value;
            InitializeData();
        }
    }

    public bool IsConnectionNameVisible
    {
        get => ColumnsInfo["ConnectionName"].IsVisible;
    }

    public bool IsSymbolTypeTitleVisible
    {
        get => ColumnsInfo["SymbolTypeTitle"].IsVisible;
    }

    public bool IsAssetNameVisible
    {
        get => ColumnsInfo["AssetName"].IsVisible;
    }

    public bool IsFeeVisible
    {
        get => ColumnsInfo["Fee"].IsVisible;
    }

    public bool IsTotalBalanceVisible
    {
        get => ColumnsInfo["TotalBalance"].IsVisible;
    }

    public bool IsAvailableBalanceVisible
    {
        get => ColumnsInfo["AvailableBalance"].IsVisible;
    }

    public bool IsLockedBalanceVisible
    {
        get => ColumnsInfo["LockedBalance"].IsVisible;
    }

    public bool IsFinResVisible
    {
        get => ColumnsInfo["FinRes"].IsVisible;
    }

    public FinResultsHeaderPanelViewModel PanelViewModel
    {
        get => panelViewModel;
        set => panelViewModel = value;
    }

    public override bool IsFiltered
    {
        // The value comes from the same store that the setter writes, so the equality check below
        // compares against the active mode's value.
        get => IsWidget ? TablesWidgetConfig.IsFinResultsTableFiltered : isTableFiltered;
        set
        {
            if (IsFiltered == value) { return; }

            if (IsWidget)
            {
                TablesWidgetConfig.IsFinResultsTableFiltered = value;
            }
            else
            {
                isTableFiltered = value;
            }

            if (TableControl != null)
            {
                TableControl.IsFiltered = value;
            }

            this.RaisePropertyChanged(nameof(IsFiltered));
        }
    }

    public int TableSortingColumnIndex
    {
        get => IsWidget ? TablesWidgetConfig.FinResultsTableSortingColumnIndex : tableSortingColumnIndex;
        set
        {
            if (IsWidget)
            {
                TablesWidgetConfig.FinResultsTableSortingColumnIndex = value;
                return;
            }

            tableSortingColumnIndex = value;
        }
    }

    public ListSortDirectionEnum TableSortingMode
    {
        get => IsWidget ? TablesWidgetConfig.FinResultsTableSortingMode : tableSortingMode;
        set
        {
            if (IsWidget)
            {
                TablesWidgetConfig.FinResultsTableSortingMode = value;
                return;
            }

            tableSortingMode = value;
        }
    }

    public override AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo
    {
        get => IsWidget ? ProgramCore.ConfigManager.Tables.ColumnsInfo[TableType.FinResults] : tableColumnsInfo;
    }

    public override List<DataGridFilterInfo> TableFilters
    {
        get => IsWidget ? TablesWidgetConfig.FinResultsTableFilters : tableFilters;
        set => tableFilters = value;
    }

    internal bool IsWidget { get; init; }

    private AvaloniaList<FinancialResultRecord> Assets
    {
        get => collectionItems;
        set => collectionItems = value;
    }

    public override void SaveToDB(LayoutDBContext context)
    {
        // The index is written in invariant culture and LoadFromDB parses it the same way, so the
        // format does not depend on the machine's locale.
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingColumnIndex)),
            TableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingMode)), TableSortingMode.AsString()));
        context.Add(new DBSettingItem(GetPropertyID(nameof(ColumnsInfo)),
            DBSettingItemBase.ToString(ColumnsInfo.Values.ToList())));
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableFilters)),
            DBSettingItemBase.ToString(TableFilters)));
        // bool.ToString gives "True" or "False", which bool.Parse in LoadFromDB reads back.
        context.Add(new DBSettingItem(GetPropertyID(nameof(IsFiltered)),
            IsFiltered.ToString()));
    }

    public override void LoadFromDB(LayoutDBContext context)
    {
        DBSettingItem? settingItem =
            context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingColumnIndex)));
        // A missing or unparsable entry becomes -1, so no column is sorted.
        TableSortingColumnIndex = settingItem != null && int.TryParse(settingItem.Data, CultureInfo.InvariantCulture,
            out int result)
            ? result
            : -1;

        DBSettingItem? filterSortingModeItem =
            context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingMode)));
        TableSortingMode = filterSortingModeItem != null
            ? filterSortingModeItem.Data.FromString(ListSortDirectionEnum.None)
            : ListSortDirectionEnum.None;

        DBSettingItem? settingsTableFiltersItem =
            context.Find<DBSettingItem>(GetPropertyID(nameof(TableFilters)));
        // With no stored filters the list starts empty, with room for five entries.
        TableFilters = settingsTableFiltersItem == null
            ? new List<DataGridFilterInfo>(5)
            : DataGridFilterInfo.FromListString(settingsTableFiltersItem.Data);

        // legacy settings fix
        if (TableFilters.Count == 7)
        {
            // A seven-entry list gets a neutral Equal filter with no value at index 1, so later
            // entries line up again with the eight columns, where SymbolTypeTitle is column 1.
            TableFilters.Insert(1, new DataGridFilterInfo(null, DataGridColumnNumericFilterType.Equal));
        }

        DBSettingItem? filteredItem = context.Find<DBSettingItem>(GetPropertyID(nameof(IsFiltered)));
        // bool.Parse throws if the stored text is not a boolean; a missing entry means not
        // filtered.
        IsFiltered = filteredItem != null && bool.Parse(filteredItem.Data);

        DBSettingItem? tableConfigItem = context.Find<DBSettingItem>(GetPropertyID(nameof(ColumnsInfo)));
        List<TableColumnInfo> tableConfig = tableConfigItem == null
            ? new List<TableColumnInfo>(16)
            : TableColumnInfo.FromListString(tableConfigItem.Data);

        foreach (TableColumnInfo columnConfig in tableConfig)
        {
            // Stored columns overwrite or add entries by name; columns already present but not
            // stored keep their current settings.
            ColumnsInfo[columnConfig.Name] = columnConfig;
        }

        // если SymbolTypeTitle отсутствует, значит мы загружаем старные настройки
        if (ColumnsInfo.Count == 7)
        {
            // After the merge, seven entries means only SymbolTypeTitle is missing, so it is added
            // back at position 1.
            AttachColumnSettings("SymbolTypeTitle", 1);
        }
        
        if (OwnerControl?.DataContext is TableVisibilityViewModel tableVisibilityViewModel)
        {
            // The visibility panel is built again from the column settings that were just loaded.
            tableVisibilityViewModel.Initialize(this);
        }
    }

    public override void Dispose()
    {
        // Only the first call does the teardown; a second call sees 1 and returns.
        if (Interlocked.Exchange(ref isDisposed, 1) == 1)
        {
            return;
        }

        TradingCore.TradingSystem.OnFinancialResultCleared -= OnAssetsCleared;
        ProgramCore.Clock.OnNewDayBegun -= OnNewDayBegun;
        // This must run before locker.Dispose, because UnlinkRecordsRow takes the write lock.
        UnlinkRecordsRow();
        locker.Dispose();

        base.Dispose();
    }

    public override void CopyFrom(WindowDocument source)
    {
        // Widgets keep their state in shared config, so only a window copies from another window
        // of the same type.
        if (source is not FinResultsTableViewModel table || IsWidget) { return; }

        IsFiltered = table.IsFiltered;
        TableSortingColumnIndex = table.TableSortingColumnIndex;
        TableSortingMode = table.TableSortingMode;
        tableColumnsInfo.Clear();
        foreach (KeyValuePair<string, TableColumnInfo> kvp in table.ColumnsInfo)
        {
            // Each column setting is cloned, so later column changes in one window do not affect
            // the other.
            tableColumnsInfo.Add(kvp.Key, kvp.Value.Clone());
        }

        // A new list is made, but its filter objects are the same ones the source holds.
        tableFilters = table.TableFilters.Select(x => x).ToList();
    }

    public void UnlinkRecordsRow()
    {
        locker.EnterWriteLock();
        try
        {
            foreach (FinancialResultRecord record in Assets)
            {
                // Detaches each record from its grid row so records no longer point to row objects
                // of a grid being torn down.
                record.Row = null;
            }
        }
        finally
        {
            locker.ExitWriteLock();
        }
    }

    internal void ClearFinRes()
    {
        // Clears the results held by every account first, then asks the trading system to clear
        // its own.
        foreach (IExchange exchange in TradingCore.ExchangeStorage)
        {
            foreach (IExchangeUserConnection userConnection in exchange.UserConnections)
            {
                userConnection.Account.ClearFinancialResults();
            }
        }

        TradingCore.TradingSystem.ClearFinancialResult();
    }

    internal void OnLoaded()
    {
        // Filters and sorting can be applied only once a table control exists; without one, just
        // the loaded flag is set.
        IsLoaded = true;

        if (TableControl != null)
        {
            InitializeFilters();
        }
    }

    protected override void InitializeFilters()
    {
        UpdateSorting();
        UpdateFilters(TableFilters, IsFiltered);
        PanelViewModel?.UpdateFilteredState();
        IsInitialized = true;
    }

    protected override void InitializeData()
    {
        // Records are built in a local list first, so the shared list is locked only for a short
        // clear and a later fill.
        List<FinancialResultRecord> assets = new();

        foreach (IExchange exchange in TradingCore.ExchangeStorage)
        {
            foreach (IExchangeUserConnection user in exchange.UserConnections)
            {
                foreach (Asset asset in user.Account.GetAssets())
                {
                    FinancialResultRecord record = new(asset, user.Settings.Title);
                    assets.Add(record);
                }

                foreach (FinancialResult finRes in user.Account.GetFinancialResults())
                {
                    // Only results inside the configured date range count. Each one is added to
                    // the record whose quote asset name, connection ID and asset type match; if no
                    // record matches, the result is dropped. For example, results with fees 0.1
                    // and 0.2 on one asset give a Fee of 0.3.
                    if (DateTimeUtility.IsFiltered(ProgramCore.ConfigManager.Tables.FinResultsDateFilterType,
                            finRes.Date))
                    {
                        FinancialResultRecord? record = assets.Find(item =>
                            string.Equals(item.AssetName, exchange.GetDexQuotesAsset(finRes.Symbol),
                                StringComparison.Ordinal) &&
                            item.ConnectionID == finRes.ConnectionId &&
                            finRes.Symbol.Equal(item.AssetType));

                        if (record != null)
                        {
                            record.Fee += finRes.Fee;
                            record.FinRes += finRes.FinRes;
                        }
                    }
                }
            }
        }

        locker.EnterWriteLock();
        try
        {
            // The rows are cleared at once, but the new ones are added later on the UI thread. If
            // no assets were found, nothing is posted and the table stays empty.
            Assets.Clear();
        }
        finally
        {
            locker.ExitWriteLock();
        }

        if (assets.Count > 0)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The instance may have been disposed before the post ran; returning here keeps
                // the disposed locker from being used.
                if (isDisposed == 1) { return; }

                locker.EnterWriteLock();
                try
                {
                    foreach (FinancialResultRecord item in assets)
                    {
                        Assets.Add(item);
                    }
                }
                finally
                {
                    locker.ExitWriteLock();
                }
            });
        }
    }

    protected override void ProcessMessage(BusMessage message)
    {
        // Only messages sent by an exchange account are handled, and only once a table control is
        // bound.
        if (message?.Sender is not ExchangeAccount || TableControl == null) { return; }

        switch (message.Value)
        {
            case List<Asset> assets:
            {
                // A list of assets is wrapped in a batch load, so the grid is not refreshed once
                // for each asset.
                BeginBatchLoad();
                foreach (Asset item in assets)
                {
                    OnAssetListUpdate(item);
                }

                EndBatchLoad();
                break;
            }
            case FinancialResult finResult:
                OnFinancialResultListUpdate(finResult);
                break;
        }

        if (!IsBatchLoading)
        {
            Refresh();
        }
    }

    protected override void InitializeColumnsSettings()
    {
        // Names of the visibility properties, in the same order as the column positions set below.
        ColumnsVisibilityPropertiesName = new List<string>
            {
                nameof(IsConnectionNameVisible),
                nameof(IsSymbolTypeTitleVisible),
                nameof(IsAssetNameVisible),
                nameof(IsFeeVisible),
                nameof(IsTotalBalanceVisible),
                nameof(IsAvailableBalanceVisible),
                nameof(IsLockedBalanceVisible),
                nameof(IsFinResVisible),
            };

        bool shouldCreate = false;
        // A widget with no shared entry for this table gets one created and filled with default
        // columns. A widget whose entry exists but is empty falls through to the count check.
        if (IsWidget && !ProgramCore.ConfigManager.Tables.ColumnsInfo.ContainsKey(TableType.FinResults))
        {
            ProgramCore.ConfigManager.Tables.ColumnsInfo.Add(TableType.FinResults,
                new AvaloniaDictionary<string, TableColumnInfo>());
            shouldCreate = true;
        }
        else if (ColumnsInfo.Count == 0)
        {
            shouldCreate = true;
        }

        if (shouldCreate)
        {
            // Default layout: eight columns at positions 0 to 7. LoadFromDB checks for
            // SymbolTypeTitle at position 1.
            AttachColumnSettings("ConnectionName", 0);
            AttachColumnSettings("SymbolTypeTitle", 1);
            AttachColumnSettings("AssetName", 2);
            AttachColumnSettings("Fee", 3);
            AttachColumnSettings("TotalBalance", 4);
            AttachColumnSettings("AvailableBalance", 5);
            AttachColumnSettings("LockedBalance", 6);
            AttachColumnSettings("FinRes", 7);
        }

        // when we are trying to load cfg before we load this grid
        if (TableControl != null)
        {
            LoadWidthFromColumnsInfo(ColumnsInfo.Values.ToList(), TableControl.DataGrid);
        }
    }

    private void OnAssetListUpdate(Asset asset)
    {
        FinancialResultRecord? record;
        locker.EnterReadLock();
        try
        {
            // An existing row is matched by asset name (ordinal), asset type and connection ID,
            // the same key used for new rows below.
            record = Assets.FirstOrDefault(item =>
                string.Equals(item.AssetName, asset.Name, StringComparison.Ordinal) &&
                asset.Type == item.AssetType &&
                item.ConnectionID == asset.ConnectionId);
        }
        finally
        {
            locker.ExitReadLock();
        }

        if (record != null)
        {
            record.TotalBalance = asset.TotalBalance;
            record.AvailableBalance = asset.AvailableBalance;
            record.LockedBalance = asset.LockedBalance;
            NeedRefresh = true;
            // A zero total balance removes the row. The removal is posted to the UI thread, while
            // the balance fields were already set on this thread.
            if (record.TotalBalance == 0)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (isDisposed == 1) { return; }

                    locker.EnterWriteLock();
                    try
                    {
                        Assets.Remove(record);
                    }
                    finally
                    {
                        locker.ExitWriteLock();
                    }
                });
            }
        }
        else
        {
            IExchangeUserConnection? userConnection = null;
            foreach (IExchange exchange in TradingCore.ExchangeStorage)
            {
                // Finds the first exchange that has a connection with this ID. Without one there
                // is no title for the row, so the update is ignored.
                IExchangeUserConnection? connection = exchange.UserConnections[asset.ConnectionId];
                if (connection != null)
                {
                    userConnection = connection;
                    break;
                }
            }

            if (userConnection == null) { return; }

            NeedRefresh = true;
            FinancialResultRecord newRecord = new(asset, userConnection.Settings.Title);
            Dispatcher.UIThread.Post(() =>
            {
                if (isDisposed == 1) { return; }

                locker.EnterWriteLock();
                try
                {
                    // The key is checked again under the write lock, because another posted update
                    // may have added the same asset between the read above and this callback. In
                    // that case the balances are copied in and no duplicate row is made.
                    FinancialResultRecord? existing = Assets.FirstOrDefault(item =>
                        string.Equals(item.AssetName, newRecord.AssetName, StringComparison.Ordinal) &&
                        newRecord.AssetType == item.AssetType &&
                        item.ConnectionID == newRecord.ConnectionID);
                    if (existing == null)
                    {
                        Assets.Add(newRecord);
                    }
                    else
                    {
                        existing.TotalBalance = newRecord.TotalBalance;
                        existing.AvailableBalance = newRecord.AvailableBalance;
                        existing.LockedBalance = newRecord.LockedBalance;
                    }
                }
                finally
                {
                    locker.ExitWriteLock();
                }
            });
        }
    }

    private void OnFinancialResultListUpdate(FinancialResult finRes)
    {
        // Results outside the configured date range are ignored here, as they are in
        // InitializeData.
        if (!DateTimeUtility.IsFiltered(ProgramCore.ConfigManager.Tables.FinResultsDateFilterType,
                finRes.Date)) { return; }

        locker.EnterReadLock();
        FinancialResultRecord? record;
        try
        {
            // The exchange is looked up from the symbol so that its quote asset name can be used
            // as the match key, the same key that InitializeData uses.
            IExchange exchange = TradingCore.ExchangeStorage[finRes.Symbol.Exchange];
            record = Assets.FirstOrDefault(item =>
                string.Equals(item.AssetName, exchange.GetDexQuotesAsset(finRes.Symbol), StringComparison.Ordinal) &&
                item.ConnectionID == finRes.ConnectionId &&
                finRes.Symbol.Equal(item.AssetType));
        }
        finally
        {
            locker.ExitReadLock();
        }

        // A result with no matching row is dropped, and there is no later pass that picks it up.
        if (record != null)
        {
            record.Fee += finRes.Fee;
            record.FinRes += finRes.FinRes;
            NeedRefresh = true;
        }
    }

    /// <summary>
    /// At the start of a new day the rows are rebuilt, so date ranges measured from today are
    /// worked out again.
    /// </summary>
    private void OnNewDayBegun(object? _, DateTime __)
    {
        InitializeData();
    }

    /// <summary>
    /// Toggles renaming; the IsRenamingMode setter also turns hotkeys off or back on.
    /// </summary>
    private void RenameWindow() => IsRenamingMode = !IsRenamingMode;

    /// <summary>
    /// After results are cleared, the rebuild reads balances and results again, so the summed fees
    /// and results reset to what the accounts still hold.
    /// </summary>
    private void OnAssetsCleared(object? sender, EventArgs e) => InitializeData();
}

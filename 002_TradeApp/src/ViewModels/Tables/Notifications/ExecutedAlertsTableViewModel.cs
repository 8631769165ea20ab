/*
 * Keeps the rows of a table of executed alerts. The rows start as a copy of
 * ExchangeStorage.ExecutedAlertsHistorySource and then change through AddPriceLevels,
 * RemovePriceLevels, RemovePriceLevelRows and ClearExecutedAlertsTableRecords. AlertsDataSource
 * holds every displayed row, and executedalertsRecords maps each live alert source to its row; one
 * lock guards both, and most changes run through the UI dispatcher. Column layout lives in
 * ColumnsInfo, keyed by record property names, which the Is...Visible properties read and which is
 * saved to and loaded from a LayoutDBContext under window-scoped keys. Sort state moves both ways:
 * SaveTableState copies it out of the owner control, and ApplyLoadedDataToTable pushes it back
 * once the control is attached.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Braroro.Utils;
using TradeApp.Controls;
using TradeApp.Controls.DataGrid;
using TradeApp.Controls.Tables.Notifications.Alerts;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Tables;
using TradeApp.Models.Tables.Notifications;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.Windows.Chart.Drawings;

namespace TradeApp.ViewModels.Tables.Notifications;

internal sealed class ExecutedAlertsTableViewModel : ViewModelBase, ITableViewModel
{
    /// <summary>
    /// Guards both AlertsDataSource and executedalertsRecords; HasRecords and UnlinkRecordsRow also
    /// take it, so a count or walk never overlaps a change made under it.
    /// </summary>
    private readonly Lock _lockExecutedAlertsForceReset = new();
    private readonly ReactiveCommand<ContextMenuWindow, Unit> clearAlertsCommand;
    /// <summary>
    /// Maps a live source (price level or drawing) to its displayed row. Rows added as history
    /// items exist only in AlertsDataSource and have no entry here, and removeLinkToPriceLevelOnly
    /// drops the entry while leaving the row shown.
    /// </summary>
    private readonly Dictionary<IPriceLevel, ExecutedAlertRecord> executedalertsRecords = [];
    private readonly ReactiveCommand<BaseLevelAlertRecord, Unit> createSymbolsGroupCommand;

    private bool isFiltered;
    private bool isTableDataLoaded;

    /// <summary>
    /// -1 means no sort column; LoadFromDB falls back to it and ApplyLoadedDataToTable turns it
    /// into a null LastSortingColumn.
    /// </summary>
    private int tableSortingColumnIndex;

    private ListSortDirectionEnum tableSortingMode;

    private readonly AvaloniaDictionary<string, TableColumnInfo> columnsInfo;
    private readonly List<DataGridFilterInfo> tableFilters;
    private readonly List<string> columnsVisibilityPropertiesName;

    private TableVisibilityViewModel tableVisibilityViewModel;

    private AvaloniaList<ExecutedAlertRecord> alertsDataSource;

    public ExecutedAlertsTableViewModel()
    {
        // Descending until SaveTableState or LoadFromDB replaces it.
        tableSortingMode = ListSortDirectionEnum.Descending;
        columnsInfo = [];
        tableFilters = [];
        clearAlertsCommand = ReactiveCommand.Create<ContextMenuWindow>(ClearAlerts);
        createSymbolsGroupCommand = ReactiveCommand.Create<BaseLevelAlertRecord>(CreateSymbolsGroup);
        // UpdateVisibility takes the first entry that contains the given column name, so order
        // matters: "Alert" would match IsAlertSourceVisible before IsAlertSignalVisible, while
        // "Volume" matches IsVolumeVisible.
        columnsVisibilityPropertiesName =
        [
            nameof(IsDateVisible),
            nameof(IsExchangeVisible),
            nameof(IsSymbolTypeTitleVisible),
            nameof(IsSymbolNameVisible),
            nameof(IsAlertSourceVisible),
            nameof(IsPriceVisible),
            nameof(IsAlertSignalVisible),
            nameof(IsVolumeVisible),
            nameof(IsHasPushVisible),
        ];
        
        // Both helpers carry MemberNotNull, so the compiler treats alertsDataSource and
        // tableVisibilityViewModel as set once the constructor ends.
        InitAlertsDataSource();
        InitializeTableColumnData();
    }

    public ReactiveCommand<ContextMenuWindow, Unit> ClearAlertsCommand => clearAlertsCommand;

    public ReactiveCommand<BaseLevelAlertRecord, Unit> CreateSymbolsGroupCommand => createSymbolsGroupCommand;

    public bool IsFiltered
    {
        get => isFiltered;
        set => isFiltered = value;
    }

    public int TableSortingColumnIndex
    {
        get => tableSortingColumnIndex;
        set => tableSortingColumnIndex = value;
    }

    public ListSortDirectionEnum TableSortingMode
    {
        get => tableSortingMode;
        set => tableSortingMode = value;
    }

    public AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo => columnsInfo;

    public List<DataGridFilterInfo> TableFilters => tableFilters;

    public List<string> ColumnsVisibilityPropertiesName => columnsVisibilityPropertiesName;

    /// <summary>
    /// The list does not announce this value itself; the add and remove methods raise HasRecords
    /// after each change.
    /// </summary>
    public bool HasRecords
    {
        get
        {
            using (this._lockExecutedAlertsForceReset.EnterScope())
            {
                return AlertsDataSource.Count > 0;
            }
        }
    }

    public TableVisibilityViewModel TableVisibilityViewModel
    {
        get => tableVisibilityViewModel;
        set => tableVisibilityViewModel = value;
    }

    /// <summary>
    /// Each lookup throws if its key is missing; InitializeTableColumnData adds all nine keys
    /// during construction.
    /// </summary>
    public bool IsDateVisible => ColumnsInfo["Date"].IsVisible;

    public bool IsExchangeVisible => ColumnsInfo["Exchange"].IsVisible;

    public bool IsSymbolTypeTitleVisible => ColumnsInfo["SymbolTypeTitle"].IsVisible;

    public bool IsSymbolNameVisible => ColumnsInfo["SymbolName"].IsVisible;

    public bool IsAlertSourceVisible => ColumnsInfo["AlertSource"].IsVisible;

    public bool IsAlertSignalVisible => ColumnsInfo["AlertSignal"].IsVisible;

    public bool IsPriceVisible => ColumnsInfo["Price"].IsVisible;

    public bool IsVolumeVisible => ColumnsInfo["Volume"].IsVisible;

    public bool IsHasPushVisible => ColumnsInfo["HasPush"].IsVisible;

    internal ExecutedAlertsTable? OwnerControl { get; set; }

    private AvaloniaList<ExecutedAlertRecord> AlertsDataSource
    {
        get => alertsDataSource;
        set => alertsDataSource = value;
    }

    /// <summary>
    /// Opens a tab for the record's symbol group in the active docking window, and does nothing
    /// when no window is active.
    /// </summary>
    public static void CreateSymbolsGroup(BaseLevelAlertRecord record)
    {
        MainWindowViewModel? activeWindow = ProgramCore.DockingManager.ActiveWindow;

        if (activeWindow is null)
        {
            return;
        }

        ProgramCore.DockingManager.OpenGroupTab(activeWindow, record.Symbol.GroupName, false);
    }

    /// <summary>
    /// Invoke makes callers wait until the rows are gone. The rows are snapshotted under the lock,
    /// and the lock is released before ClearExecutedAlertsTableRecords takes it again itself.
    /// </summary>
    public void ClearAlerts(ContextMenuWindow? window = null)
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            List<ExecutedAlertRecord> records;

            using (this._lockExecutedAlertsForceReset.EnterScope())
            {
                records = [.. AlertsDataSource];
            }

            this.ClearExecutedAlertsTableRecords(records);
            window?.CloseContextMenu();
        });
    }

    public void UpdateVisibility(string columnName)
    {
        string? name = ColumnsVisibilityPropertiesName.Find(item => item.Contains(columnName, StringComparison.Ordinal));

        if (name is not null)
        {
            RaisePropertyChanged(name);
        }
    }

    /// <summary>
    /// Does not touch AlertsDataSource directly. A tracked source still on its symbol is taken off
    /// the symbol; a tracked source no longer on it loses its map entry and the row ID is reported
    /// as removed history; any other row is only reported.
    /// </summary>
    public void RemovePriceLevelRow(object tableRow)
    {
        if (tableRow is not ExecutedAlertRecord record)
        {
            return;
        }

        // Remove price level from the Symbol
        if (record.Source is not null && record.Symbol is not null && this.executedalertsRecords.ContainsKey(record.Source))
        {
            if (IsOnSymbol(record.Symbol, record.Source))
            {
                RemovePriceLevel(record.Symbol, record.Source);
            }
            else
            {
                // Same Lock as the EnterScope calls, taken through the lock statement.
                lock (this._lockExecutedAlertsForceReset)
                {
                    this.executedalertsRecords.Remove(record.Source);
                }
                ExchangeStorage.RaiseHistoryExecutedPriceLevelsRemoved([record.ID]);
            }
        }
        else
        {
            ExchangeStorage.RaiseHistoryExecutedPriceLevelsRemoved([record.ID]);
        }
    }

    /// <summary>
    /// Clears each record's Row link under the lock.
    /// </summary>
    public void UnlinkRecordsRow()
    {
        using (this._lockExecutedAlertsForceReset.EnterScope())
        {
            foreach (ExecutedAlertRecord item in AlertsDataSource)
            {
                item.Row = null;
            }
        }
    }

    /// <summary>
    /// SaveTableState runs first so the stored sort matches the control. Keys follow
    /// GetSettingName, e.g. window "W1" gives
    /// "ExecutedAlertsTableViewModel.W1.Executed.TableSortingMode".
    /// </summary>
    internal void SaveToDB(LayoutDBContext context, string windowID)
    {
        SaveTableState();
        context.Add(new DBSettingItem(GetSettingName(windowID, "TableSortingColumnIndex"), TableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(GetSettingName(windowID, "TableSortingMode"), TableSortingMode.AsString()));
        context.Add(new DBSettingItem(GetSettingName(windowID, "ColumnsInfo"), DBSettingItemBase.ToString(ColumnsInfo.Values.ToList())));
    }

    internal void LoadFromDB(LayoutDBContext context, string windowID)
    {
        DBSettingItem? settingTableSortingColumnIndex = context.Find<DBSettingItem>(GetSettingName(windowID, "TableSortingColumnIndex"));

        // A missing or unparsable setting yields -1, the no-sort value.
        TableSortingColumnIndex =
            settingTableSortingColumnIndex is not null && int.TryParse(settingTableSortingColumnIndex.Data, CultureInfo.InvariantCulture, out int index) ? index : -1;

        DBSettingItem? settingTableSortingMode = context.Find<DBSettingItem>(GetSettingName(windowID, "TableSortingMode"));

        TableSortingMode = settingTableSortingMode is null ? ListSortDirectionEnum.None : settingTableSortingMode.Data.FromString(ListSortDirectionEnum.None);

        DBSettingItem? settingColumnsInfo = context.Find<DBSettingItem>(GetSettingName(windowID, "ColumnsInfo"));

        // With no stored setting the list is empty: the loop adds nothing, the check for five
        // fails, and the check for fewer than eight calls SetColumnInfo, whose TryAdd leaves the
        // existing default entries unchanged.
        List<TableColumnInfo> columnsInfoData = settingColumnsInfo is null ? new List<TableColumnInfo>(5) : TableColumnInfo.FromListString(settingColumnsInfo.Data);

        foreach (TableColumnInfo item in columnsInfoData)
        {
            // Stored entries replace the constructor defaults by name, and unknown names are added
            // as new keys.
            ColumnsInfo[item.Name] = item;
        }

        // add SymbolTypeTitle column if needed
        if (columnsInfoData.Count == 5)
        {
            SetColumnInfo(nameof(ExecutedAlertRecord.SymbolTypeTitle), 2);
        }

        // add Alert Signal and Volume columns if needed
        if (columnsInfoData.Count < 8)
        {
            SetColumnInfo(nameof(ExecutedAlertRecord.AlertSignal), 6);
            SetColumnInfo(nameof(ExecutedAlertRecord.Volume), 7);
        }

        // Reinitializes visibility with the column info just loaded.
        TableVisibilityViewModel.Initialize(this);
    }

    internal void SaveTableState(ExecutedAlertsTable? table = null)
    {
        table ??= OwnerControl;

        if (table is null)
        {
            return;
        }

        // IndexOf gives -1 when the column is not in the grid, matching the no-sort convention.
        TableSortingColumnIndex = table.LastSortingColumn is null ? -1 : table.DataGrid.Columns.IndexOf(table.LastSortingColumn);
        TableSortingMode = table.CurrentSortDirection;
    }

    internal void OnLoaded() => OwnerControl?.RestoreSorting();

    /// <summary>
    /// The flag lets ApplyLoadedDataToTable run; it clears the flag, so stored sort and visibility
    /// are applied once per attach.
    /// </summary>
    internal void OnAttachedToVisualTree()
    {
        isTableDataLoaded = true;
        BaseTableViewModel.LoadWidthFromColumnsInfo(ColumnsInfo.Values.ToList(), OwnerControl?.DataGrid);
        ApplyLoadedDataToTable();
    }

    internal void Activate()
    {
        // Post returns without waiting; the IsNew marks are cleared later on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            using (this._lockExecutedAlertsForceReset.EnterScope())
            {
                foreach (ExecutedAlertRecord item in this.AlertsDataSource)
                {
                    item.IsNew = false;
                }
            }
        });
    }

    internal void AddPriceLevel(ExecutedAlertRecord record, bool isHistoryItem = false) => AddPriceLevels([record], isHistoryItem);

    /// <summary>
    /// Records are skipped when their Source is already mapped. History items are shown but never
    /// mapped, so this check does not see them on later calls. Each accepted record is copied into
    /// a new ExecutedAlertRecord rather than added as the caller's instance.
    /// </summary>
    internal void AddPriceLevels(List<ExecutedAlertRecord> records, bool isHistoryItems = false)
    {
        if (records.Count == 0)
        {
            return;
        }

        Dispatcher.UIThread.Invoke(() =>
        {
            using (this._lockExecutedAlertsForceReset.EnterScope())
            {
                foreach (ExecutedAlertRecord item in records)
                {
                    if (!this.executedalertsRecords.ContainsKey(item.Source))
                    {
                        ExecutedAlertRecord newRecord = new(item.Symbol, item.Source, item.ID)
                        {
                            IsNew = item.IsNew,
                            AlertSignal = item.AlertSignal,
                            Volume = item.Volume,
                            VolumeType = item.VolumeType,
                            HasPush = item.HasPush
                        };
                        // Volume text is computed once, on insertion.
                        newRecord.FormattedVolume = FormatVolume(newRecord);

                        this.AlertsDataSource.Add(newRecord);

                        if (!isHistoryItems)
                        {
                            this.executedalertsRecords.Add(item.Source, newRecord);
                        }
                    }
                }
            }

            // Raised after the lock is released, still on the UI thread.
            this.RaisePropertyChanged(nameof(HasRecords));
        });
    }

    internal void EditPriceLevel(Symbol symbol, PriceLevel level)
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            using (this._lockExecutedAlertsForceReset.EnterScope())
            {
                // The indexer throws KeyNotFoundException for an unmapped level, such as one only
                // shown as history.
                ExecutedAlertRecord record = this.executedalertsRecords[level];
                record.Price = level.Price;
                record.Date = BaseLevelAlertRecord.GetDisplayDate(level);
            }
        });
    }

    internal void RemovePriceLevel(Symbol symbol, IPriceLevel level, bool removeLinkToPriceLevelOnly) => RemovePriceLevels([new Tuple<Symbol, IPriceLevel>(symbol, level)], removeLinkToPriceLevelOnly);

    internal void RemovePriceLevels(Symbol symbol, IEnumerable<IPriceLevel> levels, bool removeLinkToPriceLevelOnly) => RemovePriceLevels([.. levels.Select(x => new Tuple<Symbol, IPriceLevel>(symbol, x))], removeLinkToPriceLevelOnly);

    /// <summary>
    /// Levels with no map entry are ignored. When removeLinkToPriceLevelOnly is true only the map
    /// entry goes and the row stays visible.
    /// </summary>
    internal void RemovePriceLevels(List<Tuple<Symbol, IPriceLevel>> levels, bool removeLinkToPriceLevelOnly)
    {
        if (levels.Count == 0)
        {
            return;
        }

        Dispatcher.UIThread.Invoke(() =>
        {
            using (this._lockExecutedAlertsForceReset.EnterScope())
            {
                foreach (Tuple<Symbol, IPriceLevel> value in levels)
                {
                    if (this.executedalertsRecords.ContainsKey(value.Item2))
                    {
                        ExecutedAlertRecord foundRecord = this.executedalertsRecords[value.Item2];
                        this.executedalertsRecords.Remove(value.Item2);

                        if (!removeLinkToPriceLevelOnly)
                        {
                            this.AlertsDataSource.Remove(foundRecord);
                        }
                    }
                }
            }

            RaisePropertyChanged(nameof(HasRecords));
        });
    }

    internal void RemovePriceLevelRows(IEnumerable<Guid> rowIdentifiers)
    {
        // The caller's sequence is read into a set before posting, so it is consumed
        // synchronously; the removal itself runs later.
        HashSet<Guid> set = rowIdentifiers.ToHashSet();

        Dispatcher.UIThread.Post(() =>
        {
            using (this._lockExecutedAlertsForceReset.EnterScope())
            {
                // Unlike ClearExecutedAlertsTableRecords, this removes matching rows and their map
                // entries without reporting history removal or touching symbols.
                List<ExecutedAlertRecord> recordsFound = [.. this.AlertsDataSource.Where(x => set.Contains(x.ID))];

                if (recordsFound.Count > 0)
                {
                    foreach (ExecutedAlertRecord rec in recordsFound)
                    {
                        if (rec.Source is not null)
                        {
                            this.executedalertsRecords.Remove(rec.Source);
                        }
                    }

                    this.AlertsDataSource.RemoveAll(recordsFound);
                }
            }

            this.RaisePropertyChanged(nameof(HasRecords));
        });
    }

    internal void InitControl(ExecutedAlertsTable ownerControl) => OwnerControl = ownerControl;

    /// <summary>
    /// Works on the grid's current selection and removes it through the same path as ClearAlerts.
    /// </summary>
    internal void RemoveSelected()
    {
        DataGrid? dataGrid = OwnerControl?.DataGrid;
        if (dataGrid is null)
        {
            return;
        }

        List<ExecutedAlertRecord> records = [.. DataGridExtension.GetSelectedRecords<ExecutedAlertRecord>(dataGrid)];

        if (records is null || records.Count == 0)
        {
            return;
        }


        RemoveRecords(records);
    }

    /// <summary>
    /// A source counts as on the symbol when it is a PriceLevel found in symbol.PriceLevels or a
    /// DrawingObject found in symbol.Drawings, compared with ==.
    /// </summary>
    private static bool IsOnSymbol(Symbol symbol, IPriceLevel level)
    {
        bool isPriceLevelSource = level is PriceLevel priceLevel && symbol.PriceLevels.Any(x => x == priceLevel);
        bool isDrawingSource = level is DrawingObject drawing && symbol.Drawings.Any(x => x == drawing);

        return isPriceLevelSource || isDrawingSource;
    }

    /// <summary>
    /// Any other source type, or one no longer on the symbol, is left alone.
    /// </summary>
    private static void RemovePriceLevel(Symbol symbol, IPriceLevel source)
    {
        if (source is null || !IsOnSymbol(symbol, source))
        {
            return;
        }

        if (source is PriceLevel pLevel)
        {
            symbol.PriceLevels.Remove([pLevel]);
            return;
        }

        if (source is not DrawingObject draw)
        {
            return;
        }

        symbol.Drawings.Remove(draw);
    }

    /// <summary>
    /// Null volume gives null, and a record without a symbol gets plain invariant text. USD volumes
    /// are rounded to whole dollars away from zero, e.g. 1234.5 becomes "$ 1235" when
    /// MinimizeVolume is off. Other volumes are converted with GetLongQuantity and formatted with
    /// the symbol's step size and its DOM settings.
    /// </summary>
    private static string? FormatVolume(ExecutedAlertRecord record)
    {
        if (record.Volume is null)
        {
            return null;
        }

        if (record.Symbol is null)
        {
            return record.Volume.Value.ToString(NumericUtility.InvariantCultureInfo);
        }

        DOMUserConfig dOMUserConfig = DOMUserConfig.GetSettings(record.Symbol);

        if (record.VolumeType == NotificationVolumeType.USD)
        {
            decimal volume = Math.Round(record.Volume.Value, MidpointRounding.AwayFromZero);
            string strVolume = dOMUserConfig.GeneralConfig.MinimizeVolume
                ? TextUtility.ValueToText(volume, "0")
                : volume.ToString("0", NumericUtility.InvariantCultureInfo);
            return "$ " + strVolume;
        }

        return TextUtility.ValueToText(
            record.Symbol.GetLongQuantity(record.Volume.Value),
            record.Symbol.StepSizeCount,
            dOMUserConfig.GeneralConfig.MinimizeVolume,
            dOMUserConfig.GeneralConfig.Accuracy);
    }

    private string GetSettingName(string windowID, string settingName) => $"{GetType().Name}.{windowID}.Executed.{settingName}";

    /// <summary>
    /// TryAdd keeps any existing entry for the name.
    /// </summary>
    private void SetColumnInfo(string name, byte index) => ColumnsInfo.TryAdd(name, new TableColumnInfo(name, index));

    private void RemoveRecords(IEnumerable<ExecutedAlertRecord> records) => ClearExecutedAlertsTableRecords(records);

    /// <summary>
    /// Only records actually removed from AlertsDataSource count. A record's source is taken off
    /// its symbol only if it had a map entry and a symbol, so history rows are just reported.
    /// Symbol changes run after the lock is released.
    /// </summary>
    private void ClearExecutedAlertsTableRecords(IEnumerable<ExecutedAlertRecord> records)
    {
        List<ExecutedAlertRecord> fullExecAlerts = [.. records];

        if (fullExecAlerts.Count == 0)
        {
            return;
        }

        List<Guid> historyItemIdentifiers = new(fullExecAlerts.Count);
        List<Tuple<Symbol, IPriceLevel>> removedLevels = [];

        using (this._lockExecutedAlertsForceReset.EnterScope())
        {
            foreach (ExecutedAlertRecord record in fullExecAlerts)
            {
                if (AlertsDataSource.Remove(record))
                {
                    if (record.Source is not null
                        && this.executedalertsRecords.Remove(record.Source)
                        && record.Symbol is not null)
                    {
                        removedLevels.Add(new Tuple<Symbol, IPriceLevel>(record.Symbol, record.Source));
                    }

                    historyItemIdentifiers.Add(record.ID);
                }
            }
        }

        // Remove from a Symbol if needed
        foreach (IGrouping<Symbol, Tuple<Symbol, IPriceLevel>> grouped in removedLevels.GroupBy(x => x.Item1))
        {
            foreach (Tuple<Symbol, IPriceLevel> item in grouped)
            {
                RemovePriceLevel(grouped.Key, item.Item2);
            }
        }

        // Every removed ID goes out in one event.
        if (historyItemIdentifiers.Count > 0)
        {
            ExchangeStorage.RaiseHistoryExecutedPriceLevelsRemoved(historyItemIdentifiers);
        }

        RaisePropertyChanged(nameof(HasRecords));
    }

    [MemberNotNull(nameof(alertsDataSource))]
    private void InitAlertsDataSource()
    {
        using (this._lockExecutedAlertsForceReset.EnterScope())
        {
            // The list is new, but it holds the same record objects as the history source, so
            // setting FormattedVolume changes those shared records too.
            AlertsDataSource = [.. ExchangeStorage.ExecutedAlertsHistorySource];

            foreach (ExecutedAlertRecord item in AlertsDataSource)
            {
                item.FormattedVolume = FormatVolume(item);
            }
        }
    }

    [MemberNotNull(nameof(tableVisibilityViewModel))]
    private void InitializeTableColumnData()
    {
        SetColumnInfo(nameof(ExecutedAlertRecord.Date), 0);
        SetColumnInfo(nameof(ExecutedAlertRecord.Exchange), 1);
        SetColumnInfo(nameof(ExecutedAlertRecord.SymbolTypeTitle), 2);
        SetColumnInfo(nameof(ExecutedAlertRecord.SymbolName), 3);
        SetColumnInfo(nameof(ExecutedAlertRecord.AlertSource), 4);
        SetColumnInfo(nameof(ExecutedAlertRecord.Price), 5);
        SetColumnInfo(nameof(ExecutedAlertRecord.AlertSignal), 6);
        SetColumnInfo(nameof(ExecutedAlertRecord.Volume), 7);

        // HasPush uses the longer TableColumnInfo constructor with index 8, added through TryAdd
        // directly.
        columnsInfo.TryAdd(nameof(ExecutedAlertRecord.HasPush), new TableColumnInfo(nameof(ExecutedAlertRecord.HasPush), "SignalPushColumn", true, -1.0, 8));

        tableVisibilityViewModel = new TableVisibilityViewModel();
        tableVisibilityViewModel.Initialize(this);
    }

    private void ApplyLoadedDataToTable()
    {
        if (!isTableDataLoaded || OwnerControl is null)
        {
            return;
        }

        isTableDataLoaded = false;
        // Columns[index] throws if the stored index is beyond the grid's column count.
        OwnerControl.LastSortingColumn = TableSortingColumnIndex == -1 ? null : OwnerControl.DataGrid.Columns[TableSortingColumnIndex];
        OwnerControl.CurrentSortDirection = TableSortingMode;
        OnColumnsVisibilityPropertiesNameChanged();
        OwnerControl.Refresh();
    }

    /// <summary>
    /// Raises a change for every visibility property so bindings reread ColumnsInfo.
    /// </summary>
    private void OnColumnsVisibilityPropertiesNameChanged()
    {
        foreach (string propertyChanged in columnsVisibilityPropertiesName)
        {
            RaisePropertyChanged(propertyChanged);
        }
    }
}

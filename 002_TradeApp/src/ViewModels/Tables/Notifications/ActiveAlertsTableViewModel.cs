/*
 * Keeps a grid of active alerts in step with symbols' price levels and drawings. Callers add, edit
 * and remove levels through batched methods that run on the Avalonia UI thread. Each shown level
 * is tracked both in the bound list and in a level-to-record map, so it is listed at most once.
 * Removing rows through the table (clear all, delete selected) first drops the records, then
 * deletes the matching price levels and drawings from their symbols. Sort column, sort direction
 * and column info are saved per window to the layout database, and OnAttachedToVisualTree arms a
 * one-shot restore of that state. A HasPush change on a record triggers a deferred table refresh,
 * and DisablePushAsync turns a pushed level into a Signal while ignoring duplicate requests
 * already in progress.
 */
using TradeApp.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using Braroro.Utils;
using Braroro.Enums;
using TradeApp.Controls;
using TradeApp.Controls.DataGrid;
using TradeApp.Controls.Tables.Notifications.Alerts;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Tables;
using TradeApp.Models.Tables.Notifications;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.ViewModels.Controls.DOM;
using System.Globalization;

namespace TradeApp.ViewModels.Tables.Notifications
{
	/// <summary>
	/// Представляет модель представления таблицы списка активных уведомлений.
	/// </summary>
	internal sealed class ActiveAlertsTableViewModel : ViewModelBase, ITableViewModel, IDisposable
	{
		/// <summary>
		/// Список ID уровней, для которых выполняется асинхронное отключение пуша.
		/// </summary>
		private readonly HashSet<System.Guid>
            _inFlightPushDisableIDs;

        /// <summary>
        /// Признак загрузки состояния таблицы.
        /// </summary>
        private bool
            IsTableStateLoading;

		#region Commands

		/// <summary>
		/// Команда очистки списка.
		/// </summary>
		private readonly ReactiveCommand<ContextMenuWindow, Unit>
            clearAlertsReactiveCommand;

        /// <summary>
        /// Backs CreateSymbolsGroupCommand; the command parameter is the record whose symbol group
        /// tab is opened.
        /// </summary>
        private readonly ReactiveCommand<BaseLevelAlertRecord, Unit>
            createGroupReactiveCommand;

        #endregion

        #region Fields

        private bool
            isFiltered;
		/// <summary>
		/// Index into the grid's column collection of the sorted column; -1 means no sort column,
		/// which RestoreTableState turns into a null LastSortingColumn.
		/// </summary>
		private int
            tableSortingColumnIndex;
		/// <summary>
		/// Starts as Descending from the constructor, but LoadFromDB sets it to None when no saved
		/// value exists.
		/// </summary>
		private ListSortDirectionEnum
            tableSortingMode;
		/// <summary>
		/// Keyed by column name; the Is...Visible properties index it directly, so the six keys
		/// added in InitColumnsInfo must stay present.
		/// </summary>
		private readonly AvaloniaDictionary<string, TableColumnInfo>
            columnsInfo;
		/// <summary>
		/// Names of the Is...Visible properties; RefreshColumnVisibilityBindings raises all of them
		/// and UpdateVisibility picks one by substring.
		/// </summary>
		private readonly List<string>
            columnsInfoPropertiesName;
		private readonly List<DataGridFilterInfo>
            tableFilters;
		private TableVisibilityViewModel
            visibilityViewModel;
		/// <summary>
		/// Null until InitControl runs; every method here that touches the grid checks it or uses
		/// null-conditional access.
		/// </summary>
		private ActiveAlertsTable
            ownerControl;
		/// <summary>
		/// Every change to this list's contents in this class happens inside
		/// Dispatcher.UIThread.Invoke.
		/// </summary>
		private AvaloniaList<ActiveAlertRecord>
            dataSource;
		/// <summary>
		/// Maps each shown level to its record, so a level is added once and can be found again on
		/// edit or removal; AddPriceLevels, EditPriceLevel and RemovePriceLevels keep it in step
		/// with AlertsDataSource.
		/// </summary>
		private readonly Dictionary<IPriceLevel, ActiveAlertRecord>
            collectionsRowsMap;

        #endregion

        #region Constructors

        /// <summary>
        /// Инициализирует новый экземпляр <see cref="ActiveAlertsTableViewModel"/>.
        /// </summary>
        public ActiveAlertsTableViewModel()
            : base()
        {
            // Default direction before any saved state is loaded.
            tableSortingMode = ListSortDirectionEnum.Descending;
            columnsInfo = new AvaloniaDictionary<string, TableColumnInfo>();
            tableFilters = [];
            collectionsRowsMap = [];
            _inFlightPushDisableIDs = [];
            // ClearAlerts takes the context menu window so the menu can be closed after clearing.
            clearAlertsReactiveCommand = ReactiveCommand.Create<ContextMenuWindow>(ClearAlerts);
            createGroupReactiveCommand = ReactiveCommand.Create<BaseLevelAlertRecord>(CreateSymbolsGroup);
            // Assigned before InitColumnsInfo, which creates the visibility view model and
            // initializes it with this instance.
            columnsInfoPropertiesName = [nameof(IsDateVisible), nameof(IsExchangeVisible), nameof(IsSymbolTypeTitleVisible), nameof(IsSymbolNameVisible), nameof(IsAlertSourceVisible), nameof(IsPriceVisible)];
            // Creates the empty bound list before anything can read HasRecords or add rows.
            InitDataSource();
            InitColumnsInfo();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Возвращает общие настройки приложения.
        /// </summary>
        public GeneralConfig General
        {
            get
            {
                // Read on each access rather than cached, so DisablePushAsync checks the current
                // IsLevelPushEnabled value.
                return ProgramCore.ConfigManager.General;
            }
        }
        /// <summary>
        /// Возвращает команду очистки списка.
        /// </summary>
        public ReactiveCommand<ContextMenuWindow, Unit> ClearAlertsCommand
        {
            get
            {
                return this.clearAlertsReactiveCommand;
            }
        }

        /// <summary>
        /// Exposes the command that opens the group tab of a record's symbol.
        /// </summary>
        public ReactiveCommand<BaseLevelAlertRecord, Unit> CreateSymbolsGroupCommand
        {
            get
            {
                return this.createGroupReactiveCommand;
            }
        }

        /// <summary>
        /// Возвращает или устанавливает признак наложения фильтра на список
        /// </summary>
        public bool IsFiltered
        {
            get
            {
                return this.isFiltered;
            }
            set
            {
                this.isFiltered = value;
            }
        }

        /// <summary>
        /// Возвращает или устанавливает идентификатор колонки сортировки списка.
        /// </summary>
        public int TableSortingColumnIndex
        {
            get
            {
                return this.tableSortingColumnIndex;
            }
            set
            {
                this.tableSortingColumnIndex = value;
            }
        }

        /// <summary>
        /// Возвращает или устанавливает направление сортировки списка.
        /// </summary>
        public ListSortDirectionEnum TableSortingMode
        {
            get
            {
                return this.tableSortingMode;
            }
            set
            {
                this.tableSortingMode = value;
            }
        }

        /// <summary>
        /// Возвращает информацию колонок списка.
        /// </summary>
        public AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo
        {
            get
            {
                return this.columnsInfo;
            }
        }

        /// <summary>
        /// Возвращает список свойств, которые обновляются при изменении видимости колонок списка.
        /// </summary>
        public List<string> ColumnsVisibilityPropertiesName
        {
            get
            {
                return this.columnsInfoPropertiesName;
            }
        }

        /// <summary>
        /// Возвращает фильтры списка.
        /// </summary>
        public List<DataGridFilterInfo> TableFilters
        {
            get
            {
                return this.tableFilters;
            }
        }

        /// <summary>
        /// Возвращает признак наличия записей в списке.
        /// </summary>
        public bool HasRecords
        {
            get
            {
                // Invoke runs the read synchronously on the UI thread, so callers on other threads
                // still get the bound list's count.
                return Dispatcher.UIThread.Invoke(() => this.dataSource.Count > 0);
            }
        }

        /// <summary>
        /// Возвращает или устанавливает VM видимости колонок списка.
        /// </summary>
        public TableVisibilityViewModel TableVisibilityViewModel
        {
            get
            {
                return this.visibilityViewModel;
            }
            set
            {
                this.visibilityViewModel = value;
            }
        }

        /// <summary>
        /// Возвращает признак видимости колонки Date.
        /// </summary>
        public bool IsDateVisible
        {
            get
            {
                // Direct key lookup; the key is added in the constructor, so this succeeds as long
                // as ColumnsInfo keeps it.
                return this.columnsInfo["Date"].IsVisible;
            }
        }

        /// <summary>
        /// Возвращает признак видимости колонки Exchange.
        /// </summary>
        public bool IsExchangeVisible
        {
            get
            {
                return this.columnsInfo["Exchange"].IsVisible;
            }
        }

        /// <summary>
        /// Возвращает признак видимости колонки SymbolTypeTitle.
        /// </summary>
        public bool IsSymbolTypeTitleVisible
        {
            get
            {
                return this.columnsInfo["SymbolTypeTitle"].IsVisible;
            }
        }

        /// <summary>
        /// Возвращает признак видимости колонки SymbolName.
        /// </summary>
        public bool IsSymbolNameVisible
        {
            get
            {
                return this.columnsInfo["SymbolName"].IsVisible;
            }
        }

        /// <summary>
        /// Возвращает признак видимости колонки AlertSource.
        /// </summary>
        public bool IsAlertSourceVisible
        {
            get
            {
                return this.columnsInfo["AlertSource"].IsVisible;
            }
        }

        /// <summary>
        /// Возвращает признак видимости колонки Price.
        /// </summary>
        public bool IsPriceVisible
        {
            get
            {
                return this.columnsInfo["Price"].IsVisible;
            }
        }

        /// <summary>
        /// Возвращает или устанавливает таблицу служащую владельцем.
        /// </summary>
        internal ActiveAlertsTable OwnerControl
        {
            get
            {
                return this.ownerControl;
            }
            set
            {
                this.ownerControl = value;
            }
        }
        /// <summary>
        /// Возвращает или устанавливает список записей.
        /// </summary>
        private AvaloniaList<ActiveAlertRecord> AlertsDataSource
        {
            get
            {
                return this.dataSource;
            }
            set
            {
                this.dataSource = value;
            }
        }

        #endregion

        #region Public/internal service methods

        /// <summary>
        /// Очищает список.
        /// </summary>
        public void ClearAlerts(ContextMenuWindow? window = null)
        {
            // Runs on the UI thread because RemoveRows changes the bound list.
            Dispatcher.UIThread.Invoke(() =>
            {
                // A snapshot copy is passed because RemoveRows removes these records from
                // AlertsDataSource through RemovePriceLevels, which would change a live list
                // mid-iteration.
                RemoveRows([.. AlertsDataSource]);
                RaisePropertyChanged(nameof(HasRecords));
                // The menu closes after removal; a direct call with no window skips this.
                window?.CloseContextMenu();
            });
        }

        /// <summary>
        /// Deletes the level or drawing only from its symbol; the table row itself is not touched
        /// here. Rows that are not BaseLevelAlertRecord, or lack a symbol or a source, are ignored.
        /// </summary>
        public static void RemovePriceLevelRow(object? tableRow)
        {
            if (tableRow is not BaseLevelAlertRecord record)
            {
                return;
            }
            if (record.Symbol == null)
            {
                return;
            }
            if (record.Source == null)
            {
                return;
            }
            RemovePriceLevelSource(record.Symbol, record.Source);
        }

        public static void CreateSymbolsGroup(BaseLevelAlertRecord record)
        {
            // With no active main window there is nowhere to open the tab, so nothing happens.
            MainWindowViewModel? windowVM = ProgramCore.DockingManager.ActiveWindow;
            if (windowVM == null)
            {
                return;
            }
            ProgramCore.DockingManager.OpenGroupTab(windowVM, record.Symbol.GroupName);
        }

        /// <summary>
        /// Обновляет видимость колонки.
        /// </summary>
        /// <param name="columnName">Наименование колонки.</param>
        public void UpdateVisibility(string columnName)
        {
            // Ordinal substring match, first hit wins: "Price" finds "IsPriceVisible" and
            // "SymbolName" finds "IsSymbolNameVisible"; a name matching nothing raises no
            // notification.
            string? propertyName = this.columnsInfoPropertiesName.Find(item =>
                item.Contains(columnName, StringComparison.Ordinal));
            if (propertyName != null)
            {
                RaisePropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// Разрывает связь записей со строкой.
        /// </summary>
        public void UnlinkRecordsRow()
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                // Drops each record's reference to its grid row; the records themselves stay in
                // the list.
                foreach (ActiveAlertRecord record in dataSource)
                {
                    record.Row = null;
                }
            });
        }

        /// <summary>
        /// Освобождает ресурсы.
        /// </summary>
        public void Dispose()
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                // Iterates the map's records; the handler is detached before disposal so changes
                // raised while a record is disposed no longer reach OnRecordPropertyChanged.
                foreach (ActiveAlertRecord record in collectionsRowsMap.Values)
                {
                    record.PropertyChanged -= OnRecordPropertyChanged;
                    record.Dispose();
                }
            });
        }

        /// <summary>
        /// Сохраняет состояние таблицы в БД.
        /// </summary>
        /// <param name="context">Контекст БД.</param>
        internal void SaveToDB(LayoutDBContext context, string windowID)
        {
            // Copies the grid's current sort column and direction into the properties first, so
            // the values written below reflect the grid rather than the last load.
            SaveTableState();
            // Invariant culture keeps the stored index locale-independent and matches the parse in
            // LoadFromDB.
            context.Add(new DBSettingItem(GetPropertyNameForDBSettings(windowID, nameof(TableSortingColumnIndex)), TableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)));
            context.Add(new DBSettingItem(GetPropertyNameForDBSettings(windowID, nameof(TableSortingMode)), TableSortingMode.AsString()));
            // The column info values are copied to a list and serialized into a single setting
            // item.
            context.Add(new DBSettingItem(GetPropertyNameForDBSettings(windowID, nameof(ColumnsInfo)), DBSettingItem.ToString([.. ColumnsInfo.Values])));
        }

        /// <summary>
        /// Загружает состояние таблицы из БД.
        /// </summary>
        /// <param name="context">Контекст БД.</param>
        /// <param name="windowID">ID окна.</param>
        internal void LoadFromDB(LayoutDBContext context, string windowID)
        {
            DBSettingItem? item = context.Find<DBSettingItem>(GetPropertyNameForDBSettings(windowID, nameof(TableSortingColumnIndex)));
            // A missing or unparsable stored index falls back to -1, meaning no sort column.
            TableSortingColumnIndex = item != null && int.TryParse(item.Data, CultureInfo.InvariantCulture, out int sortingColumnIndex) ? sortingColumnIndex : -1;
            item = context.Find<DBSettingItem>(GetPropertyNameForDBSettings(windowID, nameof(TableSortingMode)));
            // A missing item yields None; None is also the fallback handed to FromString.
            TableSortingMode = item == null ? ListSortDirectionEnum.None : item.Data.FromString(ListSortDirectionEnum.None);
            item = context.Find<DBSettingItem>(GetPropertyNameForDBSettings(windowID, nameof(ColumnsInfo)));
            // A missing item yields an empty list (the capacity of 5 only preallocates), so the
            // constructor's default columns stay as they are; each stored entry replaces the
            // default of the same name.
            List<TableColumnInfo> info = item == null ? new List<TableColumnInfo>(5) : TableColumnInfo.FromListString(item.Data);
            foreach (TableColumnInfo columnInfo in info)
            {
                ColumnsInfo[columnInfo.Name] = columnInfo;
            }
            // When exactly five columns were stored, AddColumn puts SymbolTypeTitle at index 2;
            // TryAdd leaves any existing entry untouched.
            if (info.Count == 5)
            {
                AddColumn("SymbolTypeTitle", 2);
            }
            // Re-initialized after the loaded column info has been merged.
            TableVisibilityViewModel.Initialize(this);
        }

        /// <summary>
        /// Сохраняет состояние таблицы.
        /// </summary>
        /// <param name="table">Таблица активных уведомлений.</param>
        internal void SaveTableState(ActiveAlertsTable? table = null)
        {
            if (table == null)
            {
                table = OwnerControl;
            }
            if (table == null)
            {
                return;
            }
            // IndexOf returns -1 when the last sorted column is not in the grid, the same value
            // that means no sort column.
            TableSortingColumnIndex = table.LastSortingColumn == null ? -1 : table.DataGrid.Columns.IndexOf(table.LastSortingColumn);
            TableSortingMode = table.CurrentSortDirection;
        }

        internal void OnLoaded()
        {
            // The control reapplies its sorting once loaded; without an owner nothing happens.
            this.OwnerControl?.RestoreSorting();
        }

        /// <summary>
        /// Вызывается при добавлении таблицы в визуальное дерево.
        /// </summary>
        internal void OnAttachedToVisualTree()
        {
            // Arms the one-shot flag that RestoreTableState consumes, so state is restored once
            // per attach.
            IsTableStateLoading = true;
            // The grid argument is null when there is no owner.
            BaseTableViewModel.LoadWidthFromColumnsInfo(ColumnsInfo.Values.ToList(), OwnerControl?.DataGrid);
            RestoreTableState();
        }

        /// <summary>
        /// Добавляет уровень цены в список.
        /// </summary>
        /// <param name="symbol">Символ.</param>
        /// <param name="level">Уровень цены.</param>
        internal void AddPriceLevel(Symbol symbol, IPriceLevel level)
        {
            // A single level goes through the batch path, so validation, duplicate checks and the
            // HasRecords notification live in one place.
            AddPriceLevels([new Tuple<Symbol, IPriceLevel>(symbol, level)]);
        }

        internal void AddPriceLevels(Symbol symbol, IEnumerable<IPriceLevel> levels)
        {
            // Pairs every level with the same symbol and materializes the list before the
            // UI-thread dispatch.
            AddPriceLevels([.. levels.Select(x => new Tuple<Symbol, IPriceLevel>(symbol, x))]);
        }

        internal void AddPriceLevels(List<Tuple<Symbol, IPriceLevel>> levels)
        {
            // An empty batch returns before dispatching and raises nothing.
            if (levels.Count == 0)
            {
                return;
            }
            Dispatcher.UIThread.Invoke(() =>
            {
                foreach (Tuple<Symbol, IPriceLevel> tupleLevel in levels)
                {
                    // Added only if CheckPriceLevel accepts it and it is not already mapped; if
                    // the same level appears twice in one batch, the second copy finds the key
                    // added by the first and is skipped.
                    if (CheckPriceLevel(tupleLevel.Item1, tupleLevel.Item2) &&
                        !this.collectionsRowsMap.ContainsKey(tupleLevel.Item2))
                    {
                        ActiveAlertRecord record = new ActiveAlertRecord(tupleLevel.Item1, tupleLevel.Item2);
                        // Paired with the unsubscribe in RemovePriceLevels, EditPriceLevel and
                        // Dispose.
                        record.PropertyChanged += OnRecordPropertyChanged;
                        this.collectionsRowsMap.Add(tupleLevel.Item2, record);
                        this.AlertsDataSource.Add(record);
                    }
                }
                // Raised once per batch, even when every level was rejected.
                RaisePropertyChanged(nameof(HasRecords));
            });
        }

        /// <summary>
        /// Изменяет уровень цены в списке.
        /// </summary>
        /// <param name="symbol">Символ.</param>
        /// <param name="level">Уровень цены.</param>
        internal void EditPriceLevel(Symbol symbol, IPriceLevel level)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                // A level that no longer qualifies, such as a fired non-repeatable PriceLevel, is
                // removed instead of updated.
                if (!CheckPriceLevel(symbol, level))
                {
                    RemovePriceLevel(symbol, level);
                    return;
                }
                // A key miss happens for a level never seen before, or for a drawing that arrives
                // as a new object with the same ID.
                if (!this.collectionsRowsMap.TryGetValue(level, out ActiveAlertRecord? record))
                {
                    if (level is DrawingObject levelInstance)
                    {
                        // Finds the stale key by drawing ID; its record is removed from the list,
                        // unsubscribed, disposed and unmapped, and the new instance is then added
                        // as a fresh record.
                        IPriceLevel? outdatedLevel = this.collectionsRowsMap.Keys.Where(x => x is DrawingObject @object && @object.ID.Equals(levelInstance.ID)).ToArray().FirstOrDefault();
                        if (outdatedLevel != null)
                        {
                            record = this.collectionsRowsMap[outdatedLevel];
                            this.AlertsDataSource.Remove(record);
                            record.PropertyChanged -= OnRecordPropertyChanged;
                            record.Dispose();
                            this.collectionsRowsMap.Remove(outdatedLevel);
                        }
                    }
                    // AddPriceLevel repeats CheckPriceLevel and the map check before adding.
                    AddPriceLevel(symbol, level);
                    return;
                }
                // An existing record is updated in place: only price and display date change, and
                // the row is kept.
                record.Price = level.Price;
                record.Date = BaseLevelAlertRecord.GetDisplayDate(level);
            });
        }

        internal void RemovePriceLevel(Symbol symbol, IPriceLevel level)
        {
            // A single removal goes through the batch path.
            RemovePriceLevels([new Tuple<Symbol, IPriceLevel>(symbol, level)]);
        }

        internal void RemovePriceLevels(Symbol symbol, IEnumerable<IPriceLevel> levels)
        {
            // Pairs every level with the same symbol before the batch removal.
            RemovePriceLevels([.. levels.Select(x => new Tuple<Symbol, IPriceLevel>(symbol, x))]);
        }

        internal void RemovePriceLevels(List<Tuple<Symbol, IPriceLevel>> levels)
        {
            // An empty batch returns before dispatching and raises nothing.
            if (levels.Count == 0)
            {
                return;
            }
            Dispatcher.UIThread.Invoke(() =>
            {
                // Records are collected here and removed from the list after the loop, while map
                // entries are dropped as they are found.
                List<ActiveAlertRecord> removeItems = [];
                foreach (Tuple<Symbol, IPriceLevel> tupleLevel in levels)
                {
                    // There are three lookups: by exact key; for a drawing, by matching ID against
                    // mapped drawings; otherwise, by scanning the list for a row whose Source is
                    // the same object.
                    if (this.collectionsRowsMap.TryGetValue(tupleLevel.Item2, out ActiveAlertRecord? record))
                    {
                        removeItems.Add(record);
                        this.collectionsRowsMap.Remove(tupleLevel.Item2);
                    }
                    else if (tupleLevel.Item2 is DrawingObject levelInstance)
                    {
                        DrawingObject? outdatedLevel = this.collectionsRowsMap.Keys.OfType<DrawingObject>().Where(x => x.ID.Equals(levelInstance.ID)).ToArray().FirstOrDefault();
                        if (outdatedLevel != null)
                        {
                            removeItems.Add(this.collectionsRowsMap[outdatedLevel]);
                            this.collectionsRowsMap.Remove(outdatedLevel);
                        }
                    }
                    else
                    {
                        // Last fallback for a non-drawing level missing from the map; only the
                        // list entry is dropped, since no map key exists for it.
                        ActiveAlertRecord? badRecord = this.AlertsDataSource.FirstOrDefault(row => ReferenceEquals(row.Source, tupleLevel.Item2));
                        if (badRecord != null)
                        {
                            removeItems.Add(badRecord);
                        }
                    }
                }
                // All records leave the bound list before any is unsubscribed and disposed.
                foreach (ActiveAlertRecord item in removeItems)
                {
                    this.AlertsDataSource.Remove(item);
                }
                foreach (ActiveAlertRecord item in removeItems)
                {
                    item.PropertyChanged -= OnRecordPropertyChanged;
                    item.Dispose();
                }
                RaisePropertyChanged(nameof(HasRecords));
            });
        }

        /// <summary>
        /// Устанавливает таблицу-владельца.
        /// </summary>
        /// <param name="ownerControl">Таблица активных уведомлений.</param>
        internal void InitControl(ActiveAlertsTable ownerControl)
        {
            OwnerControl = ownerControl;
        }

        /// <summary>
        /// Удаляет выбранные записи.
        /// </summary>
        internal void RemoveSelected()
        {
            // Without an owner or grid there is no selection to remove.
            Avalonia.Controls.DataGrid? dataGrid = OwnerControl?.DataGrid;
            if (dataGrid == null)
            {
                return;
            }
            List<ActiveAlertRecord> records = DataGridExtension.GetSelectedRecords<ActiveAlertRecord>(dataGrid).ToList();
            if (records == null ||
                records.Count == 0)
            {
                return;
            }
            // RemoveRows drops the rows and deletes their levels and drawings from the symbols.
            RemoveRows(records);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Tells the compiler AlertsDataSource is non-null after this call, which the constructor
        /// relies on.
        /// </summary>
        [MemberNotNull(nameof(AlertsDataSource))]
        private void InitDataSource()
        {
            AlertsDataSource = [];
        }

        /// <summary>
        /// Инициализирует информацию колонок списка.
        /// </summary>
        [MemberNotNull(nameof(TableVisibilityViewModel))]
        private void InitColumnsInfo()
        {
            // Indexes 0–5 follow display order; all six names must match the keys the Is...Visible
            // properties read.
            AddColumn("Date", 0);
            AddColumn("Exchange", 1);
            AddColumn("SymbolTypeTitle", 2);
            AddColumn("SymbolName", 3);
            AddColumn("AlertSource", 4);
            AddColumn("Price", 5);
            // Created after the columns exist and initialized with this instance.
            TableVisibilityViewModel = new TableVisibilityViewModel();
            TableVisibilityViewModel.Initialize(this);
        }

        /// <summary>
        /// Добавляет информацию по колонке в список.
        /// </summary>
        /// <param name="columnName">Имя колонки.</param>
        /// <param name="columnIndex">Индекс колонки.</param>
        private void AddColumn(string columnName, byte columnIndex)
        {
            // TryAdd keeps the existing info when the name is already present, so repeated calls
            // change nothing.
            ColumnsInfo.TryAdd(columnName, new TableColumnInfo(columnName, columnIndex));
        }

        /// <summary>
        /// Восстанавливает состояние таблицы.
        /// </summary>
        private void RestoreTableState()
        {
            // Runs only when OnAttachedToVisualTree has armed it and an owner exists; clearing the
            // flag first keeps a later call from reapplying.
            if (!IsTableStateLoading ||
                OwnerControl == null)
            {
                return;
            }
            IsTableStateLoading = false;
            // -1 becomes null; any other value is used as an index into the grid's columns, so it
            // has to be within the grid's column count.
            OwnerControl.LastSortingColumn = TableSortingColumnIndex == -1 ? null : OwnerControl.DataGrid.Columns[TableSortingColumnIndex];
            OwnerControl.CurrentSortDirection = TableSortingMode;
            // Visibility bindings re-read the loaded ColumnsInfo before the control refreshes.
            RefreshColumnVisibilityBindings();
            OwnerControl.Refresh();
        }

        /// <summary>
        /// Обновляет свойства привязок видимости колонок.
        /// </summary>
        private void RefreshColumnVisibilityBindings()
        {
            foreach (string columnVisibilityPropertyName in ColumnsVisibilityPropertiesName)
            {
                // Each Is...Visible property is announced so its binding reads ColumnsInfo again.
                RaisePropertyChanged(columnVisibilityPropertyName);
            }
        }

        /// <summary>
        /// Возвращает имя свойства для сохранения в БД настроек.
        /// </summary>
        /// <param name="windowID">ID окна.</param>
        /// <param name="paramName">Имя параметра.</param>
        private string GetPropertyNameForDBSettings(string windowID, string paramName)
        {
            // For windowID "W1" and parameter TableSortingMode this yields
            // "ActiveAlertsTableViewModel.W1.Active.TableSortingMode"; the window ID keeps each
            // window's settings apart.
            return String.Concat(GetType().Name, '.', windowID, '.', nameof(AlertsTableType.Active), '.', paramName);
        }

        /// <summary>
        /// Определяет, нужно ли отображать уровень цены в списке: ценовой уровень должен принадлежать символу,
        /// быть глобальным или пользовательским и не сработавшим либо повторяемым; прочие уровни отображаются всегда.
        /// </summary>
        private static bool CheckPriceLevel(Symbol symbol, IPriceLevel level)
        {
            if (level is PriceLevel priceLevel)
            {
                // Example: a Signal level that the symbol holds under its ID, already activated
                // and not repeatable, fails; the same level marked repeatable passes; a level of
                // any other type fails.
                return symbol.PriceLevels[priceLevel.ID] == priceLevel &&
                    (priceLevel.Type == PriceLevelType.Signal || priceLevel.Type == PriceLevelType.ServerAlert) &&
                    (!priceLevel.IsActivated || priceLevel.IsRepeatable);
            }
            // Any source that is not a PriceLevel, such as a drawing, always passes.
            return true;
        }

        /// <summary>
        /// Удаляет уровень из символа: ценовой уровень из списка уровней, рисунок из списка рисунков.
        /// </summary>
        private static void RemovePriceLevelSource(Symbol symbol, IPriceLevel level)
        {
            if (level is PriceLevel priceLevel)
            {
                // Remove takes a collection, so the single level is wrapped.
                symbol.PriceLevels.Remove([priceLevel]);
            }
            else if (level is DrawingObject drawing)
            {
                symbol.Drawings.Remove(drawing);
            }
        }

        /// <summary>
        /// Удаляет записи из списка и соответствующие им уровни из символов.
        /// </summary>
        /// <param name="items">Записи для удаления.</param>
        private void RemoveRows(List<ActiveAlertRecord> items)
        {
            // Collects three things: pairs for removing rows, price levels grouped per symbol so
            // each symbol gets one batched Remove, and drawings that are removed one by one.
            List<Tuple<Symbol, IPriceLevel>> levels = new List<Tuple<Symbol, IPriceLevel>>(items.Count);
            Dictionary<Symbol, List<PriceLevel>> priceLevelsMap = [];
            List<Tuple<Symbol, DrawingObject>> drawingsMap = [];
            foreach (ActiveAlertRecord item in items)
            {
                // Records lacking a symbol or source are skipped entirely and remain in the table.
                if (item.Symbol == null ||
                    item.Source == null)
                {
                    continue;
                }
                levels.Add(new Tuple<Symbol, IPriceLevel>(item.Symbol, item.Source));
                if (item.Source is PriceLevel priceLevel)
                {
                    if (!priceLevelsMap.TryGetValue(item.Symbol, out List<PriceLevel>? levelMap))
                    {
                        levelMap = [];
                        priceLevelsMap.Add(item.Symbol, levelMap);
                    }
                    levelMap.Add(priceLevel);
                }
                else if (item.Source is DrawingObject drawing)
                {
                    drawingsMap.Add(new Tuple<Symbol, DrawingObject>(item.Symbol, drawing));
                }
            }
            // Rows leave the table first; their sources are then deleted from the symbols.
            RemovePriceLevels(levels);
            foreach (KeyValuePair<Symbol, List<PriceLevel>> item in priceLevelsMap)
            {
                // One Remove call per symbol with all its levels from this batch.
                item.Key.PriceLevels.Remove([.. item.Value]);
            }
            foreach (Tuple<Symbol, DrawingObject> item in drawingsMap)
            {
                item.Item1.Drawings.Remove(item.Item2);
            }
        }

        /// <summary>
        /// Обработчик изменения свойств записи: при изменении HasPush обновляет таблицу.
        /// </summary>
        private void OnRecordPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a HasPush change triggers anything; other property changes are ignored.
            if (string.Equals(e.PropertyName, nameof(ActiveAlertRecord.HasPush), StringComparison.Ordinal))
            {
                // Post queues the refresh without waiting, so the code raising the change is not
                // blocked.
                Dispatcher.UIThread.Post(() => this.OwnerControl?.Refresh());
            }
        }

        /// <summary>
        /// При включённой настройке IsLevelPushEnabled переводит ценовой уровень записи с пушем в тип Signal.
        /// Повторный вызов для уровня, который уже обрабатывается, игнорируется.
        /// </summary>
        internal async Task DisablePushAsync(ActiveAlertRecord record)
        {
            // Does nothing when the setting is off, the record has no push, has no symbol, or its
            // source is not a PriceLevel (for example a drawing).
            if (!General.IsLevelPushEnabled ||
                !record.HasPush ||
                record.Symbol == null ||
                record.Source is not PriceLevel level)
            {
                return;
            }
            // Add returns false when the ID is already in progress, so a second call, such as a
            // repeated click, returns at once.
            if (!_inFlightPushDisableIDs.Add(level.ID))
            {
                return;
            }
            try
            {
                // A temporary view model performs the type change; the inner finally disposes it
                // even if ChangeTypeAsync throws.
                PriceLevelViewModel vm = new PriceLevelViewModel(record.Symbol, level);
                try
                {
                    // ConfigureAwait(true) resumes on the captured context, so the set removal in
                    // the outer finally runs there as well.
                    await vm.ChangeTypeAsync(PriceLevelType.Signal).ConfigureAwait(true);
                }
                finally
                {
                    vm.Dispose();
                }
            }
            finally
            {
                // The ID is released even on failure, so a later call can try again.
                _inFlightPushDisableIDs.Remove(level.ID);
            }
        }
        #endregion
}
}

/*
 * Keeps a live table of open trading positions, either as a standalone window or as a widget whose
 * sorting, filters and column layout live in shared table config. Bus messages arrive in
 * ProcessMessage and are routed by type. Connection status changes rebuild or strip the rows of
 * one connection, account messages add, update or remove a single row, and order book updates
 * recompute the values of the matching row. Every add and remove on Positions in this file runs
 * through Dispatcher.UIThread. Order book subscriptions are tracked in NowSubscribed under a lock
 * so each Position is subscribed at most once before it is unsubscribed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Avalonia.Collections;
using Avalonia.Threading;
using ReactiveUI;
using StatusConnection = Braroro.Enums.ConnectionStatus;
using SymbolType = Braroro.Enums.SymbolType;
using TradeApp.Controls.Tables;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.Models.Tables;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Utils;
using Exception = System.Exception;
using SubscriptionType = Braroro.Enums.SubscriptionType;

namespace TradeApp.ViewModels.Tables.TradingTables
{
    // Position table VM
    internal sealed class PositionsTableViewModel : BaseTableViewModel, IBusSender, IPositionListener, IOrderBookListener, IWindowViewModel, IRenameViewModel
    {
        /// <summary>
        /// Positions whose new row has been queued to the UI thread but not yet added; lets
        /// UpdatePositionsOnChange skip a second row for the same position while the first is still
        /// pending.
        /// </summary>
        private readonly List<Position> PositionsAdded = [];
        /// <summary>
        /// Column layout used in window mode; in widget mode ColumnsInfo reads the config
        /// dictionary instead and this field stays unused.
        /// </summary>
        private readonly AvaloniaDictionary<string, TableColumnInfo> TableColumnsInfo;

        /// <summary>
        /// Guards NowSubscribed together with the subscribe and unsubscribe calls, so a
        /// contains-check and the matching add or remove happen as one step across threads.
        /// </summary>
        private readonly Lock @lock = new();
        /// <summary>
        /// Positions that currently hold an order book subscription through this table; filled by
        /// SubscribeToOrderBook and emptied by UnSubscribeToOrderBook.
        /// </summary>
        private HashSet<Position> _nowSubscribed = [];

        /// <summary>
        /// Local backing fields for filters, sorting and the filtered flag, used only when IsWidget
        /// is false.
        /// </summary>
        private List<DataGridFilterInfo> _tableFilters;
        private int _tableSortingColumnIndex;
        private ListSortDirectionEnum _tableSortingMode;
        private bool _isFiltered;

        // Свойства
        public bool IsSymbolNameVisible => ColumnsInfo["SymbolName"].IsVisible;
        /// <summary>
        /// Each visibility flag looks up a column by a key that must match a name given to
        /// AttachColumnSettings in InitializeColumnsSettings.
        /// </summary>
        public bool IsSymbolTypeTitleVisible => ColumnsInfo["SymbolTypeTitle"].IsVisible;
        public bool IsConnectionNameVisible => ColumnsInfo["ConnectionName"].IsVisible;
        public bool IsAveragePriceVisible => ColumnsInfo["AveragePrice"].IsVisible;

        /// <summary>
        /// Exposes the subscription set so its membership can be read; it is only replaced through
        /// the private setter.
        /// </summary>
        public HashSet<Position> NowSubscribed
        {
            get => _nowSubscribed;
            private set => _nowSubscribed = value;
        }

        public bool IsQuantityVisible => ColumnsInfo["Quantity"].IsVisible;
        public bool IsPnlVisible => ColumnsInfo["Pnl"].IsVisible;

        public PositionsHeaderPanelViewModel PanelViewModel { get; set; }

        /// <summary>
        /// In widget mode the flag is stored in the widget config, otherwise in _isFiltered; an
        /// unchanged value returns early, so TableControl is not touched and no change notification
        /// is raised.
        /// </summary>
        public override bool IsFiltered
        {
            get => IsWidget ? TablesWidgetConfig.IsPositionsTableFiltered : _isFiltered;
            set
            {
                if (IsFiltered == value)
                {
                    return;
                }

                if (IsWidget)
                {
                    TablesWidgetConfig.IsPositionsTableFiltered = value;
                }
                else
                {
                    _isFiltered = value;
                }

                if (TableControl != null)
                {
                    TableControl.IsFiltered = value;
                }

                this.RaisePropertyChanged(nameof(IsFiltered));
            }
        }

        /// <summary>
        /// Sorting column and direction follow the same widget-or-local split as IsFiltered but
        /// raise no change notification; LoadFromDB stores -1 and None when nothing was saved.
        /// </summary>
        public int TableSortingColumnIndex
        {
            get => IsWidget ? TablesWidgetConfig.PositionsTableSortingColumnIndex : _tableSortingColumnIndex;
            set
            {
                if (IsWidget)
                {
                    TablesWidgetConfig.PositionsTableSortingColumnIndex = value;
                    return;
                }

                _tableSortingColumnIndex = value;
            }
        }

        public ListSortDirectionEnum TableSortingMode
        {
            get => IsWidget ? TablesWidgetConfig.PositionsTableSortingMode : _tableSortingMode;
            set
            {
                if (IsWidget)
                {
                    TablesWidgetConfig.PositionsTableSortingMode = value;
                    return;
                }

                _tableSortingMode = value;
            }
        }

        /// <summary>
        /// Widget mode reads the dictionary for TableType.Positions from config, which
        /// InitializeColumnsSettings adds when it is missing.
        /// </summary>
        public override AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo =>
            IsWidget ? ProgramCore.ConfigManager.Tables.ColumnsInfo[TableType.Positions] : TableColumnsInfo;

        /// <summary>
        /// Reads return the widget config list in widget mode, while the setter stores into the
        /// local field in both modes.
        /// </summary>
        public override List<DataGridFilterInfo> TableFilters
        {
            get => IsWidget ? TablesWidgetConfig.PositionsTableFilters : _tableFilters;
            set => _tableFilters = value;
        }

        /// <summary>
        /// Fixed at construction by the private constructor and selects where every setting above
        /// is read and written.
        /// </summary>
        internal bool IsWidget { get; init; }

        private PositionRecord _selectedPosition;

        /// <summary>
        /// The change event fires only when a different record is assigned, including when it is
        /// set to null after its row is removed.
        /// </summary>
        internal PositionRecord SelectedPosition
        {
            get => _selectedPosition;
            set
            {
                if (_selectedPosition == value)
                {
                    return;
                }

                _selectedPosition = value;
                OnSelectedPositionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal event EventHandler<EventArgs> OnSelectedPositionChanged;

        public Type WindowType => typeof(PositionsWindow);
        public Avalonia.Controls.Control OwnerControl { get; set; }
        public bool IsHotkeysBlocked { get; set; }
        public ReactiveCommand<Unit, Unit> RenameCommand { get; set; }

        private bool _isRenamingMode;

        /// <summary>
        /// While renaming, hotkeys registered under the "Positions.Renaming" state are switched off
        /// via SetState(false) and switched back on when renaming ends.
        /// </summary>
        public bool IsRenamingMode
        {
            get => _isRenamingMode;
            set
            {
                if (_isRenamingMode == value)
                {
                    return;
                }

                _isRenamingMode = value;
                this.RaisePropertyChanged(nameof(IsRenamingMode));
                ProgramCore.HotKeysManager.SetState(!value, "Positions.Renaming");
            }
        }

        #region Constructors

        /// <summary>
        /// Window mode: creates a local filter list and an empty column dictionary, so
        /// InitializeColumnsSettings sees Count == 0 and builds the default columns.
        /// </summary>
        public PositionsTableViewModel() : this(false)
        {
            TableFilters = new List<DataGridFilterInfo>(16);
            TableColumnsInfo = new AvaloniaDictionary<string, TableColumnInfo>();
        }

        /// <summary>
        /// Widget mode: hands the given table control to InitializeTable, and all settings then go
        /// through the widget config.
        /// </summary>
        public PositionsTableViewModel(BaseTable tableControl) : this(true)
        {
            InitializeTable(tableControl);
        }

        /// <summary>
        /// Shared by both public constructors; RenameCommand simply toggles IsRenamingMode.
        /// </summary>
        private PositionsTableViewModel(bool isWidget)
        {
            IsWidget = isWidget;
            RenameCommand = ReactiveCommand.Create(OnRename);
        }

        private void OnRename()
        {
            IsRenamingMode = !IsRenamingMode;
        }
        #endregion

        #region Init
        /// <summary>
        /// Filters are applied only when a table control is attached; otherwise only IsLoaded is
        /// set.
        /// </summary>
        internal void OnLoaded()
        {
            IsLoaded = true;
            if (TableControl != null)
            {
                InitializeFilters();
            }
        }

        /// <summary>
        /// Sorting is applied before filters, and the header panel refreshes its filtered state
        /// after both; IsInitialized is set last.
        /// </summary>
        protected override void InitializeFilters()
        {
            UpdateSorting();
            UpdateFilters(TableFilters, IsFiltered);
            PanelViewModel?.UpdateFilteredState();

            IsInitialized = true;
        }

        /// <summary>
        /// Fills the table from every user connection of every exchange, running UpdateTable once
        /// for each connection.
        /// </summary>
        protected override void InitializeData()
        {
            foreach (IExchange exchange in TradingCore.ExchangeStorage)
            {
                foreach (IExchangeUserConnection connection in exchange.UserConnections)
                {
                    UpdateTable(connection);
                }
            }
        }

        /// <summary>
        /// Messages are dropped until a table control is attached. The connection-status branch
        /// does not return, so the same message is also checked against the account, symbol and
        /// restore branches below.
        /// </summary>
        protected override void ProcessMessage(BusMessage message)
        {
            if (message == null || TableControl == null)
            {
                return;
            }

            if (message is
                {
                    Sender: ITradingSystem, Value: ExchangeUserConnectionStatusMessage { } connectionMessage
                })
            {
                IExchangeUserConnection connection = connectionMessage.UserConnection;
                StatusConnection status = connectionMessage.ConnectionStatus;
                SymbolType type = connectionMessage.SymbolType;

                // При дисконнекте удаляем все ссылки на данное подключение из таблицы
                if (status == StatusConnection.Disconnected)
                {
                    // Rows are matched by connection ID and symbol type, so a disconnect of one
                    // symbol type on a connection leaves its rows of other types in place; ToList
                    // fixes the set before anything is removed.
                    List<PositionRecord> toRemove =
                        Positions.Where(item => connection.ID == item.ConnectionID && item.Position.Symbol.Type == type).ToList();
                    foreach (PositionRecord record in toRemove)
                    {
                        UnSubscribeToOrderBook(record.Position);
                    }

                    // Unsubscribing happens on the calling thread, while the rows themselves are
                    // removed on the UI thread; Invoke waits until the removal is done.
                    Dispatcher.UIThread.Invoke(() =>
                    {
                        foreach (PositionRecord record in toRemove)
                        {
                            Positions.Remove(record);
                        }
                    });
                }
                else if (status == StatusConnection.Connected)
                {
                    UpdateTable(connection);
                }
            }

            // Account messages either refresh one position or remove the row for a symbol.
            if (message.Sender is ExchangeAccount account)
            {
                if (message.Value is PositionChangedMessage positionData)
                {
                    UpdatePositionsOnChange(account, positionData.Position);
                }
                else if (message.Value is PositionRemovedMessage removed)
                {
                    // The selection is cleared for any removed symbol, not only when the removed
                    // row was the selected one.
                    SelectedPosition = null;
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            // Rows are matched by comparing the removed symbol's hash code with
                            // the SymbolHashCode stored on each record, and the first match is
                            // taken.
                            int hash = removed.Symbol.GetHashCode();
                            PositionRecord existing = Positions.FirstOrDefault(x => x.SymbolHashCode == hash);
                            if (existing is not null)
                            {
                                Positions.Remove(existing);

                                // Errors inside the posted callback are logged instead of
                                // propagating, since Post runs the callback later on the UI
                                // thread.
                                UnSubscribeToOrderBook(existing.Position);
                            }
                        }
                        catch (Exception ex)
                        {
                            ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, ex);
                        }
                    });
                }
            }
            else if (message.Sender is Symbol symbol && message.Value is OrderBookUpdate)
            {
                // Any order book update from a symbol recomputes the row whose stored symbol hash
                // matches that symbol.
                UpdatePositionOnOrderBook(symbol);
            }
            else if (message.Value is RestoreLoadedAccountMessage loadedAccount)
            {
                UpdateTable(loadedAccount.Connection);
            }

            // Outside batch loading each processed message triggers a refresh, even when it
            // matched none of the branches above.
            if (!IsBatchLoading)
            {
                Refresh();
            }
        }
        #endregion

        #region Data Filling
        protected override void InitializeColumnsSettings()
        {
            // Visibility property names, used for change notifications when a column is shown or
            // hidden.
            ColumnsVisibilityPropertiesName = [
                nameof(IsSymbolNameVisible),
                nameof(IsSymbolTypeTitleVisible),
                nameof(IsConnectionNameVisible),
                nameof(IsAveragePriceVisible),
                nameof(IsQuantityVisible),
                nameof(IsPnlVisible)
            ];

            // Default columns are created in two cases: a widget whose config has no Positions
            // entry yet, which is added here empty, or a column dictionary that is already present
            // but empty.
            bool createHeaders = false;
            // Если вигет и нет таблицы в конфиге скрина
            if (IsWidget && !ProgramCore.ConfigManager.Tables.ColumnsInfo.ContainsKey(TableType.Positions))
            {
                ProgramCore.ConfigManager.Tables.ColumnsInfo.Add(TableType.Positions, new AvaloniaDictionary<string, TableColumnInfo>());
                createHeaders = true;
            }
            // Иначе если таблица пуста
            else if (ColumnsInfo.Count == 0)
            {
                createHeaders = true;
            }

            if (createHeaders)
            {
                // Создаем столбцы
                AttachColumnSettings("ConnectionName", 0);
                // Default display order: connection, symbol type, symbol, average price, quantity,
                // P&L at indices 0 to 5.
                AttachColumnSettings("SymbolTypeTitle", 1);
                AttachColumnSettings("SymbolName", 2);
                AttachColumnSettings("AveragePrice", 3);
                AttachColumnSettings("Quantity", 4);
                AttachColumnSettings("Pnl", 5);
            }

            if (TableControl != null)
            {
                // Column widths are applied to the grid only when a table control exists.
                LoadWidthFromColumnsInfo(ColumnsInfo.Values.ToList(), TableControl.DataGrid);
            }
        }
        #endregion

        #region Updating Data

        /// <summary>
        /// Replaces the rows of one connection with fresh records. Example: if the account returns
        /// A (open, already shown), B (closed) and C (open, new), then A's old row is removed and a
        /// new one added, B is skipped, and C is subscribed and added. Rows for positions that are
        /// not in the list stay untouched.
        /// </summary>
        private void UpdateTable(IExchangeUserConnection connection)
        {
            List<PositionRecord> removed = [];
            List<PositionRecord> added = [];
            ExchangeAccount account = connection.Account;

            List<Position> positions = account.GetPositions();
            foreach (Position position in positions)
            {
                if (position.IsClosed)
                {
                    continue;
                }

                // Existing rows are matched by exact symbol title and by comparing the account
                // owner's ID with the record's ConnectionID.
                PositionRecord record = Positions.FirstOrDefault(item =>
                    string.Equals(item.SymbolName, position.Symbol.Title, StringComparison.Ordinal) &&
                    account.Owner.ID == item.ConnectionID);

                if (record != null)
                {
                    removed.Add(record);
                }
                else
                {
                    // Only positions without a row are subscribed; replaced rows keep the
                    // subscription their earlier row already holds.
                    SubscribeToOrderBook(position);
                }

                PositionRecord recordToAdd = new(account, position, connection.Settings.Title);
                added.Add(recordToAdd);
            }

            // All removals run before the additions inside one UI-thread call, so a replaced row
            // never appears twice.
            Dispatcher.UIThread.Invoke(() =>
            {
                foreach (PositionRecord item in removed)
                {
                    Positions.Remove(item);
                }

                foreach (PositionRecord item in added)
                {
                    Positions.Add(item);
                }
            });
        }

        /// <summary>
        /// Row collection shown by the table; filled and emptied only inside Dispatcher.UIThread
        /// calls.
        /// </summary>
        private AvaloniaList<PositionRecord> Positions { get; } = new();

        
        /// <summary>
        /// Handles a change to one position: the connection is looked up by the owner's exchange
        /// type and ID, and the method returns when none is found. An existing row is recomputed
        /// and dropped once its quantity reaches zero, while a position without a row gets a new
        /// one unless it is closed or already pending.
        /// </summary>
        private void UpdatePositionsOnChange(ExchangeAccount account, Position position)
        {
            IExchangeUserConnection connection =
                TradingCore.ExchangeStorage[account.Owner.Type].UserConnections[account.Owner.ID];
            if (connection == null)
            {
                return;
            }

            PositionRecord record = Positions.FirstOrDefault(item =>
                string.Equals(item.SymbolName, position.Symbol.Title, StringComparison.Ordinal) &&
                account.Owner.ID == item.ConnectionID);
            // Если запись уже есть в таблице
            if (record != null)
            {
                // Recomputes the record's values from its Position before checking the quantity.
                record.UpdatePositon();
                // Если позция закрылась
                if (record.Quantity == 0m)
                {
                    // A row at zero quantity is removed on the UI thread, the selection is cleared
                    // if it pointed at that row, and the order book subscription is released.
                    Dispatcher.UIThread.Invoke(() =>
                    {
                        Positions.Remove(record);
                        if (record == SelectedPosition)
                        {
                            SelectedPosition = null;
                        }

                        UnSubscribeToOrderBook(position);
                    });
                }
            }
            // Если записи в таблице еще нет
            else
            {
                // The position is already queued for a row by an earlier message, so nothing more
                // is done.
                if (PositionsAdded.Contains(position))
                {
                    return;
                }

                // Если позиция закрылась (лишний раз)
                if (position.Quantity == 0)
                {
                    return;
                }

                // Positions with zero quantity never reach this point, so only open positions get
                // a new row.
                PositionRecord recordToAdd = new(account, position, connection.Settings.Title);

                // Marked as pending before the UI-thread call and unmarked inside it once the row
                // exists and the subscription has been made.
                PositionsAdded.Add(position);
                Dispatcher.UIThread.Invoke(() =>
                {
                    Positions.Add(recordToAdd);
                    PositionsAdded.Remove(position);
                    SubscribeToOrderBook(position);
                });
            }

            // Any handled change marks the table for refresh, including the case of an unchanged
            // existing row.
            NeedRefresh = true;
        }

        /// <summary>
        /// При обновлении стакана находит символ и вызывает обновление позиции
        /// </summary>
        /// <param name="symbol"></param>
        private void UpdatePositionOnOrderBook(Symbol symbol)
        {
            // Последние добавленные в таблицу записи места скорее всего будут искомыми, так что идем в обратном направлении
            PositionRecord position = null;
            // Scans from the end and stops at the first row whose stored hash equals the symbol's
            // hash code.
            for (int i = Positions.Count - 1; i >= 0; i--)
            {
                PositionRecord item = Positions[i];
                if (item.SymbolHashCode != symbol.GetHashCode())
                {
                    continue;
                }

                position = item;
                break; // У нас должна быть максимум одна позиция с нужным символом
            }

            if (position == null)
            {
                return;
            }

            // Values are recomputed on every update of the order book; a row whose quantity
            // reaches zero is removed and unsubscribed on the UI thread.
            position.UpdatePositon();
            // Если запись закрывается
            if (position.Quantity == 0m)
            {
                Dispatcher.UIThread.Invoke(() =>
                {
                    Positions.Remove(position);
                    UnSubscribeToOrderBook(position.Position);
                });
                // A refresh is flagged only when a row was removed here.
                NeedRefresh = true;
            }
        }

        /// <summary>
        /// The contains-check and the Add happen under the same lock, so concurrent callers for the
        /// same position send one subscribe request.
        /// </summary>
        private void SubscribeToOrderBook(Position position)
        {
            using (@lock.EnterScope())
            {
                if (NowSubscribed.Contains(position))
                {
                    return;
                }
                Symbol symbol = position.Symbol;
                // Subscribe and unsubscribe both build SubscriptionParams from GetDomDepthInfo for
                // the same symbol and the OrderBook type.
                DomDepthInfo depthInfo = symbol.Owner.GetDomDepthInfo(symbol);
                position.Symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook, depthInfo));
                NowSubscribed.Add(position);
            }
        }

        /// <summary>
        /// Positions that are not in NowSubscribed are ignored, so calling this twice for the same
        /// position sends one unsubscribe request.
        /// </summary>
        private void UnSubscribeToOrderBook(Position position)
        {
            using (@lock.EnterScope())
            {
                if (!NowSubscribed.Contains(position))
                {
                    return;
                }
                Symbol symbol = position.Symbol;
                DomDepthInfo depthInfo = symbol.Owner.GetDomDepthInfo(symbol);
                symbol.CombinedUnsubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook, depthInfo));
                NowSubscribed.Remove(position);
            }
        }
        #endregion

        #region Functions

        /// <summary>
        /// Закрывает позиции
        /// </summary>
        public void ClosePosition(object tableRow)
        {
            // Accepts any object, such as a grid row item; anything that is not a PositionRecord
            // is ignored, as is a position already marked IsClosing. Otherwise a close request
            // goes over the bus to the trading system and is logged.
            if (tableRow is not PositionRecord record)
            {
                return;
            }

            Position position = record.Position;
            if (position.IsClosing)
            {
                return;
            }

            ProgramCore.BusService.SendMessage(this, TradingSystem.TradingCore.TradingSystem,
                new InputClosePositionMessage(position));
            ProgramCore.LogManager.Logging(AppNotification.PositionCloseViaTable, position.Symbol);
        }

        /// <summary>
        /// При очистке удаляет ссылки на строчки в таблице
        /// </summary>
        public void UnlinkRecordsRow()
        {
            // Clears every record's Row reference under the subscription lock, so the records no
            // longer point at grid rows.
            using (@lock.EnterScope())
            {
                foreach (PositionRecord position in Positions)
                {
                    position.Row = null;
                }
            }
        }

        /// <summary>
        /// Sends a close request for each row; the rows themselves are not removed here.
        /// </summary>
        internal void CloseAllPositions()
        {
            foreach (PositionRecord position in Positions)
            {
                ClosePosition(position);
            }
        }

        /// <summary>
        /// Does nothing without a selection; otherwise removes the selected symbol's position
        /// directly from its account with the flag set to true.
        /// </summary>
        internal void ClearSpotPosition()
        {
            if (SelectedPosition == null)
            {
                return;
            }

            SelectedPosition.Account.RemovePosition(SelectedPosition.Position.Symbol, true);
        }

        #endregion

        #region Saving/Loading Data

        /// <summary>
        /// Each setting is stored under its property ID. The sorting index uses invariant culture,
        /// and IsFiltered uses bool.ToString, whose "True" or "False" bool.Parse reads back.
        /// </summary>
        public override void SaveToDB(LayoutDBContext context)
        {
            context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingColumnIndex)),
                TableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)));
            context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingMode)), TableSortingMode.AsString()));
            context.Add(new DBSettingItem(GetPropertyID(nameof(ColumnsInfo)),
                DBSettingItemBase.ToString(ColumnsInfo.Values.ToList())));
            context.Add(new DBSettingItem(GetPropertyID(nameof(TableFilters)), DBSettingItemBase.ToString(TableFilters)));
            context.Add(new DBSettingItem(GetPropertyID(nameof(IsFiltered)), IsFiltered.ToString()));
        }

        public override void LoadFromDB(LayoutDBContext context)
        {
            // A missing or unparsable index becomes -1.
            DBSettingItem tableSortingColumnIndexSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingColumnIndex)));
            TableSortingColumnIndex = (tableSortingColumnIndexSetting != null &&
                                       int.TryParse(tableSortingColumnIndexSetting.Data,
                                           CultureInfo.InvariantCulture, out int sortingColumnIndex))
                ? sortingColumnIndex
                : -1;

            DBSettingItem tableSortingModeSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingMode)));
            // A missing sorting mode becomes None; FromString also falls back to None.
            TableSortingMode = tableSortingModeSetting == null ? ListSortDirectionEnum.None : tableSortingModeSetting.Data.FromString(ListSortDirectionEnum.None);

            DBSettingItem tableFilterSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(TableFilters)));
            // A missing setting gives an empty list. A saved list of exactly five filters gets a
            // null-valued Equal numeric filter inserted at index 1, making six, one per column, in
            // line with SymbolTypeTitle at column index 1.
            TableFilters = tableFilterSetting == null
                ? new List<DataGridFilterInfo>(5)
                : DataGridFilterInfo.FromListString(tableFilterSetting.Data);
            if (TableFilters.Count == 5)
            {
                TableFilters.Insert(1, new DataGridFilterInfo(null, DataGridColumnNumericFilterType.Equal));
            }

            DBSettingItem tableFilteredSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(IsFiltered)));
            // A missing setting means the table is not filtered.
            IsFiltered = tableFilteredSetting != null && bool.Parse(tableFilteredSetting.Data);

            DBSettingItem columnsInfo = context.Find<DBSettingItem>(GetPropertyID(nameof(ColumnsInfo)));
            foreach (TableColumnInfo item in columnsInfo == null
                ? new List<TableColumnInfo>()
                : TableColumnInfo.FromListString(columnsInfo.Data))
            {
                // Saved columns overwrite entries by name, and columns absent from the saved data
                // keep their current entry.
                ColumnsInfo[item.Name] = item;
            }

            // Five columns after loading means SymbolTypeTitle was absent, so it is attached at
            // index 1.
            if (ColumnsInfo.Count == 5)
            {
                // Для обратной совместимости
                AttachColumnSettings("SymbolTypeTitle", 1);
            }

            // Lets the owner's visibility view model rebuild from the loaded column settings.
            if (OwnerControl?.DataContext is TableVisibilityViewModel viewModel)
            {
                viewModel.Initialize(this);
            }
        }
        #endregion

        #region Final Actions
        /// <summary>
        /// Releases the order book subscription of every row's position before the base class
        /// disposes.
        /// </summary>
        public override void Dispose()
        {
            foreach (PositionRecord position in Positions)
            {
                UnSubscribeToOrderBook(position.Position);
            }

            base.Dispose();
        }

        /// <summary>
        /// Applies only in window mode and only from another positions table. Column infos are
        /// cloned, while the filter list is a new list holding the same DataGridFilterInfo objects.
        /// </summary>
        public override void CopyFrom(WindowDocument source)
        {
            if (source is not PositionsTableViewModel sourceVM || IsWidget)
            {
                return;
            }

            IsFiltered = sourceVM.IsFiltered;
            TableSortingColumnIndex = sourceVM.TableSortingColumnIndex;
            TableSortingMode = sourceVM.TableSortingMode;

            TableColumnsInfo.Clear();
            foreach (KeyValuePair<string, TableColumnInfo> entry in sourceVM.ColumnsInfo)
            {
                TableColumnsInfo.Add(entry.Key, entry.Value.Clone());
            }

            TableFilters = sourceVM.TableFilters.Select(x => x).ToList();
        }
        #endregion
    }
}

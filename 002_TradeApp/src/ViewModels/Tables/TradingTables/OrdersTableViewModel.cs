/*
 * Keeps a grid of open trading orders in step with the trading system and stores the grid's layout
 * settings. InitializeData first fills the list with every open order from each exchange
 * connection's account plus its trigger orders. After that, ProcessMessage adds, updates or
 * removes single records as bus messages arrive. The record list is guarded by a lock and changed
 * only inside UI-thread dispatcher calls. Sorting, filters, the filtered flag and column settings
 * live in private fields for a standalone table, or in the shared widget configuration when
 * IsWidget is set. SaveToDB and LoadFromDB persist those settings.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Threading;
using ReactiveUI;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TradeApp;
using TradeApp.Controls.Tables;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Core.Bus;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.TradingSystem;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Tables;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using Braroro.Utils;
using Order = TradeApp.Models.TradingSystem.Order;

namespace TradeApp.ViewModels.Tables.TradingTables;

internal sealed class OrdersTableViewModel : BaseTableViewModel, IBusSender, IOrderListener, IWindowViewModel, IRenameViewModel
{
    /// <summary>
    /// Column settings for a standalone table only; a widget instance never assigns this field and
    /// reads the shared configuration through ColumnsInfo instead.
    /// </summary>
    private readonly AvaloniaDictionary<string, TableColumnInfo> _columnsInfo;

    private bool _isFiltered;
    private List<DataGridFilterInfo> _tableFilters;
    private int _tableSortingColumnIndex;
    private ListSortDirectionEnum _tableSortingMode;

    private bool _isRenamingMode;

    /// <summary>
    /// Every read or write of Orders in this class happens inside this lock, including writes done
    /// on the UI thread, so bus-message and config-event threads never see the list mid-change.
    /// </summary>
    private readonly Lock _lock;

    private AvaloniaList<OrderRecord> _orders;

    /// <summary>
    /// Standalone-window constructor: it runs the shared constructor first, then creates the
    /// per-instance filter list and column dictionary that the non-widget branches of the
    /// properties return.
    /// </summary>
    public OrdersTableViewModel()
        : this(isWidget: false)
    {
        _tableFilters = new List<DataGridFilterInfo>(capacity: 16);
        _columnsInfo = new AvaloniaDictionary<string, TableColumnInfo>();
    }

    /// <summary>
    /// Widget constructor: the table control is known up front, so it is bound immediately rather
    /// than later.
    /// </summary>
    public OrdersTableViewModel(BaseTable tableControl)
        : this(isWidget: true)
    {
        InitializeTable(tableControl);
    }

    /// <summary>
    /// Shared setup for both modes. The subscription to general config changes made here is removed
    /// in Dispose.
    /// </summary>
    private OrdersTableViewModel(bool isWidget)
    {
        _lock = new Lock();
        _orders = new AvaloniaList<OrderRecord>();
        IsWidget = isWidget;
        RenameCommand = ReactiveCommand.Create(Rename);

        ProgramCore.ConfigManager.General.PropertyChanged += General_PropertyChanged;
    }

    public Type WindowType => typeof(OrdersWindow);

    public Control? OwnerControl { get; set; }

    public bool IsHotkeysBlocked { get; set; }

    public ReactiveCommand<Unit, Unit> RenameCommand { get; set; }

    /// <summary>
    /// Turning renaming on disables hotkeys under a key specific to this table, and turning it off
    /// re-enables them. That way typing a new name does not fire shortcuts.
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
            this.RaisePropertyChanged();

            ProgramCore.HotKeysManager.SetState(!value, $"{nameof(Orders)}.Renaming");
        }
    }

    /// <summary>
    /// Each visibility flag indexes ColumnsInfo by a column name, so it relies on
    /// InitializeColumnsSettings or LoadFromDB having added that name first.
    /// </summary>
    public bool IsConnectionNameVisible => ColumnsInfo[nameof(OrderRecord.ConnectionName)].IsVisible;

    public bool IsSymbolTypeTitleVisible => ColumnsInfo[nameof(OrderRecord.SymbolTypeTitle)].IsVisible;


    public bool IsTimeVisible => ColumnsInfo[nameof(OrderRecord.Time)].IsVisible;

    public bool IsSymbolNameVisible => ColumnsInfo[nameof(OrderRecord.SymbolName)].IsVisible;

    public bool IsSideVisible => ColumnsInfo[nameof(OrderRecord.Side)].IsVisible;

    public bool IsOrderTypeVisible => ColumnsInfo[nameof(OrderRecord.OrderType)].IsVisible;

    public bool IsPriceVisible => ColumnsInfo[nameof(OrderRecord.Price)].IsVisible;

    public bool IsStopPriceVisible => ColumnsInfo[nameof(OrderRecord.StopPrice)].IsVisible;

    public bool IsQuantityVisible => ColumnsInfo[nameof(OrderRecord.Quantity)].IsVisible;

    public OrdersHeaderPanelViewModel? PanelViewModel { get; set; }

    /// <summary>
    /// The early return stops a repeated value from re-raising the change or re-pushing it to the
    /// grid control. A new value is stored in the mode-specific place and then copied to the
    /// control when one is attached.
    /// </summary>
    public override bool IsFiltered
    {
        get => IsWidget ? TablesWidgetConfig.IsOrdersTableFiltered : _isFiltered;
        set
        {
            if (IsFiltered == value)
            {
                return;
            }

            if (IsWidget)
            {
                TablesWidgetConfig.IsOrdersTableFiltered = value;
            }
            else
            {
                _isFiltered = value;
            }

            if (TableControl != null)
            {
                TableControl.IsFiltered = value;
            }

            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Unlike IsFiltered, this raises no change notification; it only stores the index where the
    /// current mode keeps it.
    /// </summary>
    public int TableSortingColumnIndex
    {
        get => IsWidget ? TablesWidgetConfig.OrdersTableSortingColumnIndex : _tableSortingColumnIndex;
        set
        {
            if (IsWidget)
            {
                TablesWidgetConfig.OrdersTableSortingColumnIndex = value;
            }
            else
            {
                _tableSortingColumnIndex = value;
            }
        }
    }

    public ListSortDirectionEnum TableSortingMode
    {
        get => IsWidget ? TablesWidgetConfig.OrdersTableSortingMode : _tableSortingMode;
        set
        {
            if (IsWidget)
            {
                TablesWidgetConfig.OrdersTableSortingMode = value;
            }
            else
            {
                _tableSortingMode = value;
            }
        }
    }

    /// <summary>
    /// In widget mode, every orders widget shares the dictionary stored under TableType.Orders, so
    /// a column change made in one widget is seen by all of them.
    /// </summary>
    public override AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo =>
        IsWidget ? ProgramCore.ConfigManager.Tables.ColumnsInfo[TableType.Orders] : _columnsInfo!;

    public override List<DataGridFilterInfo> TableFilters
    {
        get => IsWidget ? TablesWidgetConfig.OrdersTableFilters : _tableFilters;
        set => _tableFilters = value;
    }

    internal bool IsWidget { get; init; }

    private AvaloniaList<OrderRecord> Orders
    {
        get => _orders;
        set => _orders = value;
    }

    /// <summary>
    /// Each setting is stored under GetPropertyID of its property name. The sorting index is
    /// written with the invariant culture so that LoadFromDB's invariant parse reads it back the
    /// same way.
    /// </summary>
    public override void SaveToDB(LayoutDBContext context)
    {
        context.Add(new DBSettingItem(
            GetPropertyID(nameof(TableSortingColumnIndex)),
            TableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)));

        context.Add(new DBSettingItem(
            GetPropertyID(nameof(TableSortingMode)),
            TableSortingMode.AsString()));

        context.Add(new DBSettingItem(
            GetPropertyID(nameof(ColumnsInfo)),
            DBSettingItemBase.ToString(ColumnsInfo.Values.ToList())));

        context.Add(new DBSettingItem(GetPropertyID(nameof(TableFilters)), DBSettingItemBase.ToString(TableFilters)));
        context.Add(new DBSettingItem(GetPropertyID(nameof(IsFiltered)), IsFiltered.ToString()));
    }

    /// <summary>
    /// Missing or unreadable settings fall back to defaults: sorting index -1, sort direction None,
    /// an empty filter list and filtered off.
    /// </summary>
    public override void LoadFromDB(LayoutDBContext context)
    {
        DBSettingItem? sortingColumnSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingColumnIndex)));
        TableSortingColumnIndex = sortingColumnSetting != null &&
                                  int.TryParse(sortingColumnSetting.Data, CultureInfo.InvariantCulture,
                                      out int tableSortingColumnIndex)
            ? tableSortingColumnIndex
            : -1;

        DBSettingItem? sortingModeSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingMode)));
        TableSortingMode = sortingModeSetting == null
            ? ListSortDirectionEnum.None
            : sortingModeSetting.Data.FromString(ListSortDirectionEnum.None);

        DBSettingItem? filtersSettingItem = context.Find<DBSettingItem>(GetPropertyID(nameof(TableFilters)));
        TableFilters = filtersSettingItem == null
            ? new List<DataGridFilterInfo>(capacity: 5)
            : DataGridFilterInfo.FromListString(filtersSettingItem.Data);

        // Eight stored filters are widened to nine by inserting an empty Equal filter at position
        // 1. This keeps later filters lined up with the columns, where SymbolTypeTitle sits at
        // index 1. For example, the filter stored at index 1 moves to index 2.
        if (TableFilters.Count == 8)
        {
            TableFilters.Insert(index: 1, new DataGridFilterInfo(null, DataGridColumnNumericFilterType.Equal));
        }

        DBSettingItem? isFilteredSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(IsFiltered)));
        // bool.Parse throws if the stored text is not a boolean string.
        IsFiltered = isFilteredSetting != null && bool.Parse(isFilteredSetting.Data);

        DBSettingItem? columnsInfoSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(ColumnsInfo)));
        // Stored columns are merged by name: each one overwrites the entry with the same key, and
        // columns absent from the stored data keep their current settings.
        foreach (var item in columnsInfoSetting == null
                     ? new List<TableColumnInfo>(capacity: 16)
                     : TableColumnInfo.FromListString(columnsInfoSetting.Data))
        {
            ColumnsInfo[item.Name] = item;
        }

        if (ColumnsInfo.Count == 8)
        {
            // Add missing columns when user has old settings
            AttachColumnSettings(nameof(OrderRecord.SymbolTypeTitle), index: 1);
        }

        // Once the settings are in place, the owner control's visibility view model, if there is
        // one, is re-initialized from this table so its toggles match the loaded columns.
        TableVisibilityViewModel? tableVisibilityViewModel =
            ((OwnerControl as StyledElement)?.DataContext as TableVisibilityViewModel);
        if (tableVisibilityViewModel != null)
        {
            tableVisibilityViewModel.Initialize(this);
        }
    }

    /// <summary>
    /// Unsubscribing here stops the config object from holding on to this view model after
    /// disposal.
    /// </summary>
    public override void Dispose()
    {
        ProgramCore.ConfigManager.General.PropertyChanged -= General_PropertyChanged;
        base.Dispose();
    }

    /// <summary>
    /// Copying is skipped for widgets, whose settings are shared, and for sources of another type.
    /// Column entries are cloned, so editing the copy leaves the source unchanged. The filter list
    /// is a new list, but it holds the same filter objects.
    /// </summary>
    public override void CopyFrom(WindowDocument source)
    {
        if (source is not OrdersTableViewModel table || IsWidget)
        {
            return;
        }

        IsFiltered = table.IsFiltered;
        TableSortingColumnIndex = table.TableSortingColumnIndex;
        TableSortingMode = table.TableSortingMode;

        _columnsInfo.Clear();
        foreach (var column in table.ColumnsInfo)
        {
            _columnsInfo.Add(column.Key, column.Value.Clone());
        }

        _tableFilters = table.TableFilters.Select(x => x).ToList();
    }

    /// <summary>
    /// Cancels order by order record.
    /// </summary>
    /// <param name="tableRow">Instrance of OrderRecord.</param>
    public void CancelOrder(object? tableRow)
    {
        // Rows that are not order records are ignored, and so are orders the trading system no
        // longer knows by ID. In both cases the row's close button stays enabled.
        if (tableRow is not OrderRecord order)
        {
            return;
        }

        Order? tradingSystemOrder = TradingCore.TradingSystem.GetOrderByID(order.OrderID);
        if (tradingSystemOrder == null)
        {
            return;
        }

        // The close button is disabled before the cancel is sent, so the same row cannot be
        // cancelled again while the request is in progress.
        order.IsCloseButtonEnabled = false;

        InputCancelOrder message = new InputCancelOrder(tradingSystemOrder);
        ProgramCore.NotificationProvider.TriggerCancelOrderNotification(tradingSystemOrder);

        ProgramCore.BusService.SendMessage(
            sender: this,
            TradingCore.TradingSystem,
            message);
    }

    /// <summary>
    /// Detaches every record from its grid row so that no record keeps a reference to a row object.
    /// </summary>
    public void UnlinkRecordsRow()
    {
        using (_lock.EnterScope())
        {
            foreach (var order in Orders)
            {
                order.Row = null;
            }
        }
    }

    /// <summary>
    /// The active docking window acts as the sender. If that window does not implement IBusSender,
    /// nothing is sent.
    /// </summary>
    internal static void CancelAllOrders()
    {
        if (ProgramCore.DockingManager.ActiveWindow is IBusSender busSender)
        {
            ProgramCore.BusService.SendMessage(busSender, TradingCore.TradingSystem, new InputCancelAllOrders());
        }
    }

    /// <summary>
    /// Filters are applied only when a table control is attached; without one, only IsLoaded
    /// changes.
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
    /// Sorting is applied before filters, and the header panel then reads the filtered state.
    /// IsInitialized is set last, only after all three steps have run.
    /// </summary>
    protected override void InitializeFilters()
    {
        UpdateSorting();
        UpdateFilters(TableFilters, IsFiltered);
        PanelViewModel?.UpdateFilteredState();
        IsInitialized = true;
    }

    /// <summary>
    /// This waits for the UI thread to empty the list before rebuilding it. The new records are
    /// built off the UI thread and then added in a single UI-thread call, so the grid sees one
    /// batch rather than one change per order.
    /// </summary>
    protected override void InitializeData()
    {
        // Clear existing records
        Dispatcher.UIThread.Invoke(() =>
        {
            using (_lock.EnterScope())
            {
                Orders.Clear();
            }
        });

        List<OrderRecord> items = new List<OrderRecord>();

        foreach (var exchange in TradingCore.ExchangeStorage)
        {
            foreach (var connection in exchange.UserConnections)
            {
                var orders = connection.Account.GetOrders();
                var triggerOrders = TradingCore.TradingSystem.TriggerOrderHandler.GetTriggerOrders(connection);
                // Trigger orders for the connection are merged with the account's orders, so both
                // kinds go through the same open-status filter.
                orders.AddRange(triggerOrders);

                foreach (var order in orders)
                {
                    // Only show open orders
                    if (order.Status != OrderStatus.Open)
                        continue;

                    items.Add(new OrderRecord(order, connection.Settings.Title));
                }
            }
        }

        // Batch add all records at once
        if (items.Count > 0)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                using (_lock.EnterScope())
                {
                    foreach (var item in items)
                    {
                        Orders.Add(item);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Messages are ignored until a table control exists, and also when they come from anything
    /// other than an exchange account or the trigger order handler.
    /// </summary>
    protected override void ProcessMessage(BusMessage? message)
    {
        if (TableControl == null || message == null)
        {
            return;
        }

        if (message.Sender is not ExchangeAccount && message.Sender is not TriggerOrderHandler)
        {
            return;
        }

        if (message.Value is Order order)
        {
            // Orders whose connection ID no longer resolves to a connection are dropped, because a
            // new record needs the connection title.
            var connection = TradingCore.ExchangeUserConnectionStorage[order.ExchangeConnectionID];
            if (connection == null)
            {
                return;
            }

            OrderRecord? record = null;

            using (_lock.EnterScope())
            {
                OrderRecord? exchangeIdRecord = null;
                OrderRecord? clientIdRecord = null;
                // A match on exchange order ID wins over a match on client ID. For example, if
                // record A has OrderID equal to the order's ClientID and record B has the matching
                // ExchangeOrderID, B is chosen, even when A appears earlier. An empty exchange ID
                // turns off exchange matching, so only the client ID is used.
                bool hasExchangeId = !string.IsNullOrEmpty(order.ExchangeOrderID);

                foreach (var item in Orders)
                {
                    if (exchangeIdRecord == null
                            && hasExchangeId
                            && string.Equals(item.ExchangeOrderID, order.ExchangeOrderID, StringComparison.Ordinal))
                    {
                        exchangeIdRecord = item;
                    }

                    if (clientIdRecord == null
                        && string.Equals(item.OrderID, order.ClientID, StringComparison.Ordinal))
                    {
                        clientIdRecord = item;
                    }

                    // The scan stops at the first exchange-ID match. Until then it keeps looking,
                    // in case a later record matches by exchange ID even though one already
                    // matched by client ID.
                    if (exchangeIdRecord != null)
                    {
                        break;
                    }
                }

                record = exchangeIdRecord ?? clientIdRecord;
            }

            if (record != null)
            {
                // A known order that is still open is updated in place, with no list change. Any
                // other status removes its record.
                if (order.Status == OrderStatus.Open)
                {
                    record.UpdateOrder(order);

                    RequestRefresh();
                    return;
                }

                Dispatcher.UIThread.Invoke(() =>
                {
                    using (_lock.EnterScope())
                    {
                        Orders.Remove(record);
                    }
                });
                RequestRefresh();
                return;
            }

            // An order with no record is added only if it is open, so an unknown order arriving
            // already closed leaves the table unchanged.
            if (order.Status == OrderStatus.Open)
            {
                OrderRecord item = new OrderRecord(order, connection.Settings.Title);

                Dispatcher.UIThread.Invoke(() =>
                {
                    using (_lock.EnterScope())
                    {
                        Orders.Add(item);
                    }
                });

                RequestRefresh();
            }
        }
        else if (message.Value is ClearOrdersMessage ordersMessage)
        {
            List<OrderRecord> records = new List<OrderRecord>();

            // Each cleared order removes the first record matching either its client ID or its
            // non-empty exchange ID. If two cleared orders match the same record, the second
            // Remove finds nothing. All removals happen in one UI-thread call.
            foreach (var clearedOrder in ordersMessage.Orders)
            {
                OrderRecord? record = null;

                using (_lock.EnterScope())
                {
                    record = Orders.FirstOrDefault(item =>
                        string.Equals(item.OrderID, clearedOrder.ClientID, StringComparison.Ordinal)
                        || (!string.IsNullOrEmpty(clearedOrder.ExchangeOrderID)
                            && string.Equals(item.ExchangeOrderID, clearedOrder.ExchangeOrderID, StringComparison.Ordinal)));
                }

                if (record != null)
                {
                    records.Add(record);
                }
            }

            if (records.Count > 0)
            {
                Dispatcher.UIThread.Invoke(() =>
                {
                    using (_lock.EnterScope())
                    {
                        foreach (var record in records)
                        {
                            Orders.Remove(record);
                        }
                    }
                });

                RequestRefresh();
            }
        }
    }

    /// <summary>
    /// The visibility property names are listed in the same order as the column indices 0 to 8 used
    /// below.
    /// </summary>
    protected override void InitializeColumnsSettings()
    {
        ColumnsVisibilityPropertiesName = new List<string>(capacity: 9)
        {
            nameof(IsConnectionNameVisible),
            nameof(IsSymbolTypeTitleVisible),
            nameof(IsTimeVisible),
            nameof(IsSymbolNameVisible),
            nameof(IsSideVisible),
            nameof(IsOrderTypeVisible),
            nameof(IsPriceVisible),
            nameof(IsStopPriceVisible),
            nameof(IsQuantityVisible)
        };

        bool hasNoColumnsInfo = false;
        // A widget whose table type has no entry in the shared configuration gets an empty
        // dictionary registered first, so ColumnsInfo can resolve. Both this case and an empty
        // dictionary lead to all nine default columns being attached.
        if (IsWidget && !ProgramCore.ConfigManager.Tables.ColumnsInfo
                .ContainsKey(TableType.Orders))
        {
            ProgramCore.ConfigManager.Tables.ColumnsInfo.Add(
                TableType.Orders,
                new AvaloniaDictionary<string, TableColumnInfo>());

            hasNoColumnsInfo = true;
        }
        else if (ColumnsInfo.Count == 0)
        {
            hasNoColumnsInfo = true;
        }

        if (hasNoColumnsInfo)
        {
            AttachColumnSettings(nameof(OrderRecord.ConnectionName), index: 0);
            AttachColumnSettings(nameof(OrderRecord.SymbolTypeTitle), index: 1);
            AttachColumnSettings(nameof(OrderRecord.Time), index: 2);
            AttachColumnSettings(nameof(OrderRecord.SymbolName), index: 3);
            AttachColumnSettings(nameof(OrderRecord.Side), index: 4);
            AttachColumnSettings(nameof(OrderRecord.OrderType), index: 5);
            AttachColumnSettings(nameof(OrderRecord.Price), index: 6);
            AttachColumnSettings(nameof(OrderRecord.StopPrice), index: 7);
            AttachColumnSettings(nameof(OrderRecord.Quantity), index: 8);
        }

        // Column widths from the settings are applied to the grid only when a control is attached.
        if (TableControl != null)
        {
            // Fit with settings
            LoadWidthFromColumnsInfo(ColumnsInfo.Values.ToList(), TableControl.DataGrid);
        }
    }

    private void General_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only time zone changes matter here; each record then recalculates its time for the new
        // zone.
        if (!string.Equals(e.PropertyName, nameof(GeneralConfig.TimeZone), StringComparison.Ordinal))
        {
            return;
        }

        using (_lock.EnterScope())
        {
            foreach (var order in Orders)
            {
                order.OnTimeZoneChanged();
            }
        }
    }

    /// <summary>
    /// Bound to RenameCommand; each call flips renaming mode, which in turn blocks or restores
    /// hotkeys.
    /// </summary>
    private void Rename()
    {
        IsRenamingMode = !IsRenamingMode;
    }
}

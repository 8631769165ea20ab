/*
 * Backs a deals table that runs either as a widget, whose sorting, filters and column layout live
 * in shared configuration, or as a standalone document that keeps them in its own fields. It
 * gathers deals from every exchange connection and keeps only those closed on the current UTC day
 * and not before the clear cutoff. It wraps them as DealRecord items in Deals, which is changed on
 * the UI thread under _dealsLocker. Bus messages from exchange accounts add single deals or
 * batches, and a ClearDealsMessage from a deals table triggers a reload. Layout settings are saved
 * to and loaded from the layout database, and the rows can be exported to the clipboard or to a
 * semicolon-separated file.
 */
using Avalonia.Collections;
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using TradeApp.Models;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Models.TradingSystem;
using System.Linq;
using System.Threading;
using Avalonia.Threading;
using TradeApp.Controls.Tables;
using TradeApp.Models.Configuration;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Converters.XAML;
using TradeApp.Core.Extensions;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Tables;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;
using Braroro.Utils;

namespace TradeApp.ViewModels.Tables.TradingTables;

internal sealed class DealsTableViewModel : BaseTableViewModel, IDealListener, IWindowViewModel, IRenameViewModel, IBusSender
{
    /// <summary>
    /// Per-instance column layout, read only when not a widget. The widget constructor never
    /// creates it, and CopyFrom returns early for widgets before touching it.
    /// </summary>
    private readonly AvaloniaDictionary<string, TableColumnInfo> _columnsInfo;
    private List<DataGridFilterInfo> _tableFilters;
    /// <summary>
    /// Index 4 is the position that InitializeColumnsSettings passes for CloseTime.
    /// </summary>
    private int _tableSortingColumnIndex = 4;
    private ListSortDirectionEnum _tableSortingMode = ListSortDirectionEnum.Descending;
    private bool _isFiltered;
    /// <summary>
    /// Disposal flag for Interlocked calls: 0 while live, 1 after Dispose.
    /// </summary>
    private volatile int _isDisposed;

    /// <summary>
    /// Standalone instance; creates the filter list and column dictionary that its property getters
    /// read when IsWidget is false.
    /// </summary>
    public DealsTableViewModel() : this(false)
    {
        TableFilters = new List<DataGridFilterInfo>(16);
        _columnsInfo = new AvaloniaDictionary<string, TableColumnInfo>();
    }

    /// <summary>
    /// Widget instance: the shared constructor runs first, so IsWidget is already true when the
    /// table control is set up.
    /// </summary>
    public DealsTableViewModel(BaseTable tableControl) : this(true)
    {
        InitializeTable(tableControl);
    }

    /// <summary>
    /// Both subscriptions target long-lived ProgramCore objects, and Dispose removes them.
    /// </summary>
    private DealsTableViewModel(bool isWidget)
    {
        IsWidget = isWidget;
        RenameCommand = ReactiveCommand.Create(RenameCommand_Execute);
        ProgramCore.Clock.OnNewDayBegun += Clock_OnNewDayBegun;
        ProgramCore.ConfigManager.General.PropertyChanged += General_OnPropertyChanged;
    }

    #region Windows

    public Type WindowType => typeof(DealsWindow);

    public Control OwnerControl { get; set; }

    public bool IsHotkeysBlocked { get; set; }

    #endregion

    #region Rename mode

    private bool _isRenamingMode;
    /// <summary>
    /// Guards Deals against being enumerated and modified at the same time; writers also marshal to
    /// the UI thread before taking it.
    /// </summary>
    private Lock _dealsLocker = new Lock();

    public ReactiveCommand<Unit, Unit> RenameCommand { get; set; }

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
            // The same key re-enables hotkeys when renaming ends.
            ProgramCore.HotKeysManager.SetState(!value, "Deals.Renaming");
        }
    }

    #endregion

    /// <summary>
    /// The visibility flags read ColumnsInfo on each access, so a column name missing from the
    /// dictionary makes the indexer throw. InitializeColumnsSettings and LoadFromDB put every name
    /// in place beforehand.
    /// </summary>
    public bool IsConnectionNameVisible => ColumnsInfo[nameof(DealRecord.ConnectionName)].IsVisible;

    public bool IsSymbolTypeTitleVisible => ColumnsInfo[nameof(DealRecord.SymbolTypeTitle)].IsVisible;

    public bool IsSymbolNameVisible => ColumnsInfo[nameof(DealRecord.SymbolName)].IsVisible;

    public bool IsOpenTimeVisible => ColumnsInfo[nameof (DealRecord.OpenTime)].IsVisible;

    public bool IsCloseTimeVisible => ColumnsInfo[nameof(DealRecord.CloseTime)].IsVisible;

    public bool IsOpenPriceVisible => ColumnsInfo[nameof(DealRecord.OpenPrice)].IsVisible;

    public bool IsClosePriceVisible => ColumnsInfo[nameof(DealRecord.ClosePrice)].IsVisible;

    public bool IsSideVisible => ColumnsInfo[nameof(DealRecord.Side)].IsVisible;
    
    public bool IsMaxQuantityVisible => ColumnsInfo[nameof(DealRecord.MaxQuantity)].IsVisible;

    public bool IsProfitVisible => ColumnsInfo[nameof(DealRecord.Profit)].IsVisible;

    public bool IsFeeVisible => ColumnsInfo[nameof(DealRecord.Fee)].IsVisible;

    public bool IsFinResVisible => ColumnsInfo[nameof(DealRecord.FinRes)].IsVisible;

    public DealsHeaderPanelViewModel PanelViewModel { get; set; }

    /// <summary>
    /// In widget mode the flag is kept in shared configuration.
    /// </summary>
    public override bool IsFiltered
    {
        get => IsWidget ? TablesWidgetConfig.IsDealsTableFiltered : _isFiltered;
        set
        {
            // When the stored value already matches, the setter still goes on if the control
            // disagrees. For example, stored true with the control showing false pushes true to
            // the control and raises the change.
            if (IsFiltered == value)
            {
                if (TableControl == null || TableControl.IsFiltered == value)
                {
                    return;
                }
            }

            if (IsWidget)
            {
                TablesWidgetConfig.IsDealsTableFiltered = value;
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
    /// Widget mode writes through to shared configuration. No change notification is raised either
    /// way.
    /// </summary>
    public int TableSortingColumnIndex
    {
	    get => IsWidget ? TablesWidgetConfig.DealsTableSortingColumnIndex : _tableSortingColumnIndex;
	    set
	    {
		    if (IsWidget)
		    {
			    TablesWidgetConfig.DealsTableSortingColumnIndex = value;
			    return;
		    }
            
		    _tableSortingColumnIndex = value;
	    }
    }
    
    public ListSortDirectionEnum TableSortingMode
    {
	    get => IsWidget ? TablesWidgetConfig.DealsTableSortingMode : _tableSortingMode;
	    set
	    {
		    if (IsWidget)
		    {
			    TablesWidgetConfig.DealsTableSortingMode = value;
			    return;
		    }
            
		    _tableSortingMode = value;
	    }
    }

    /// <summary>
    /// The widget lookup throws if the Deals entry is absent; InitializeColumnsSettings adds it.
    /// </summary>
    public override AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo => IsWidget ? ProgramCore.ConfigManager.Tables.ColumnsInfo[TableType.Deals] : _columnsInfo;

    public override List<DataGridFilterInfo> TableFilters
    {
        get => IsWidget ? TablesWidgetConfig.DealsTableFilters : _tableFilters;
        set => _tableFilters = value;
    }

    private AvaloniaList<DealRecord> Deals { get; set; } = new AvaloniaList<DealRecord>();

    internal bool IsWidget { get; init; }

    /// <summary>
    /// Writes five settings keyed by GetPropertyID. The index uses the invariant culture so
    /// LoadFromDB can parse it on any locale.
    /// </summary>
    public override void SaveToDB(LayoutDBContext context)
    {
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingColumnIndex)), TableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingMode)), TableSortingMode.AsString()));
        context.Add(new DBSettingItem(GetPropertyID(nameof(ColumnsInfo)),
            DBSettingItemBase.ToString(ColumnsInfo.Values.ToList())));
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableFilters)), DBSettingItemBase.ToString(TableFilters)));
        context.Add(new DBSettingItem(GetPropertyID(nameof(IsFiltered)), IsFiltered.ToString()));
    }

    public override void LoadFromDB(LayoutDBContext context)
    {
        var tableSortingIndexSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingColumnIndex)));
        // A missing or unparsable value becomes -1 rather than the default of 4.
        TableSortingColumnIndex = tableSortingIndexSetting != null && int.TryParse(tableSortingIndexSetting.Data, CultureInfo.InvariantCulture, out int tableSortingIndex) ? tableSortingIndex : -1;

        var tableSortingModeSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingMode)));
        TableSortingMode = tableSortingModeSetting == null ? ListSortDirectionEnum.None : tableSortingModeSetting.Data.FromString(ListSortDirectionEnum.None);

        var tableFiltersSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(TableFilters)));
        TableFilters = tableFiltersSetting == null ? new List<DataGridFilterInfo>(5) : DataGridFilterInfo.FromListString(tableFiltersSetting.Data);
        // Older layouts stored 11 filters. Inserting one at position 1, where SymbolTypeTitle
        // sits, brings the list to 12 and shifts the later filters back under their columns.
        if (TableFilters.Count == 11)//Для обратной совместимости
        {
            TableFilters.Insert(1, new DataGridFilterInfo(null, DataGridColumnNumericFilterType.Equal));
        }

        var isFilteredSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(IsFiltered)));
        // Boolean.Parse throws FormatException on text other than true or false, ignoring case and
        // surrounding whitespace.
        IsFiltered = isFilteredSetting != null && Boolean.Parse(isFilteredSetting.Data);

        var columnsInfoSettings = context.Find<DBSettingItem>(GetPropertyID(nameof(ColumnsInfo)));
        var columnsInfoFromDb = columnsInfoSettings == null
            ? new List<TableColumnInfo>(16)
            : TableColumnInfo.FromListString(columnsInfoSettings.Data);
        // Stored entries replace same-named entries by name. Columns absent from the stored list
        // keep their current settings.
        foreach (TableColumnInfo info in columnsInfoFromDb)
        {
            ColumnsInfo[info.Name] = info;
        }

        // Layouts saved before the SymbolTypeTitle column existed get it added at position 1.
        if (!ColumnsInfo.ContainsKey(nameof(DealRecord.SymbolTypeTitle)))
        {
            AttachColumnSettings(nameof(DealRecord.SymbolTypeTitle), 1);
        }

        if (OwnerControl?.DataContext is TableVisibilityViewModel visM)
        {
            visM.Initialize(this);
        }
    }

    public override void Dispose()
    {
        // Exchange makes Dispose idempotent: only the first call unsubscribes and disposes the
        // base.
        if (Interlocked.Exchange(ref _isDisposed, 1) == 1)
        {
            return;
        }

        ProgramCore.Clock.OnNewDayBegun -= Clock_OnNewDayBegun;
        ProgramCore.ConfigManager.General.PropertyChanged -= General_OnPropertyChanged;
        base.Dispose();
    }

    public override void CopyFrom(WindowDocument source)
    {
        // Widgets share configuration, so copying only applies between standalone tables.
        if (source is not DealsTableViewModel dtvm || IsWidget)
        {
            return;
        }

        IsFiltered = dtvm.IsFiltered;
        TableSortingColumnIndex = dtvm.TableSortingColumnIndex;
        TableSortingMode = dtvm.TableSortingMode;
        _columnsInfo.Clear();
        foreach (KeyValuePair<string, TableColumnInfo> info in dtvm.ColumnsInfo)
        {
            // Each column entry is cloned so resizing or hiding columns in one table leaves the
            // source unchanged.
            _columnsInfo.Add(info.Key, info.Value.Clone());
        }

        // Builds a new list with the same elements, so adding or removing filters in one table
        // does not change the other's list.
        _tableFilters = dtvm.TableFilters.Select(x=> x).ToList();
    }
    
    #region Exporting

    /// <summary>
    /// Returns without effect when there is no control, no top-level or no clipboard.
    /// </summary>
    public void ExportToClipboard()
    {
        if (TableControl == null)
        {
            return;
        }

        TopLevel topLevel = TopLevel.GetTopLevel(TableControl);
        if (topLevel == null)
        {
            return;
        }
        
        var clips = topLevel.Clipboard;
        if (clips == null)
        {
            return;
        }

        clips.SetTextAsync(GetDealsListText());
    }

    #endregion

    #region Deals updating

    public void UnlinkRecordsRow()
    {
        lock (_dealsLocker)
        {
            // Drops each record's link to its grid row.
            foreach (var dr in Deals)
            {
                dr.Row = null;
            }
        }
    }

    /// <summary>
    /// IsLoaded is set even without a control; filters need the control, so they are applied only
    /// when it exists.
    /// </summary>
    internal void OnLoaded()
    {
	    IsLoaded = true;

	    if (TableControl != null)
	    {
		    InitializeFilters();
	    }
    }

    internal void ExportToCsv(string path)
    {
        List<DealRecord> dealsCopy;
        lock (_dealsLocker)
        {
            // Takes a snapshot under the lock so file writing does not hold it while bus messages
            // add deals.
            dealsCopy = Deals.ToList();
        }

        // Overwrites the file. UTF8Encoding(true) writes a byte-order mark at the start.
        using var sw = new StreamWriter(path, false, new UTF8Encoding(true));
        List<string> headerCells = new List<string>();
        // Columns are written in this fixed code order, not the grid's order. SymbolTypeTitle is
        // never exported, even when it is visible.
        if (IsConnectionNameVisible)
        {
            headerCells.Add(ProgramCore.Localizer["ConnectionNameColumnTitle"]);
        }
            
        if (IsSymbolNameVisible)
        {
            headerCells.Add(ProgramCore.Localizer["SymbolNameColumnTitle"]);
        }
            
        if (IsOpenTimeVisible)
        {
            headerCells.Add(ProgramCore.Localizer["OpenTimeColumnTitle"]);
        }
            
        if (IsCloseTimeVisible)
        {
            headerCells.Add(ProgramCore.Localizer["CloseTimeColumnTitle"]);
        }
            
        if (IsOpenPriceVisible)
        {
            headerCells.Add(ProgramCore.Localizer["OpenPriceColumnTitle"]);
        }
            
        if (IsClosePriceVisible)
        {
            headerCells.Add(ProgramCore.Localizer["ClosePriceColumnTitle"]);
        }
            
        if (IsSideVisible)
        {
            headerCells.Add(ProgramCore.Localizer["SideColumnTitle"]);
        }
            
        if (IsMaxQuantityVisible)
        {
            headerCells.Add(ProgramCore.Localizer["MaxQuantityColumnTitle"]);
        }
            
        if (IsProfitVisible)
        {
            headerCells.Add(ProgramCore.Localizer["ProfitColumnTitle"]);
        }
            
        if (IsFeeVisible)
        {
            headerCells.Add(ProgramCore.Localizer["FeeColumnTitle"]);
        }
            
        if (IsFinResVisible)
        {
            headerCells.Add(ProgramCore.Localizer["FinResColumnTitle"]);
        }
        sw.WriteLine(string.Join(';', headerCells));
        foreach (var deal in dealsCopy)
        {
            List<string> dataCells = new List<string>();
            // Each cell uses the same visibility test as its header, so values line up with the
            // header cells.
            if (IsConnectionNameVisible)
            {
                dataCells.Add(deal.ConnectionName);
            }
	        
            if (IsSymbolNameVisible)
            {
                dataCells.Add(deal.SymbolName);
            }
	        
            if (IsOpenTimeVisible)
            {
                dataCells.Add(UTCDateTimeConverter.Convert(deal.OpenTime));
            }
	        
            if (IsCloseTimeVisible)
            {
                dataCells.Add(UTCDateTimeConverter.Convert(deal.CloseTime));
            }
	        
            if (IsOpenPriceVisible)
            {
                // Prices, profit and fee use the deal's TickSizeFormat and quantity uses
                // StepSizeFormat, all with the invariant culture.
                dataCells.Add(deal.OpenPrice.ToString(deal.TickSizeFormat, NumericUtility.InvariantCultureInfo));
            }
	        
            if (IsClosePriceVisible)
            {
                dataCells.Add(deal.ClosePrice.ToString(deal.TickSizeFormat, NumericUtility.InvariantCultureInfo));
            }
	        
            if (IsSideVisible)
            {
                dataCells.Add(ProgramCore.Localizer[deal.Side.GetDescription()]);
            }
	        
            if (IsMaxQuantityVisible)
            {
                dataCells.Add(deal.MaxQuantity.ToString(deal.StepSizeFormat, NumericUtility.InvariantCultureInfo));
            }
	        
            if (IsProfitVisible)
            {
                dataCells.Add(deal.Profit.ToString(deal.TickSizeFormat, NumericUtility.InvariantCultureInfo));
            }
	        
            if (IsFeeVisible)
            {
                dataCells.Add(deal.Fee.ToString(deal.TickSizeFormat, NumericUtility.InvariantCultureInfo));
            }
	        
            if (IsFinResVisible)
            {
                // The fixed pattern groups thousands and keeps up to four decimals, so 1234.56789
                // becomes 1,234.5679.
                dataCells.Add(deal.FinRes.ToString("#,0.####", NumericUtility.InvariantCultureInfo));
            }
            sw.WriteLine(string.Join(';', dataCells));
        }
        sw.Flush();
    }

    #endregion

    internal async Task ClearDeals()
    {
	    // CompareExchange with equal values only reads the flag atomically, returning 1 once
	    // disposed.
	    if (Interlocked.CompareExchange(ref _isDisposed, 1, 1) == 1)
	    {
		    return;
	    }
	    
	    // The confirmation dialog needs an owning Window. When the control is not hosted in one,
	    // nothing is cleared.
	    if (TopLevel.GetTopLevel(TableControl) is not Window parentWindow)
	    {
		    return;
	    }

	    bool result = await new MessageBox(
		    ProgramCore.Localizer["ClearDealsConfirmation"],
		    ProgramCore.Localizer["Confirmation"],
		    MessageBox.ButtonsType.YesNo,
		    MessageBox.ConfirmationType.Removing).ShowDialog<bool>(parentWindow);
	    
	    if (!result)
	    {
		    return;
	    }
	    
	    // The cutoff is stored before the message is sent, so every reload triggered by the
	    // message filters out deals closed before now.
	    ProgramCore.ConfigManager.Tables.DealsClearBeforeDate = DateTime.UtcNow;
	    ProgramCore.BusService.SendMessage(this, typeof(DealsTableViewModel), new ClearDealsMessage());
    }

    protected override void InitializeFilters()
    {
        // Sorting and filters are applied before the header panel refreshes its filtered state.
        // IsInitialized is set only after all three.
        UpdateSorting();
        UpdateFilters(TableFilters, IsFiltered);
        PanelViewModel?.UpdateFilteredState();

        IsInitialized = true;
    }

    /// <summary>
    /// Rebuilds from every connection's account and replaces the whole list, because UpdateTable is
    /// called with clear set.
    /// </summary>
    protected override void InitializeData()
    {
        var deals = new List<DealRecord>();
        foreach (IExchange exchange in TradingCore.ExchangeStorage)
        {
            foreach (IExchangeUserConnection connection in exchange.UserConnections)
            {
                foreach (var deal in connection.Account.GetDeals())
                {
                    if (!IsDealNeedUpdate(deal))
                    {
                        continue;
                    }
                    var dr = new DealRecord(deal, connection.Settings.Title);
                    deals.Add(dr);
                }
            }
        }
        UpdateTable(deals, true);
    }

    protected override void ProcessMessage(BusMessage message)
    {
        if (message == null)
        {
            return;
        }

        // A message from a deals table only matters when it is a clear request; any other value
        // from a deals table is ignored.
        if (message.Sender is DealsTableViewModel)
        {
            if (message.Value is ClearDealsMessage)
            {
                InitializeData();
            }
            return;
        }

        if (message.Sender is ExchangeAccount)
        {
            // Without a control, account messages are dropped for single deals and batches alike.
            if (TableControl == null)
            {
                return;
            }
            if (message.Value is Deal deal)
            {
                // A deal whose connection is not found yields null and is skipped. Unlike the
                // batch path, this path does not apply the IsDealNeedUpdate date test.
                DealRecord dr = WrapDealToRecord(deal);
                if (dr == null)
                {
                    return;
                }
                // Invoke runs synchronously on the UI thread, so the record is in Deals before the
                // refresh request.
                Dispatcher.UIThread.Invoke(() =>
                {
                    lock (_dealsLocker)
                    {
                        Deals.Add(dr);
                    }
                });
                // During batch loading the refresh is left to whatever ends the batch.
                if (!IsBatchLoading)
                {
                    RequestRefresh();
                }
                return;
            }
            if (message.Value is Deal[] deals)
            {
                var drs = deals.Where(IsDealNeedUpdate).Select(WrapDealToRecord).Where(dr => dr != null).ToList();
                // Batches are appended; the existing records stay.
                UpdateTable(drs, false);
            }
        }
    }

    protected override void InitializeColumnsSettings()
    {
        // One visibility property per column, in the same order as the positions attached below.
        ColumnsVisibilityPropertiesName = new List<string>()
        {
            nameof(IsConnectionNameVisible),
            nameof(IsSymbolTypeTitleVisible),
            nameof(IsSymbolNameVisible),
            nameof(IsOpenTimeVisible),
            nameof(IsCloseTimeVisible),
            nameof(IsOpenPriceVisible),
            nameof(IsClosePriceVisible),
            nameof(IsSideVisible),
            nameof(IsMaxQuantityVisible),
            nameof(IsProfitVisible),
            nameof(IsFeeVisible),
            nameof(IsFinResVisible),
        };
        
        bool needInitialization = false;
        // A widget with no shared Deals entry gets a new one and must be filled. An existing but
        // empty dictionary, shared or per-instance, is filled through the second branch.
        if (IsWidget && !ProgramCore.ConfigManager.Tables.ColumnsInfo.ContainsKey(TableType.Deals))
        {
            ProgramCore.ConfigManager.Tables.ColumnsInfo.Add(
                TableType.Deals, new AvaloniaDictionary<string, TableColumnInfo>());
            needInitialization = true;
        }
        else if (ColumnsInfo.Count == 0)
        {
            needInitialization = true;
        }

        if (needInitialization)
        {
            // Twelve columns at positions 0 through 11; LoadFromDB reuses position 1 for
            // SymbolTypeTitle.
            AttachColumnSettings(nameof(DealRecord.ConnectionName), 0);
            AttachColumnSettings(nameof(DealRecord.SymbolTypeTitle), 1);
            AttachColumnSettings(nameof(DealRecord.SymbolName), 2);
            AttachColumnSettings(nameof(DealRecord.OpenTime), 3);
            AttachColumnSettings(nameof(DealRecord.CloseTime), 4);
            AttachColumnSettings(nameof(DealRecord.OpenPrice), 5);
            AttachColumnSettings(nameof(DealRecord.ClosePrice), 6);
            AttachColumnSettings(nameof(DealRecord.Side), 7);
            AttachColumnSettings(nameof(DealRecord.MaxQuantity), 8);
            AttachColumnSettings(nameof(DealRecord.Profit), 9);
            AttachColumnSettings(nameof(DealRecord.Fee), 10);
            AttachColumnSettings(nameof(DealRecord.FinRes), 11);
        }
        
        if (TableControl != null)
        {
            // Widths are pushed to the grid only when a control exists.
            LoadWidthFromColumnsInfo(ColumnsInfo.Values.ToList(), TableControl.DataGrid);
        }
    }

    private static bool IsDealNeedUpdate(Deal deal)
    {
        var now = DateTime.UtcNow;
        // Compares the year, month and day of DateTime.UtcNow with those of CloseTime as stored. A
        // deal closed late on the previous day is rejected even if it closed only minutes before
        // midnight.
        if (now.Day != deal.CloseTime.Day || now.Month != deal.CloseTime.Month || now.Year != deal.CloseTime.Year)
        {
            return false;
        }
        // A null cutoff means nothing has been cleared. Otherwise only deals closed strictly
        // before the cutoff are rejected.
        if (ProgramCore.ConfigManager.Tables.DealsClearBeforeDate.HasValue &&  deal.CloseTime < ProgramCore.ConfigManager.Tables.DealsClearBeforeDate)
        {
            return false;
        }
        return true;
    }
    
    private static IExchangeUserConnection GetDealConnection(Deal deal)
    {
        // Looks the id up in each exchange's connections and takes the first non-null result, or
        // null if none match.
        return TradingCore.ExchangeStorage.Select(e => e.UserConnections[deal.ConnectionId]).FirstOrDefault(c => c != null);
    }

    private static DealRecord WrapDealToRecord(Deal deal)
    {
	    IExchangeUserConnection connection = GetDealConnection(deal);
	    if (connection != null)
	    {
		    return new DealRecord(deal, connection.Settings.Title);
	    }
        
	    return null;
    }

    private string GetDealsListText()
    {
        StringBuilder sb = new StringBuilder();
        // Includes every record's ToString line, whatever the column visibility or filters.
        foreach (DealRecord t in Deals)
        {
            sb.AppendLine(t.ToString());
        }
        return sb.ToString();
    }

    private void Clock_OnNewDayBegun(object sender, DateTime e)
    {
        // Clearing the cutoff before reloading lets the new day's deals through. The day check in
        // IsDealNeedUpdate then drops the previous day's records.
        ProgramCore.ConfigManager.Tables.DealsClearBeforeDate = null;
        InitializeData();
    }

    private void General_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only a TimeZone change matters here, matched ordinally.
        if (!string.Equals(e.PropertyName, "TimeZone", StringComparison.Ordinal))
        {
            return;
        }
        lock (_dealsLocker)
        {
            foreach (DealRecord dr in Deals)
            {
                // Records are notified under the lock so deals added meanwhile are not missed
                // mid-enumeration.
                dr.OnTimeZoneChanged();
            }
        }
    }
    
    private void RenameCommand_Execute()
    {
        IsRenamingMode = !IsRenamingMode;
    }

    private void UpdateTable(List<DealRecord> drs, bool clear)
    {
        // Skips the UI-thread round trip when there is nothing to add and nothing to clear. With
        // clear set, an empty list and a non-empty Deals still empties the table.
        if (drs.Count > 0 || Deals.Count > 0)
        {
            // Invoke blocks the caller until the UI thread has applied the change.
            Dispatcher.UIThread.Invoke(() =>
            {
                lock (_dealsLocker)
                {
                    if (clear)
                    {
                        Deals.Clear();
                    }

                    foreach (DealRecord dr in drs)
                    {
                        Deals.Add(dr);
                    }
                }
            });
        }
    }
}

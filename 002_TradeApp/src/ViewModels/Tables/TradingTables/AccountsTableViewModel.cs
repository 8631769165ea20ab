/*
 * Keeps a grid of Prop exchange portfolios, one AccountRecord per account and board pair.
 * InitializeData rebuilds the list from every Prop connection, and ProcessMessage then updates or
 * adds single records as portfolio bus messages arrive. New records are posted to the UI thread.
 * _lockerRecordsRow guards the list against concurrent readers and writers. In widget mode, sort
 * state and column settings live in shared application config; otherwise they live in per-instance
 * fields, persisted through SaveToDB and LoadFromDB. Dispose sets _isDisposed once, and posted
 * callbacks check that flag before touching the lock it disposes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Controls.Tables;
using TradeApp.Models.Tables;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using Avalonia.Threading;
using TradeApp.Core.Interfaces;

namespace TradeApp.ViewModels.Tables.TradingTables;

internal sealed class AccountsTableViewModel : BaseTableViewModel, IPropBraroroPortfolioListener, IWindowViewModel, IRenameViewModel
{
    private readonly AvaloniaDictionary<string, TableColumnInfo> _widgetsColumnsInfo = [];
    private readonly AvaloniaList<AccountRecord> _accounts = [];
    /// <summary>
    /// Chosen by the constructor and never changed; it decides where sort state and column settings
    /// are read from and written to.
    /// </summary>
    private readonly bool _isWidget;

    private int _tableSortColumn = -1;
    private ListSortDirectionEnum _sortingMode = ListSortDirectionEnum.None;
    private bool _isRenamingMode;

    /// <summary>
    /// Used as a 0/1 flag with Interlocked and Volatile so Dispose and posted UI callbacks agree
    /// across threads.
    /// </summary>
    private int _isDisposed;

    /// <summary>
    /// Taken for writing by every change to _accounts and for reading by the lookup in
    /// ProcessPortfolio.
    /// </summary>
    private ReaderWriterLockSlim _lockerRecordsRow = new();

    /// <summary>
    /// The parameterless path builds a non-widget view model with no table attached yet.
    /// </summary>
    public AccountsTableViewModel() : this(false, null) { }
    /// <summary>
    /// Passing a table control selects widget mode and initializes the table right away.
    /// </summary>
    public AccountsTableViewModel(BaseTable tableControl) : this(true, tableControl) { }
    private AccountsTableViewModel(bool isWidget, BaseTable? tableControl)
    {
        _isWidget = isWidget;

        RenameCommand = ReactiveCommand.Create(Rename);

        if (tableControl != null)
            InitializeTable(tableControl);
    }

    public Type WindowType => typeof(AccountsWindow);

    public Control? OwnerControl { get; set => field = value; }

    public bool IsHotkeysBlocked { get; set => field = value; }

    public ReactiveCommand<Unit, Unit> RenameCommand { get; set => field = value; }

    public bool IsRenamingMode
    {
        get => _isRenamingMode;
        set
        {
            // Returning on an unchanged value avoids a redundant notification and a repeated
            // hotkey state call.
            if (_isRenamingMode == value)
                return;
            _isRenamingMode = value;
            this.RaisePropertyChanged(nameof(IsRenamingMode));

            // Passes false while renaming is on and true when it ends, under the
            // "Accounts.Renaming" key.
            ProgramCore.HotKeysManager.SetState(!value, "Accounts.Renaming");
        }
    }

    // Control props
    #region
    public bool IsAccountNameVisible => ColumnsInfo["AccountName"].IsVisible;
    /// <summary>
    /// Each visibility property indexes ColumnsInfo by a key that InitializeColumnsSettings seeds,
    /// so it relies on that key being present.
    /// </summary>
    public bool IsBoardNameVisible => ColumnsInfo["BoardName"].IsVisible;
    public bool IsBalanceVisible => ColumnsInfo["Balance"].IsVisible;
    public bool IsDrawdownVisible => ColumnsInfo["Drawdown"].IsVisible;
    public bool IsBuyingPowerVisible => ColumnsInfo["BuyingPower"].IsVisible;
    public bool IsFreeMarginVisible => ColumnsInfo["FreeMargin"].IsVisible;
    public bool IsUsedMarginVisible => ColumnsInfo["UsedMargin"].IsVisible;
    public bool IsFinResVisible => ColumnsInfo["FinRes"].IsVisible;

    /// <summary>
    /// Filtering is not supported here: the getter always reports false and assignments are
    /// ignored.
    /// </summary>
    public override bool IsFiltered
    {
        get => false;
        set { }
    }

    /// <summary>
    /// In widget mode the index goes to TablesWidgetConfig, so every widget instance shares it;
    /// otherwise it stays per instance.
    /// </summary>
    public int TableSortingColumnIndex
    {
        get
        {
            return _isWidget
                ? TablesWidgetConfig.AccountsTableSortingColumnIndex
                : _tableSortColumn;
        }
        set
        {
            if (_isWidget)
            {
                TablesWidgetConfig.AccountsTableSortingColumnIndex = value;
                return;
            }
            _tableSortColumn = value;
        }
    }

    public ListSortDirectionEnum TableSortingMode
    {
        get
        {
            return _isWidget
                ? TablesWidgetConfig.AccountsTableSortingMode
                : _sortingMode;
        }
        set
        {
            if (_isWidget)
            {
                TablesWidgetConfig.AccountsTableSortingMode = value;
                return;
            }
            _sortingMode = value;
        }
    }

    /// <summary>
    /// Widget mode returns the shared config entry for TableType.Accounts; non-widget mode returns
    /// the instance's own dictionary.
    /// </summary>
    public override AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo
    {
        get
        {
            if (_isWidget)
                return ProgramCore.ConfigManager.Tables.ColumnsInfo[TableType.Accounts];
            return _widgetsColumnsInfo;
        }
    }

    public override List<DataGridFilterInfo> TableFilters { get; set => field = value; } = [];
    #endregion Control props

    public AvaloniaList<AccountRecord> Accounts => _accounts;

    internal bool IsWidget => _isWidget;

    // ========================================================================
    // ================================= PUB ==================================
    // ========================================================================

    public override void SaveToDB(LayoutDBContext context)
    {
        // The index is written with the invariant culture so that LoadFromDB's invariant parse
        // reads it back on any locale.
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingColumnIndex)), TableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingMode)), TableSortingMode.AsString()));

        context.Add(new DBSettingItem(GetPropertyID(nameof(ColumnsInfo)), DBSettingItemBase.ToString(ColumnsInfo.Values.ToList())));
    }
    public override void LoadFromDB(LayoutDBContext context)
    {
        var tableSortingColumnIndexSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingColumnIndex)));
        // An index of 8 or more, a value that fails to parse, or a missing setting all fall back
        // to -1 (no sort column).
        TableSortingColumnIndex = tableSortingColumnIndexSetting != null && int.TryParse(tableSortingColumnIndexSetting.Data, CultureInfo.InvariantCulture, out int value) && value < 8
            ? value
            : -1;

        var tableSortingModeSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingMode)));
        TableSortingMode = tableSortingModeSetting == null ? ListSortDirectionEnum.None : tableSortingModeSetting.Data.FromString(ListSortDirectionEnum.None);

        var columnsInfoSetting = context.Find<DBSettingItem>(GetPropertyID(nameof(ColumnsInfo)));
        // Stored columns are merged by name into the existing dictionary, so columns missing from
        // the stored data keep their current settings.
        foreach (var ci in columnsInfoSetting == null ? [] : TableColumnInfo.FromListString(columnsInfoSetting.Data))
            ColumnsInfo[ci.Name] = ci;

        // Runs after the merge so that width adjustments also apply to widths loaded from the
        // database.
        DeactivateFutureColumns();

        if (TableControl != null)
            BaseTableViewModel.LoadWidthFromColumnsInfo(ColumnsInfo.Values.ToList(), TableControl.DataGrid);

        // TableVisibilityViewModel
        (OwnerControl?.DataContext as TableVisibilityViewModel)?.Initialize(this);
    }

    /// <summary>
    /// Copies only into a non-widget target. Columns are cloned so the two tables do not share
    /// TableColumnInfo objects.
    /// </summary>
    public override void CopyFrom(WindowDocument source)
    {
        if (source is not AccountsTableViewModel newTable || IsWidget)
            return;

        TableSortingColumnIndex = newTable!.TableSortingColumnIndex;
        TableSortingMode = newTable.TableSortingMode;

        _widgetsColumnsInfo.Clear();
        foreach (var c in newTable.ColumnsInfo)
            _widgetsColumnsInfo[c.Key] = c.Value.Clone();
    }


    public override void Dispose()
    {
        // Exchange returns the previous value, so only the first call gets past this check.
        if (Interlocked.Exchange(ref _isDisposed, 1) == 1)
            return;

        // Rows are unlinked while the lock still exists; it is disposed right after, which is why
        // posted callbacks check _isDisposed first.
        UnlinkRecordsRow();
        _lockerRecordsRow.Dispose();

        base.Dispose();

    }

    public void UnlinkRecordsRow()
    {
        try
        {
            _lockerRecordsRow.EnterWriteLock();
            // Clears each record's Row reference under the write lock so no reader sees a
            // half-cleared list.
            foreach (var record in Accounts)
                record.Row = null;
        }
        finally
        {
            _lockerRecordsRow.ExitWriteLock();
        }
    }

    internal void OnLoaded()
    {
        IsLoaded = true;
        if (TableControl != null)
            InitializeFilters();
    }


    protected override void InitializeData()
    {
        // Records are built outside the lock; only the clear and the adds hold it.
        List<AccountRecord> accountsRecord = [];
        var con = TradingCore.ExchangeStorage[ExchangeType.Prop];
        foreach (var connection in con.UserConnections)
        {
            // Every Prop connection's account is assumed to be a PropBraroroExchangeAccount. Any
            // other type throws InvalidCastException.
            PropBraroroExchangeAccount pvAcc = (PropBraroroExchangeAccount)connection.Account;
            var accountsData = pvAcc.GetPortfolios();

            foreach (var data in accountsData)
            {
                // A missing account or board still produces a record, with an empty name.
                string accountName = pvAcc.GetAccount(data.AccountId)?.Name ?? string.Empty;
                string boardName = pvAcc.GetBoard(data.BoardId)?.Name ?? string.Empty;

                accountsRecord.Add(new AccountRecord(data, accountName, boardName));
            }
        }
        try
        {
            _lockerRecordsRow.EnterWriteLock();
            // The clear runs on the calling thread, while the refill below is posted to the UI
            // thread.
            _accounts.Clear();
        }
        finally
        {
            _lockerRecordsRow.ExitWriteLock();
        }

        // When no portfolios are found, the list simply stays empty and nothing is posted.
        if (accountsRecord.Count > 0)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The table may have been disposed before this callback runs. Entering the
                // disposed lock would fail, so the callback exits.
                if (Volatile.Read(ref _isDisposed) == 1)
                    return;
                try
                {
                    _lockerRecordsRow.EnterWriteLock();
                    foreach (var record in accountsRecord)
                        _accounts.Add(record);
                }
                finally
                {
                    _lockerRecordsRow.ExitWriteLock();
                }
            });
        }
    }

    protected override void ProcessMessage(BusMessage message)
    {
        // Messages from any other sender type, messages arriving before a table control is
        // attached, and messages after disposal are dropped.
        if (message?.Sender is not PropBraroroExchangeAccount || TableControl == null || Volatile.Read(ref _isDisposed) == 1)
            return;

        if (message.Value is PropBraroroPortfolio portfolio)
        {
            ProcessPortfolio(portfolio);
        }


        // Runs for every accepted message, whether or not its value was a portfolio.
        Refresh();

        void ProcessPortfolio(PropBraroroPortfolio data)
        {
            AccountRecord? item;
            _lockerRecordsRow.EnterReadLock();
            try
            {
                // Records are identified by the pair AccountId and BoardId; the account id alone
                // is not unique.
                item = Accounts.FirstOrDefault(existing => data.AccountId == existing.AccountId && data.BoardId == existing.BoardId);
            }
            finally
            {
                _lockerRecordsRow.ExitReadLock();
            }

            if (item != null)
            {
                // The in-place update of a known record happens after the read lock is released.
                item.Balance = data.Balance;
                item.Drawdown = data.Drawdown;
                item.BuyingPower = data.BuyingPower;
                item.FreeMargin = data.FreeMargin;
                item.UsedMargin = data.UsedMargin;
                item.FinRes = data.FinRes;

                return;
            }

            PropBraroroAccount? pvAcc = null;
            PropBraroroBoard? pvBoard = null;
            var connections = TradingCore.ExchangeStorage[ExchangeType.Prop].UserConnections;
            // Takes the first connection that knows both the account and the board. A partial
            // match is reset so it does not carry over into the next connection.
            foreach (var conn in connections)
            {
                PropBraroroExchangeAccount cAcc = (PropBraroroExchangeAccount)conn.Account;
                pvAcc = cAcc.GetAccount(data.AccountId);
                pvBoard = cAcc.GetBoard(data.BoardId);

                if (pvAcc != null && pvBoard != null)
                    break;
                pvAcc = null;
                pvBoard = null;
            }

            // A portfolio whose account or board no connection knows is dropped without creating a
            // record.
            if (pvAcc == null || pvBoard == null)
                return;

            NeedRefresh = true;

            // Custom add for UI thread.
            var accountRecord = new AccountRecord(data, pvAcc.Name, pvBoard.Name);
            Dispatcher.UIThread.Post(() =>
            {
                if (Volatile.Read(ref _isDisposed) == 1)
                    return;
                try
                {
                    _lockerRecordsRow.EnterWriteLock();
                    // Checks again under the write lock. Two messages for the same new pair can
                    // both miss the read-locked lookup, and this check makes the second one update
                    // the record instead of adding a duplicate.
                    var existing = _accounts.FirstOrDefault(r => data.AccountId == r.AccountId && data.BoardId == r.BoardId);
                    if (existing == null)
                    {
                        _accounts.Add(accountRecord);
                    }
                    else
                    {
                        existing.Balance = data.Balance;
                        existing.Drawdown = data.Drawdown;
                        existing.BuyingPower = data.BuyingPower;
                        existing.FreeMargin = data.FreeMargin;
                        existing.UsedMargin = data.UsedMargin;
                        existing.FinRes = data.FinRes;
                    }
                }
                finally
                {
                    _lockerRecordsRow.ExitWriteLock();
                }
            });
        }
    }
    /// <summary>
    /// The order of these names matches column indexes 0 to 7 used below.
    /// </summary>
    protected override void InitializeColumnsSettings()
    {
        ColumnsVisibilityPropertiesName =
        [
            nameof(IsAccountNameVisible),
            nameof(IsBoardNameVisible),
            nameof(IsBalanceVisible),
            nameof(IsDrawdownVisible),
            nameof(IsBuyingPowerVisible),
            nameof(IsFreeMarginVisible),
            nameof(IsUsedMarginVisible),
            nameof(IsFinResVisible),
        ];

        // Widget mode reads ColumnsInfo from config, so the TableType.Accounts entry is created
        // first for the getter to find.
        if (_isWidget && !ProgramCore.ConfigManager.Tables.ColumnsInfo.TryGetValue(TableType.Accounts, out _))
        {
            ProgramCore.ConfigManager.Tables.ColumnsInfo.Add(TableType.Accounts, []);
        }

        // Defaults are seeded only when nothing is stored yet, so loaded or copied column settings
        // are kept.
        if (ColumnsInfo.Count == 0)
        {
            AttachColumnSettings("AccountName", 0);
            AttachColumnSettings("BoardName", 1);
            AttachColumnSettings("Balance", 2);
            AttachColumnSettings("Drawdown", 3);
            AttachColumnSettings("BuyingPower", 4);
            AttachColumnSettings("FreeMargin", 5);
            AttachColumnSettings("UsedMargin", 6);
            AttachColumnSettings("FinRes", 7);
        }

        DeactivateFutureColumns();

        if (TableControl != null)
            BaseTableViewModel.LoadWidthFromColumnsInfo(ColumnsInfo.Values.ToList(), TableControl.DataGrid);
    }

    protected override void InitializeFilters()
    {
        // Applies the stored sort before the table is marked initialized.
        UpdateSorting();
        IsInitialized = true;
    }

    private void DeactivateFutureColumns()
    {
        // Only runs when the table has all eight columns. If every width is 150 or more, all of
        // them are reset to 80.
        if (ColumnsInfo.Count == 8)
        {
            if (ColumnsInfo.Values.All(column => column.Width >= 150))
            {
                foreach (var column in ColumnsInfo.Values)
                    column.Width = 80;
            }
        }

        // UsedMargin is then widened from exactly 80 to 100. For example, eight columns at 150 end
        // at 80 each, except UsedMargin at 100.
        if (ColumnsInfo.TryGetValue("UsedMargin", out var column3))
        {
            if (column3.Width == 80)
                column3.Width = 100;
        }
    }


    /// <summary>
    /// Bound to RenameCommand; each run flips renaming mode, which also toggles hotkeys through the
    /// IsRenamingMode setter.
    /// </summary>
    private void Rename() => IsRenamingMode = !IsRenamingMode;
}

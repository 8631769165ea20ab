using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using EnumsNET;
using ReactiveUI;
using TradeApp.Controls;
using TradeApp.Controls.Tables.Watchlist;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.Tables;
using TradeApp.Models.Tables.Watchlist;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Extensions;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Controls.SymbolsSelector;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Tables.Watchlist;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Tables.Watchlist;

/// <summary>
/// The quotes table (menu Quotes): the user's own list of symbols with last price, change, spread,
/// deals, turnover and funding from the exchanges' ticker batches. Rows come from the symbols
/// selector, a pasted ticker, a whole exchange market, another watchlist's clone and, when turned
/// on, new spot or futures listings; a clicked row is sent to the linked windows.
/// Written from its callers (the watchlist window, table, header, settings and hot-key commands,
/// DockFactory, DockingManager): no class of the program held it under another name.
/// </summary>
internal sealed class WatchlistViewModel : WindowDocument, ITableViewModel, IWindowViewModel, IDisposable, IRenameViewModel,
    ISymbolsSelector, IBusListener, IBusSender, IBatchTickersListener, ILinkSender
{
    /// <summary>
    /// Separates the symbols' layout strings in the saved list; a layout string itself uses '/'.
    /// </summary>
    private const char SymbolsSeparator = ';';

    /// <summary>
    /// Taken around every walk or change of Watchlist, because rows are added, removed and updated
    /// from several callers.
    /// </summary>
    private readonly Lock _lockRows = new();
    /// <summary>
    /// Same order as the columns in PrepareColumnsInfo. UpdateVisibility takes the first name
    /// containing a column name, so this order decides which property is raised when a column name
    /// appears in more than one.
    /// </summary>
    private readonly List<string> _columnsVisibilityPropertiesName;
    private readonly CancellationTokenSource _messagesCancellation = new();

    /// <summary>
    /// Saved symbols whose exchange had not loaded its symbols yet; they are added on
    /// OnSymbolsLoaded.
    /// </summary>
    private readonly List<WatchlistSymbolLayout> _pendingLayouts = [];

    private bool _isRenaming;
    private bool _isDisposed;
    private bool _isFiltered;
    private bool _isFavoriteEditing;
    private bool _isSpotListingsEnabled;
    private bool _isFuturesListingsEnabled;
    private WatchlistRecord? _selectedRecord;
    private IHighlghtedTab? _tab;

    public WatchlistViewModel()
    {
        HotkeyType = HotkeyType.Watchlist;

        SymbolsSelectorViewModel = new SymbolsSelectorViewModel(this);
        RenameCommand = ReactiveCommand.Create(() => { IsRenamingMode = !IsRenamingMode; });
        ClearWatchlistCommand = ReactiveCommand.Create(ClearWatchlist);
        RemoveSymbol = ReactiveCommand.Create<WatchlistRecord>(record => RemoveRecords([record]));
        AddSymbolsCommand = ReactiveCommand.Create<IReadOnlyList<Symbol>>(symbols => AddSymbols(symbols));
        CreateSymbolsGroupCommand = ReactiveCommand.Create<WatchlistRecord>(record =>
        {
            MainWindowViewModel? window = ProgramCore.DockingManager.ActiveWindow;
            // Without an active main window there is nowhere to open the group tab, so the click
            // does nothing.
            if (window == null) return;

            ProgramCore.DockingManager.OpenGroupTab(window, record.Symbol.GroupName, false);
        });

        _columnsVisibilityPropertiesName =
        [
            nameof(IsFavoriteVisible),
            nameof(IsExchangeNameVisible),
            nameof(IsSymbolTypeTitleVisible),
            nameof(IsSymbolNameVisible),
            nameof(IsChangePercentVisible),
            nameof(IsLastPriceVisible),
            nameof(IsSpreadPercentVisible),
            nameof(IsDealsCountVisible),
            nameof(IsTurnoverVisible),
            nameof(IsFundingPercentVisible),
            nameof(IsFundingDateVisible)
        ];
        // Must run before any Is...Visible getter is read. Each getter indexes ColumnsInfo by a
        // column name, and the indexer throws for a missing name.
        PrepareColumnsInfo();

        // Ticker batches arrive on the bus; they are read in order on one background loop and
        // applied to the rows on the UI thread.
        ((IBusListener)this).InitListener();
        ProgramCore.BusService.Subscribe(this);
        // Messages is read without a null check, so the channel must be set up before this loop
        // starts.
        _ = ReadMessagesAsync(_messagesCancellation.Token);

        // Both handlers are removed in Dispose. While attached, the symbols manager keeps this
        // watchlist reachable.
        TradingCore.SymbolsManager.OnListing += SymbolsManager_OnListing;
        TradingCore.SymbolsManager.OnSymbolsLoaded += SymbolsManager_OnSymbolsLoaded;
    }

    #region Properties

    public Type WindowType => typeof(WatchlistWindow);

    public Control? OwnerControl { get; set; }

    public bool IsHotkeysBlocked { get; set; }

    public ReactiveCommand<Unit, Unit> RenameCommand { get; set; }

    public ReactiveCommand<Unit, Unit> ClearWatchlistCommand { get; }

    public ReactiveCommand<WatchlistRecord, Unit> RemoveSymbol { get; }

    public ReactiveCommand<WatchlistRecord, Unit> CreateSymbolsGroupCommand { get; }

    public ReactiveCommand<IReadOnlyList<Symbol>, Unit> AddSymbolsCommand { get; }

    public bool IsRenamingMode
    {
        get => _isRenaming;
        set
        {
            // Setting the same value again returns here, so hot keys are not switched twice.
            if (_isRenaming == value) return;

            _isRenaming = value;
            this.RaisePropertyChanged();
            // Typed keys go to the title editor while renaming.
            ProgramCore.HotKeysManager.SetState(!value, "Watchlist.Renaming");
        }
    }

    /// <summary>
    /// The rows, in the order they were added; the grid sorts its own view of them.
    /// </summary>
    public AvaloniaList<WatchlistRecord> Watchlist { get; } = [];

    public bool HasRecords => Watchlist.Count > 0;

    public SymbolsSelectorViewModel SymbolsSelectorViewModel { get; set; }

    internal string SymbolsSelectorId => "WatchlistSymbolsSelector" + Id;

    /// <summary>
    /// Null while no row is selected; SendLinkMessage then sends nothing.
    /// </summary>
    public Symbol? Symbol => _selectedRecord?.Symbol;

    public SymbolFilterType SymbolFilterType { get; set; } = SymbolFilterType.All;

    public bool UseConnection => false;

    public string SenderID => Id;

    public string SenderName => Title;

    public bool IsSingleItem => false;

    public long ConditionHash { get; set; }

    public long AdditionalConditionHash { get; set; } = long.MaxValue;

    public Channel<BusMessage>? Messages { get; set; }

    public Channel<Ticker>? TickerMessages { get; set; }

    public Channel<Tick>? TickMessages { get; set; }

    public List<string> ColumnsVisibilityPropertiesName => _columnsVisibilityPropertiesName;

    public AvaloniaDictionary<string, TableColumnInfo> ColumnsInfo { get; } = new();

    public List<DataGridFilterInfo> TableFilters { get; private set; } = [];

    public TableVisibilityViewModel TableVisibilityViewModel { get; private set; } = null!;

    /// <summary>
    /// -1 means no sorting column. OnLoaded also treats any index past the grid's columns as none.
    /// </summary>
    public int TableSortingColumnIndex { get; set; } = -1;

    public ListSortDirectionEnum TableSortingMode { get; set; } = ListSortDirectionEnum.None;

    /// <summary>
    /// The row selected when the layout was saved; -1 when none.
    /// </summary>
    public int TableSelectedSymbolHash { get; set; } = -1;

    /// <summary>
    /// Whether the filter row of the grid is shown.
    /// </summary>
    public bool IsFiltered
    {
        get => _isFiltered;
        set
        {
            if (_isFiltered == value) return;

            _isFiltered = value;
            // Before the window is attached there is no table; OnAttachedToVisualTree copies the
            // value over then.
            if (TableControl != null)
                TableControl.IsFiltered = value;

            this.RaisePropertyChanged();
            // IsFilterEnabled reads IsFiltered, so bindings to it must hear of the change too.
            this.RaisePropertyChanged(nameof(IsFilterEnabled));
        }
    }

    /// <summary>
    /// The header's filter toggle.
    /// </summary>
    public bool IsFilterEnabled
    {
        get => IsFiltered;
        set => IsFiltered = value;
    }

    /// <summary>
    /// The filter button stands out while any column filter holds text.
    /// </summary>
    public SolidColorBrush FilterButtonBackground => HasFilterText
        ? ColorsUtility.GetBrush("prime_button_bg_brush")
        : ColorsUtility.GetBrush("secondary_button_bg_brush");

    public SolidColorBrush FilterButtonHoverBackground => HasFilterText
        ? ColorsUtility.GetBrush("prime_button_hover_bg_brush")
        : ColorsUtility.GetBrush("secondary_button_hover_bg_brush");

    /// <summary>
    /// While the favourite colour drop-down is open, the grid is not re-sorted under the user.
    /// </summary>
    public bool IsFavoriteEditing
    {
        get => _isFavoriteEditing;
        set
        {
            if (_isFavoriteEditing == value) return;

            _isFavoriteEditing = value;
            // Closing the editor refreshes the grid so its order catches up with favourites
            // changed while it was open.
            if (!value)
                TableControl?.Refresh();
        }
    }

    /// <summary>
    /// New spot listings are added to this watchlist.
    /// </summary>
    public bool IsSpotListingsEnabled
    {
        get => _isSpotListingsEnabled;
        set
        {
            if (_isSpotListingsEnabled == value) return;

            _isSpotListingsEnabled = value;
            this.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// New futures listings are added to this watchlist.
    /// </summary>
    public bool IsFuturesListingsEnabled
    {
        get => _isFuturesListingsEnabled;
        set
        {
            if (_isFuturesListingsEnabled == value) return;

            _isFuturesListingsEnabled = value;
            this.RaisePropertyChanged();
        }
    }

    public bool IsFavoriteVisible => ColumnsInfo[nameof(WatchlistRecord.Favorite)].IsVisible;
    public bool IsExchangeNameVisible => ColumnsInfo[nameof(WatchlistRecord.ExchangeName)].IsVisible;
    public bool IsSymbolTypeTitleVisible => ColumnsInfo[nameof(WatchlistRecord.SymbolTypeTitle)].IsVisible;
    public bool IsSymbolNameVisible => ColumnsInfo[nameof(WatchlistRecord.SymbolName)].IsVisible;
    public bool IsChangePercentVisible => ColumnsInfo[nameof(WatchlistRecord.ChangePercent)].IsVisible;
    public bool IsLastPriceVisible => ColumnsInfo[nameof(WatchlistRecord.LastPrice)].IsVisible;
    public bool IsSpreadPercentVisible => ColumnsInfo[nameof(WatchlistRecord.SpreadPercent)].IsVisible;
    public bool IsDealsCountVisible => ColumnsInfo[nameof(WatchlistRecord.DealsCount)].IsVisible;
    public bool IsTurnoverVisible => ColumnsInfo[nameof(WatchlistRecord.Turnover)].IsVisible;
    public bool IsFundingPercentVisible => ColumnsInfo[nameof(WatchlistRecord.FundingPercent)].IsVisible;
    public bool IsFundingDateVisible => ColumnsInfo[nameof(WatchlistRecord.FundingDate)].IsVisible;

    private bool HasFilterText => TableFilters.Exists(x => !string.IsNullOrWhiteSpace(x.FilterText));

    private WatchlistWindow? Window => OwnerControl as WatchlistWindow;

    private WatchlistTable? TableControl => Window?.TableControl;

    #endregion

    #region Rows

    /// <summary>
    /// Adds the symbols not listed yet, subscribes their tickers and returns how many were added.
    /// </summary>
    internal int AddSymbols(IEnumerable<Symbol> symbols, FavoriteGroupEnum favoriteGroup = FavoriteGroupEnum.None)
    {
        List<WatchlistRecord> added = [];
        using (_lockRows.EnterScope())
        {
            // Keys are compared ordinally, so both rows already listed and repeats within symbols
            // are skipped. For example, a list holding A given A, B, B adds B once and returns 1.
            // The favourite group applies to new rows only; existing rows keep theirs.
            HashSet<string> keys = new(Watchlist.Select(x => x.Key), StringComparer.Ordinal);
            foreach (Symbol symbol in symbols)
            {
                WatchlistRecord record = new(symbol) { FavoriteGroup = favoriteGroup };
                if (keys.Add(record.Key))
                    added.Add(record);
            }

            Watchlist.AddRange(added);
        }

        // Nothing new was added, so there is no subscription and no notification.
        if (added.Count == 0) return 0;

        // Only the new rows are subscribed, outside the lock; rows already listed keep their
        // stream.
        Subscribe(added, true);
        this.RaisePropertyChanged(nameof(HasRecords));
        return added.Count;
    }

    /// <summary>
    /// A symbol dropped on the table.
    /// </summary>
    internal void AddSymbol(Symbol symbol) => AddSymbols([symbol]);

    internal void RemoveRecords(IReadOnlyCollection<WatchlistRecord> records)
    {
        using (_lockRows.EnterScope())
        {
            foreach (WatchlistRecord record in records)
            {
                Watchlist.Remove(record);
                record.Row = null!;
            }
        }

        // A removed row can no longer be the selection, so Symbol stops returning its symbol.
        if (_selectedRecord != null && records.Contains(_selectedRecord))
            _selectedRecord = null;

        Subscribe(records, false);
        this.RaisePropertyChanged(nameof(HasRecords));
    }

    /// <summary>
    /// Removes the rows selected in the grid (hot key).
    /// </summary>
    internal void RemoveSelected()
    {
        // Copied to a list before any row is removed, because removal changes the grid's selected
        // items.
        List<WatchlistRecord>? selected = TableControl?.DataGrid.SelectedItems.OfType<WatchlistRecord>().ToList();
        if (selected is { Count: > 0 })
            RemoveRecords(selected);
    }

    internal void ClearWatchlist()
    {
        List<WatchlistRecord> all;
        using (_lockRows.EnterScope())
        {
            // A copy is needed because RemoveRecords removes from Watchlist while it walks the
            // records it was given.
            all = [.. Watchlist];
        }

        RemoveRecords(all);
    }

    public void UnlinkRecordsRow()
    {
        using (_lockRows.EnterScope())
        {
            foreach (WatchlistRecord record in Watchlist)
                record.Row = null!;
        }
    }

    /// <summary>
    /// A row chosen by the user's click is sent to the linked windows even when it was already
    /// selected; a selection moved by the grid is sent only when it changes the row.
    /// </summary>
    internal void UpdateSelected(WatchlistRecord? record, bool isUserClick)
    {
        // Compared by reference, so the same record clicked again counts as unchanged.
        bool changed = !ReferenceEquals(_selectedRecord, record);
        _selectedRecord = record;

        // A null record clears the selection without sending a link message.
        if (record != null && (isUserClick || changed))
            SendLinkMessage(false);
    }

    /// <summary>
    /// Ticker fields the batch does not carry keep their last value.
    /// </summary>
    internal void ApplyTickers(IReadOnlyDictionary<Symbol, Ticker> updates)
    {
        using (_lockRows.EnterScope())
        {
            foreach (WatchlistRecord record in Watchlist)
            {
                // Rows without an entry in this batch are left as they are.
                if (!updates.TryGetValue(record.Symbol, out Ticker ticker))
                    continue;

                // Each null field of the ticker keeps the row's previous value. The spread
                // likewise stays when the bid or ask is missing or not positive.
                record.LastPriceLong = ticker.LastPrice ?? record.LastPriceLong;
                record.ChangePercent = ticker.PriceChangePercent ?? record.ChangePercent;
                record.DealsCount = ticker.TotalTrades ?? record.DealsCount;
                record.Turnover = ticker.Turnover ?? record.Turnover;
                record.SpreadPercent = GetSpreadPercent(ticker.BestBid, ticker.BestAsk) ?? record.SpreadPercent;
                // Called for every row the batch touches, whether or not funding data came with
                // it.
                record.RaiseFundingInfoChanged();
            }
        }
    }

    /// <summary>
    /// Spread between best ask and best bid in percent of the bid: bid 100, ask 101 gives 1.
    /// </summary>
    internal static decimal? GetSpreadPercent(decimal? bestBid, decimal? bestAsk)
    {
        // The pattern "is not > 0m" matches null, zero and negative values, so the division below
        // never has a zero divisor.
        if (bestBid is not > 0m || bestAsk is not > 0m)
            return null;

        // A crossed book gives a negative result: bid 100, ask 99 gives -1.
        return (bestAsk.Value - bestBid.Value) / bestBid.Value * 100m;
    }

    /// <summary>
    /// One menu item a market (exchange and symbol type) that has symbols, adding all of them.
    /// </summary>
    internal List<Control> CreateAddSymbolSubMenuItems()
    {
        List<Control> items = [];
        foreach (IExchange exchange in TradingCore.ExchangeStorage)
        {
            foreach (IGrouping<SymbolType, Symbol> market in exchange.SymbolStorage.GetSymbols()
                         .GroupBy(x => x.Type)
                         .OrderBy(x => x.Key))
            {
                // Materialised now, so the item adds the symbols the exchange had when the menu
                // was built.
                Symbol[] symbols = [.. market];
                items.Add(new ContextMenuItem
                {
                    ItemText = { Text = $"{exchange.Title} {market.Key.GetLabel()}" },
                    Command = AddSymbolsCommand,
                    CommandParameter = symbols
                });
            }
        }

        return items;
    }

    internal void OpenInstrumentSelector(string? titleFilter)
    {
        Window?.HeaderPanel.OpenSymbolsSelector(titleFilter);
    }

    /// <summary>
    /// Opens the symbols selector filtered by the ticker held in the clipboard.
    /// </summary>
    internal async void PasteTickerFromClipboard()
    {
        Avalonia.Input.Platform.IClipboard? clipboard = TopLevel.GetTopLevel(OwnerControl)?.Clipboard;
        // When OwnerControl is not under a top level there is no clipboard, and nothing happens.
        if (clipboard == null)
            return;

        // An exception escaping an async void method cannot be observed by its caller, so every
        // failure is logged here.
        try
        {
            // ConfigureAwait(false) may resume off the UI thread, so opening the selector is
            // dispatched back to it.
            string? text = await clipboard.TryGetTextAsync().ConfigureAwait(false);
            text = StringUtility.TrimInvisible(text ?? string.Empty);

            if (!string.IsNullOrWhiteSpace(text))
                await Dispatcher.UIThread.InvokeAsync(() => OpenInstrumentSelector(text));
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, e);
        }
    }

    /// <summary>
    /// Shows the grid's filter row (hot key).
    /// </summary>
    internal void ActivateFilter()
    {
        IsFiltered = true;
    }

    internal void UpdateFilterToggle()
    {
        this.RaisePropertyChanged(nameof(FilterButtonBackground));
        this.RaisePropertyChanged(nameof(FilterButtonHoverBackground));
    }

    internal void OnAppThemeUpdated()
    {
        using (_lockRows.EnterScope())
        {
            foreach (WatchlistRecord record in Watchlist)
                record.UpdateChangePercentBrush();
        }

        UpdateFilterToggle();
    }

    internal void SetupTab(IHighlghtedTab? tab)
    {
        _tab = tab;
    }

    #endregion

    #region View

    internal void OnAttachedToVisualTree()
    {
        WatchlistTable? table = TableControl;
        if (table == null) return;

        BaseTableViewModel.LoadWidthFromColumnsInfo(ColumnsInfo.Values.ToList(), table.DataGrid);
        table.IsFiltered = IsFiltered;
        // Raising each visibility property makes the new grid's column bindings read the current
        // values.
        foreach (string name in _columnsVisibilityPropertiesName)
            this.RaisePropertyChanged(name);
    }

    /// <summary>
    /// Restores the saved sorting, filters and selected row once the grid is built.
    /// </summary>
    internal void OnLoaded()
    {
        WatchlistTable? table = TableControl;
        if (table == null) return;

        // A saved index of -1, or one outside the current columns, restores no sorting column.
        table.LastSortingColumn = TableSortingColumnIndex >= 0 && TableSortingColumnIndex < table.DataGrid.Columns.Count
            ? table.DataGrid.Columns[TableSortingColumnIndex]
            : null;
        table.CurrentSortDirection = TableSortingMode;
        table.RestoreSorting();

        BaseTableViewModel.LoadFiltersFromSettings(TableFilters, table.DataGrid);
        UpdateFilterToggle();

        // Matched by symbol hash; when no row matches, nothing is selected.
        WatchlistRecord? selected = Watchlist.FirstOrDefault(x => x.SymbolHash == TableSelectedSymbolHash);
        if (selected != null)
            table.DataGrid.SelectedItem = selected;
    }

    public void Highlight(bool isActive)
    {
        Window?.Highlight(isActive);
        _tab?.HighlightTab(isActive);
    }

    public void SendLinkMessage(bool raisedByActiveWindow, bool isTriggeredByLink = false)
    {
        Symbol? symbol = Symbol;
        if (symbol == null) return;

        ProgramCore.BusService.SendMessage(this, typeof(ILinkListener), new SymbolLinkMessage(symbol, raisedByActiveWindow) { IsTriggeredByLink = isTriggeredByLink });
    }

    public void SelectSymbol(SelectedSymbolArgs e)
    {
        if (e.Symbol != null)
            AddSymbols([e.Symbol]);
    }

    public void UpdateVisibility(string columnName)
    {
        // Matched by substring: "Turnover" raises IsTurnoverVisible. The first name in list order
        // wins.
        string? visibilityProperty = _columnsVisibilityPropertiesName.Find(item => item.Contains(columnName, StringComparison.Ordinal));
        if (visibilityProperty != null)
            this.RaisePropertyChanged(visibilityProperty);
    }

    public bool IsSenderReceiving(IBusSender sender) => true;

    #endregion

    #region Layout

    public override void SaveToDB(LayoutDBContext context)
    {
        List<string> layouts;
        using (_lockRows.EnterScope())
        {
            // One layout string per row, in list order.
            layouts = Watchlist.Select(WatchlistSymbolLayout.ToString).ToList();
        }

        // Symbols whose exchange never loaded keep their place in the saved list.
        layouts.AddRange(_pendingLayouts.Select(x => x.ToString()));

        context.Add(new DBSettingItem(GetPropertyID("Symbols"), string.Join(SymbolsSeparator, layouts)));
        // Numbers are written in the invariant culture so they parse the same under any locale.
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingColumnIndex)), TableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableSortingMode)), TableSortingMode.AsString()));
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableSelectedSymbolHash)), TableSelectedSymbolHash.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(GetPropertyID(nameof(ColumnsInfo)), DBSettingItemBase.ToString(ColumnsInfo.Values.ToList())));
        context.Add(new DBSettingItem(GetPropertyID(nameof(TableFilters)), DBSettingItemBase.ToString(TableFilters)));
        context.Add(new DBSettingItem(GetPropertyID(nameof(IsFiltered)), IsFiltered.ToString()));
        context.Add(new DBSettingItem(GetPropertyID(nameof(IsSpotListingsEnabled)), IsSpotListingsEnabled.ToString()));
        context.Add(new DBSettingItem(GetPropertyID(nameof(IsFuturesListingsEnabled)), IsFuturesListingsEnabled.ToString()));
    }

    public override void LoadFromDB(LayoutDBContext context)
    {
        string? symbols = context.Find<DBSettingItem>(GetPropertyID("Symbols"))?.Data;
        if (!string.IsNullOrEmpty(symbols))
            RestoreSymbols(symbols.Split(SymbolsSeparator, StringSplitOptions.RemoveEmptyEntries).Select(x => new WatchlistSymbolLayout(x)));

        string? data = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingColumnIndex)))?.Data;
        // A missing or unreadable value falls back to -1, meaning no sorting column; the selected
        // hash below does the same.
        TableSortingColumnIndex = int.TryParse(data, CultureInfo.InvariantCulture, out int index) ? index : -1;

        data = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSortingMode)))?.Data;
        TableSortingMode = data == null ? ListSortDirectionEnum.None : data.FromString(ListSortDirectionEnum.None);

        data = context.Find<DBSettingItem>(GetPropertyID(nameof(TableSelectedSymbolHash)))?.Data;
        TableSelectedSymbolHash = int.TryParse(data, CultureInfo.InvariantCulture, out int hash) ? hash : -1;

        data = context.Find<DBSettingItem>(GetPropertyID(nameof(ColumnsInfo)))?.Data;
        if (data != null)
        {
            // Saved columns replace the defaults by name; columns missing from the saved data keep
            // their defaults.
            foreach (TableColumnInfo column in TableColumnInfo.FromListString(data))
                ColumnsInfo[column.Name] = column;
            TableVisibilityViewModel.Initialize(this);
        }

        data = context.Find<DBSettingItem>(GetPropertyID(nameof(TableFilters)))?.Data;
        TableFilters = data == null ? [] : DataGridFilterInfo.FromListString(data);

        // Missing or unreadable flags load as false. They are set through the properties, so an
        // attached table and the header are updated.
        IsFiltered = bool.TryParse(context.Find<DBSettingItem>(GetPropertyID(nameof(IsFiltered)))?.Data, out bool isFiltered) && isFiltered;
        IsSpotListingsEnabled = bool.TryParse(context.Find<DBSettingItem>(GetPropertyID(nameof(IsSpotListingsEnabled)))?.Data, out bool spot) && spot;
        IsFuturesListingsEnabled = bool.TryParse(context.Find<DBSettingItem>(GetPropertyID(nameof(IsFuturesListingsEnabled)))?.Data, out bool futures) && futures;
    }

    /// <summary>
    /// A clone takes the rows with their favourite groups, the columns, sorting and filters.
    /// </summary>
    public override void CopyFrom(WindowDocument source)
    {
        if (source is not WatchlistViewModel watchlist)
            return;

        List<WatchlistRecord> records;
        using (watchlist._lockRows.EnterScope())
        {
            records = [.. watchlist.Watchlist];
        }

        // Grouped because AddSymbols applies one favourite group to everything it adds. A row
        // already in this watchlist keeps its own group.
        foreach (IGrouping<FavoriteGroupEnum, WatchlistRecord> group in records.GroupBy(x => x.FavoriteGroup))
            AddSymbols(group.Select(x => x.Symbol), group.Key);

        foreach (KeyValuePair<string, TableColumnInfo> column in watchlist.ColumnsInfo)
            ColumnsInfo[column.Key] = column.Value.Clone();
        TableVisibilityViewModel.Initialize(this);

        TableSortingColumnIndex = watchlist.TableSortingColumnIndex;
        TableSortingMode = watchlist.TableSortingMode;
        TableFilters = [.. watchlist.TableFilters];
        IsFiltered = watchlist.IsFiltered;
        IsSpotListingsEnabled = watchlist.IsSpotListingsEnabled;
        IsFuturesListingsEnabled = watchlist.IsFuturesListingsEnabled;
    }

    /// <summary>
    /// Symbols of exchanges that have loaded are added now, the rest wait for OnSymbolsLoaded.
    /// </summary>
    internal void RestoreSymbols(IEnumerable<WatchlistSymbolLayout> layouts)
    {
        List<WatchlistSymbolLayout> waiting = [];
        foreach (IGrouping<FavoriteGroupEnum, WatchlistSymbolLayout> group in layouts.GroupBy(x => x.FavoriteGroup))
        {
            List<Symbol> found = [];
            foreach (WatchlistSymbolLayout layout in group)
            {
                // An unknown exchange and a symbol missing from its storage are both left waiting.
                Symbol? symbol = TradingCore.ExchangeStorage.GetRelatedExchange(layout.Exchange)?.SymbolStorage[layout.Name, layout.Type];
                if (symbol != null)
                    found.Add(symbol);
                else
                    waiting.Add(layout);
            }

            // AddSymbols skips rows already listed, so restoring the same layouts again adds
            // nothing twice.
            AddSymbols(found, group.Key);
        }

        // The pending list is replaced, not appended to, so it holds exactly the layouts still
        // missing after this call.
        _pendingLayouts.Clear();
        _pendingLayouts.AddRange(waiting);
    }

    #endregion

    #region Handlers

    private async Task ReadMessagesAsync(CancellationToken token)
    {
        try
        {
            // The loop ends when the channel completes and WaitToReadAsync returns false. It also
            // ends on cancellation, which throws and is swallowed below.
            while (!token.IsCancellationRequested && await Messages!.Reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                while (Messages.Reader.TryRead(out BusMessage? message))
                {
                    // Other bus messages are read and dropped.
                    if (message.Value is BatchTickersMessage batch)
                        Dispatcher.UIThread.Post(() => ApplyTickers(batch.Updates));
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Ticker streams are asked per market data provider, for the added or removed rows only.
    /// </summary>
    private static void Subscribe(IEnumerable<WatchlistRecord> records, bool subscribe)
    {
        // Symbols without an Owner are skipped; each provider gets one call with all of its
        // symbols.
        foreach (IGrouping<IMarketDataProvider, Symbol> provider in records.Select(x => x.Symbol)
                     .Where(x => x.Owner != null)
                     .GroupBy(x => x.Owner))
        {
            if (subscribe)
                provider.Key.SubscribeWatchlist([.. provider]);
            else
                provider.Key.UnsubscribeWatchlist([.. provider]);
        }
    }

    private void SymbolsManager_OnListing(object? sender, ListingEventArgs e)
    {
        // Every symbol type other than Spot follows the futures switch.
        bool wanted = e.Symbol.Type == SymbolType.Spot ? IsSpotListingsEnabled : IsFuturesListingsEnabled;
        if (wanted)
            Dispatcher.UIThread.Post(() => AddSymbols([e.Symbol]));
    }

    private void SymbolsManager_OnSymbolsLoaded(object? sender, SymbolLoadedEventArgs e)
    {
        if (_pendingLayouts.Count == 0)
            return;

        // Every load event retries all pending layouts, not only those of the exchange that
        // loaded.
        Dispatcher.UIThread.Post(() => RestoreSymbols([.. _pendingLayouts]));
    }

    private void PrepareColumnsInfo()
    {
        string[] columns =
        [
            nameof(WatchlistRecord.Favorite),
            nameof(WatchlistRecord.ExchangeName),
            nameof(WatchlistRecord.SymbolTypeTitle),
            nameof(WatchlistRecord.SymbolName),
            nameof(WatchlistRecord.ChangePercent),
            nameof(WatchlistRecord.LastPrice),
            nameof(WatchlistRecord.SpreadPercent),
            nameof(WatchlistRecord.DealsCount),
            nameof(WatchlistRecord.Turnover),
            nameof(WatchlistRecord.FundingPercent),
            nameof(WatchlistRecord.FundingDate)
        ];

        // The position is the column's place in the grid.
        for (int i = 0; i < columns.Length; i++)
            ColumnsInfo.TryAdd(columns[i], new TableColumnInfo(columns[i], (byte)i));

        TableVisibilityViewModel = new TableVisibilityViewModel();
        TableVisibilityViewModel.Initialize(this);
    }

    #endregion

    public void Dispose()
    {
        // A second Dispose returns here.
        if (_isDisposed) return;
        _isDisposed = true;

        // Events and the bus are detached first. Then the reader is cancelled, which makes its
        // pending wait throw and ends the loop.
        TradingCore.SymbolsManager.OnListing -= SymbolsManager_OnListing;
        TradingCore.SymbolsManager.OnSymbolsLoaded -= SymbolsManager_OnSymbolsLoaded;
        ProgramCore.BusService.UnSubscribe(this);
        _messagesCancellation.Cancel();
        _messagesCancellation.Dispose();

        using (_lockRows.EnterScope())
        {
            // Every remaining row's ticker stream is released; the rows themselves stay in the
            // list.
            Subscribe(Watchlist, false);
        }
    }
}

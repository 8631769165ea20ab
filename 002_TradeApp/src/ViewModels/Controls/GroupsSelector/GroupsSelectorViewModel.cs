/*
 * Maintains the group picker for a tab group. It keeps a locked snapshot of all symbols, refreshed
 * from SymbolsManager and patched by its listing, pretrading and delisting events. It filters that
 * snapshot into a sorted list of unique groups, using the exchange types of the enabled selected
 * connections and the title filter. InitConnections sorts user connections and market data
 * providers into selected, spot and futures lists, and SortConnecitons writes those lists back
 * into the working TabGroupConfig. A nesting counter marks programmatic updates, so focus changes
 * made during them are not counted as user changes. UpdateOwner has to supply TabGroupConfig
 * before the connection methods do anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using Avalonia.Collections;
using Avalonia.Threading;
using CommunityToolkit.HighPerformance.Enumerables;
using ReactiveUI;
using TradeApp.Controls.GroupsSelector;
using TradeApp.Core;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.TradingSystem;
using Braroro.Enums;
using Braroro.Utils;

// ReSharper disable InconsistentlySynchronizedField

namespace TradeApp.ViewModels.Controls.GroupsSelector;

/// <summary>
/// View model behind the groups selector control. It is activated through ReactiveUI, and it must
/// be disposed to detach the four SymbolsManager handlers the constructor attaches.
/// </summary>
internal sealed class GroupsSelectorViewModel : ViewModelBase, IActivatableViewModel, IDisposable
{
    /// <summary>
    /// Shared sort order for the group list. The TitleFilter setter gives it the current filter
    /// text, so sorting can depend on what the user typed.
    /// </summary>
    private readonly GroupsSelector.GroupViewModelComparer _comparer = new();
    /// <summary>
    /// Guards _selectedExchangeTypesTracker. UpdateExchangeTypeTracker replaces it under this lock,
    /// and FilterGroups copies it under the same lock.
    /// </summary>
    private readonly Lock _exchangeSymbolTypeTrackerLocker = new();
    /// <summary>
    /// Guards _symbols. The snapshot refresh replaces it and the listing events add or remove
    /// entries under this lock, while FilterGroups copies it before iterating.
    /// </summary>
    private readonly Lock _symbolsSnapshotLocker = new();
    private bool _disposed;
    /// <summary>
    /// Nesting depth of programmatic updates. Any value above zero makes IsInternalInit true, which
    /// suppresses user-change tracking and the throttled refilter.
    /// </summary>
    private int _internalInitDepth;
    /// <summary>
    /// Distinct exchange types of enabled selected connections. A symbol is shown only when its
    /// exchange type or its related type is in this list.
    /// </summary>
    private List<ExchangeType> _selectedExchangeTypesTracker = [];
    private string _currentAppLanguage = string.Empty;
    private string? _titleFilter;
    /// <summary>
    /// Filter text with every slash removed. For example, "btc/usdt" becomes "btcusdt", which is
    /// then matched against symbol titles that have also had their slashes removed.
    /// </summary>
    private string? _titleFilterWithoutSlash;
    /// <summary>
    /// Stays null until the first snapshot is taken. FilterGroups returns early and the event
    /// handlers skip their edits while it is null.
    /// </summary>
    private List<Symbol>? _symbols;
    private GroupViewModel? _focusedGroup;

    private AvaloniaList<GroupsConnectionSelectorItemViewModel> _selectedConnections = [];
    private AvaloniaList<GroupsConnectionSelectorItemViewModel> _futuresConnections = [];
    private AvaloniaList<GroupsConnectionSelectorItemViewModel> _spotConnections = [];
    
    /// <summary>
    /// Working settings taken from the owner in UpdateOwner. SortConnecitons rewrites its
    /// Connections list from the three connection lists.
    /// </summary>
    private TabGroupConfig? _tabGroupConfig;
    private GroupsSelectorControl? _owner;
    
    
    /// <summary>
    /// Attaches the symbol events at construction, not at activation, so the snapshot keeps
    /// changing while the view is inactive, until Dispose runs.
    /// </summary>
    public GroupsSelectorViewModel(TradeApp.ViewModels.Docking.Documents.TabGroupViewModel ownerViewModel)
    {
        OwnerViewModel = ownerViewModel;
        
        TradingCore.SymbolsManager.OnSymbolsLoaded += AllSymbolsLoaded_Event;
        TradingCore.SymbolsManager.OnListing += Listing_Event;
        TradingCore.SymbolsManager.OnPretrading += Pretrading_Event;
        TradingCore.SymbolsManager.OnDelisting += Delisting_Event;

        // Registers WhenActivated to run on every activation. The disposables it collects are
        // released on deactivation.
        this.WhenActivated(WhenActivated);
    }
    
    public AvaloniaList<GroupsConnectionSelectorItemViewModel> SelectedConnections
    {
        get => _selectedConnections;
        private set => _selectedConnections = value;
    }
    
    public AvaloniaList<GroupsConnectionSelectorItemViewModel> FuturesConnections
    {
        get => _futuresConnections;
        private set => _futuresConnections = value;
    }
    
    public AvaloniaList<GroupsConnectionSelectorItemViewModel> SpotConnections
    {
        get => _spotConnections;
        private set => _spotConnections = value;
    }

    public TabGroupConfig? TabGroupConfig
    {
        get => _tabGroupConfig;
        private set => _tabGroupConfig = value;
    }
    
    public ViewModelActivator Activator { get; } = new();

    public string? TitleFilter
    {
        get => _titleFilter;

        set
        {
            // Ordinal comparison, so setting the same text again does not refilter. A change in
            // letter case still counts as a new value.
            if (string.Equals(_titleFilter, value, StringComparison.Ordinal))
            {
                return;
            }

            _titleFilter = value;
            // Reads TitleFilter, which already returns the new value. A null filter leaves this
            // null, and the symbol check then skips title matching.
            _titleFilterWithoutSlash = TitleFilter?.Replace("/", string.Empty, StringComparison.OrdinalIgnoreCase);
            // Updated before FilterGroups runs so the sort uses the new text.
            _comparer.Filter = TitleFilter;

            RaisePropertyChanged(nameof(TitleFilter));

            // Filters immediately. The throttled subscription set up in WhenActivated filters
            // again about 200 ms after typing stops, unless a programmatic update is running at
            // that moment.
            FilterGroups();
        }
    }
    
    /// <summary>
    /// Grid row of the DOM toggle. A change notifies every selected connection so their bound rows
    /// refresh.
    /// </summary>
    public int DomToggleButtonRow
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            RaisePropertyChanged();
            UpdateToggleRow();
        }
    }

    public int ChartToggleButtonRow
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            RaisePropertyChanged();
            UpdateToggleRow();
        }
    }

    internal TradeApp.ViewModels.Docking.Documents.TabGroupViewModel OwnerViewModel { get; init; }
    internal List<GroupViewModel>? ObservableGroups { get; set; }
    internal int ConnectionsCount { get; private set; }
    internal GroupViewModel? SelectedGroup { get; private set; }
    internal bool IsInternalInit => _internalInitDepth > 0;
    /// <summary>
    /// Cleared by UpdateOwner and set by TrackUserChange, but only outside programmatic updates.
    /// </summary>
    internal bool HasUserChanges { get; private set; }

    /// <summary>
    /// The setter ignores null and the current value, and it passes any other value through
    /// UpdateGroup. Clearing the focus therefore has to write _focusedGroup directly, as
    /// ActivationDeactivation does.
    /// </summary>
    internal GroupViewModel? FocusedGroup
    {
        get => _focusedGroup;
        set
        {
            if (Equals(_focusedGroup, value))
            {
                return;
            }

            if (value is null)
            {
                return;
            }

            UpdateGroup(value);
        }
    }

    /// <summary>
    /// Moves a connection between the selected list and its spot or futures list to match
    /// IsEnabled. An enabled item joins the selected list only if it was actually removed from its
    /// type list, and a disabled item returns to its type list only if it was removed from the
    /// selected list. Items whose type is neither Spot nor Future stay where they are. Pass false
    /// for risePropertyChanged to batch several moves and raise the notifications once.
    /// </summary>
    public void UpdateConnectionViewModelStatus(GroupsConnectionSelectorItemViewModel changedConnectionViewModel, bool risePropertyChanged = true)
    {
        if (changedConnectionViewModel.IsEnabled)
        {
            // Если текущее соединение не является частью выбранных соединений
            if (!SelectedConnections.Contains(changedConnectionViewModel))
            {
                if (changedConnectionViewModel.SymbolType is SymbolType.Future)
                {
                    // Пробуем удалить из списка доступных фьючерсных соединений
                    if (FuturesConnections.Remove(changedConnectionViewModel))
                    {
                        SelectedConnections.Add(changedConnectionViewModel);
                    }
                }

                else if (changedConnectionViewModel.SymbolType is SymbolType.Spot)
                {
                    // Пробуем удалить из списка доступных спотовых соединений
                    if (SpotConnections.Remove(changedConnectionViewModel))
                    {
                        SelectedConnections.Add(changedConnectionViewModel);
                    }
                }
            }
        }

        else
        {
            // Пробуем удалить из списка выбранных соединений
            if (SelectedConnections.Remove(changedConnectionViewModel))
            {
                if (changedConnectionViewModel.SymbolType is SymbolType.Future)
                {
                    FuturesConnections.Add(changedConnectionViewModel);
                }
                
                else if (changedConnectionViewModel.SymbolType is SymbolType.Spot)
                {
                    SpotConnections.Add(changedConnectionViewModel);
                }
            }
        }

        if (risePropertyChanged)
        {
            RaisePropertyChanged(nameof(SelectedConnections));
            RaisePropertyChanged(nameof(SpotConnections));
            RaisePropertyChanged(nameof(FuturesConnections));
        }
    }
    
    /// <summary>
    /// Renumbers each list from zero in display order, rebuilds the config's connection records and
    /// refreshes the exchange tracker. It does nothing while TabGroupConfig is null.
    /// </summary>
    public void SortConnecitons()
    {
        if (TabGroupConfig == null)
        {
            return;
        }
        
        SortConnectionsInner(SelectedConnections, nameof(SelectedConnections));
        SortConnectionsInner(SpotConnections, nameof(SpotConnections));
        SortConnectionsInner(FuturesConnections, nameof(FuturesConnections));

        // Clearing before re-adding makes the records mirror the three lists exactly, in the order
        // selected, spot, futures. Items with neither a connection nor a provider produce no
        // record.
        TabGroupConfig.Connections.Clear();
        
        AddConnectionsRecords(SelectedConnections);
        AddConnectionsRecords(SpotConnections);
        AddConnectionsRecords(FuturesConnections);
        
        // Only the selected list feeds the tracker, so the next FilterGroups shows symbols only
        // for the exchanges enabled there.
        UpdateExchangeTypeTracker(SelectedConnections);
    }

    /// <summary>
    /// Repeated calls return at once. Only the event subscriptions are released here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        TradingCore.SymbolsManager.OnSymbolsLoaded -= AllSymbolsLoaded_Event;
        TradingCore.SymbolsManager.OnListing -= Listing_Event;
        TradingCore.SymbolsManager.OnPretrading -= Pretrading_Event;
        TradingCore.SymbolsManager.OnDelisting -= Delisting_Event;
    }

    internal void BeginInternalInit()
    {
        // Interlocked increment, so nested or concurrent Begin calls are each counted.
        Interlocked.Increment(ref _internalInitDepth);
    }

    /// <summary>
    /// Compare-and-swap loop that decrements without going below zero. For example, depth 2 becomes
    /// 1, while depth 0 returns unchanged, so an unmatched End call has no effect. If another
    /// thread changes the depth between the read and the swap, the loop reads again.
    /// </summary>
    internal void EndInternalInit()
    {
        int current;

        do
        {
            current = Volatile.Read(ref _internalInitDepth);

            if (current == 0)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(ref _internalInitDepth, current - 1, current) != current);
    }

    /// <summary>
    /// TabGroupConfig becomes the result of the owner's Settings.Clone(), or null if the owner or
    /// its settings is null. It must run before InitConnections, which returns early without a
    /// config.
    /// </summary>
    internal void UpdateOwner(GroupsSelectorControl owner)
    {
        _owner = owner;
        TabGroupConfig = OwnerViewModel?.Settings?.Clone();
        HasUserChanges = false;
    }

    internal void TrackUserChange()
    {
        if (IsInternalInit)
        {
            return;
        }

        HasUserChanges = true;
    }

    /// <summary>
    /// A null argument falls back to the current focus, so UpdateGroup(null) re-applies it and
    /// re-raises the notification. Outside programmatic updates, a non-null focus marks a user
    /// change, becomes SelectedGroup and closes any open context menu. During FilterGroups only the
    /// focus changes.
    /// </summary>
    internal void UpdateGroup(GroupViewModel? value)
    {
        try
        {
            value ??= _focusedGroup;
            _focusedGroup = value;

            if (!IsInternalInit)
            {
                if (_focusedGroup is not null)
                {
                    TrackUserChange();
                    SelectedGroup = _focusedGroup;
                    ProgramCore.ContextMenuManager.CloseContextMenu();
                }

                // Backing fields are written directly so that no refilter and no TitleFilter
                // notification follows. The comparer keeps its previous Filter.
                _titleFilter = string.Empty;
                _titleFilterWithoutSlash = string.Empty;
            }

            RaisePropertyChanged(nameof(FocusedGroup));
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, ex);
        }
    }
    
    /// <summary>
    /// Builds the three connection lists in two passes, first from user connections and then from
    /// market data providers. The second pass skips any exchange base type and symbol type pair the
    /// first pass already placed. The lists themselves are filled later on the UI thread.
    /// </summary>
    internal void InitConnections()
    {
        if (TabGroupConfig is null)
        {
            return;
        }
        
        // Keys combine the base exchange type and the symbol type, so a user connection hides the
        // market data provider for the same exchange and market.
        var alreadyProcessed = new HashSet<int>();
        var futures = new List<GroupsConnectionSelectorItemViewModel>();
        var spot = new List<GroupsConnectionSelectorItemViewModel>();
        var selected = new List<GroupsConnectionSelectorItemViewModel>();
        // If the config has no enabled record, for example when it is empty, every connection and
        // provider is placed as selected, with chart and DOM checked.
        var connectionsContainEnabled = TabGroupConfig.Connections.Exists(item => item.IsEnabled);

        foreach (var exConn in TradingCore.ExchangeUserConnectionStorage)
        {
            // A disconnected connection can still be selected if its record is enabled. It never
            // appears in the available lists and does not take over a provider record.
            var isDisconnected = exConn.Status == ExchangeStatus.Disconnected;

            foreach (var connByType in exConn.GetUserConnections())
            {
                // Unified connections are split into a Spot item and a Future item, each with its
                // own record lookup.
                var actualSymbolTypes = connByType.SymbolType == SymbolType.Unified
                    ? new[] { SymbolType.Spot, SymbolType.Future }
                    : new[] { connByType.SymbolType };

                foreach (var symbolType in actualSymbolTypes)
                {
                    var selectedConnection =
                        TabGroupConfig.Connections.Find(item => item.ConnectionId == exConn.ID && item.SymbolType == symbolType);
                    // A connection the settings do not name yet (added after them) takes the place of
                    // its exchange's selected market data, as the default connections take a user's
                    // connection before the market data.
                    if (selectedConnection is null && !isDisconnected && !alreadyProcessed.Contains(HashCode.Combine(exConn.Type.GetBaseExchangeType(), symbolType)))
                        selectedConnection = TabGroupConfig.Connections.Find(item => item.IsEnabled && item.ConnectionId is null && item.SymbolType == symbolType &&
                            item.ExchangeMarketDataProviderType?.GetBaseExchangeType() == exConn.Type.GetBaseExchangeType());
                
                    // For example, if the only enabled record is for connection 7 Future, then
                    // connection 7 Spot, which has no record, falls to the else branch and lands
                    // in the spot list while connected.
                    if (!connectionsContainEnabled || (selectedConnection is not null && selectedConnection.IsEnabled))
                    {
                        // A stored position is kept. New entries take the config's next visual
                        // order and are renumbered by the sort later.
                        var visualOrder = selectedConnection?.VisualOrder ?? TabGroupConfig.GetNextVisualOrder();
                    
                        selected.Add(new GroupsConnectionSelectorItemViewModel
                        {
                            Owner = this,
                            Connection = exConn,
                            IsEnabled = true,
                            VisualOrder = visualOrder,
                            SymbolType = symbolType,
                            IsChartChecked = selectedConnection?.IsChartChecked ?? true,
                            IsDomChecked = selectedConnection?.IsDomChecked ?? true
                        });

                        alreadyProcessed.Add(HashCode.Combine(exConn.Type.GetBaseExchangeType(), symbolType));
                    }
                    else if (!isDisconnected && (selectedConnection is null || selectedConnection.IsEnabled == false))
                    {
                        // Available items start out ordered by the numeric value of their base
                        // exchange type.
                        var visualOrder = (int)connByType.ExchangeType.GetBaseExchangeType();

                        if (symbolType is SymbolType.Future)
                        {
                            futures.Add(new GroupsConnectionSelectorItemViewModel
                            {
                                Owner = this,
                                Connection = exConn,
                                IsEnabled = false,
                                VisualOrder = visualOrder,
                                SymbolType = symbolType
                            });
                        }
                        else
                        {
                            spot.Add(new GroupsConnectionSelectorItemViewModel
                            {
                                Owner = this,
                                Connection = exConn,
                                IsEnabled = false,
                                VisualOrder = visualOrder,
                                SymbolType = symbolType
                            });
                        }
                    
                        alreadyProcessed.Add(HashCode.Combine(exConn.Type.GetBaseExchangeType(), symbolType));
                    }
                }
            }
        }

        // Отфильтровываем маркет дата провайдеров
        foreach (var exchange in TradingCore.ExchangeStorage.GetAll())
        {
            // Only user-enabled providers of exchanges that are not Braroro are considered.
            if (!exchange.IsBraroro && exchange.MarketDataProvider.IsUserEnabled)
            {
                foreach (var symbolType in exchange.MarketDataProvider.SupportedSymbolType)
                {
                    if (alreadyProcessed.Contains(HashCode.Combine(exchange.Type.GetBaseExchangeType(), symbolType)))
                    {
                        continue;
                    }

                    // Matches the record by the provider's exact exchange type, not its base type
                    // as in the first pass.
                    var selectedConnection =
                        TabGroupConfig.Connections.Find(item => item.ExchangeMarketDataProviderType == exchange.Type && item.SymbolType == symbolType);
                    
                    if (!connectionsContainEnabled || (selectedConnection is not null && selectedConnection.IsEnabled))
                    {
                        var visualOrder = selectedConnection?.VisualOrder ?? TabGroupConfig.GetNextVisualOrder();
                        
                        selected.Add(new GroupsConnectionSelectorItemViewModel
                        {
                            Owner = this,
                            DataProvider = exchange.MarketDataProvider,
                            IsEnabled = true,
                            VisualOrder = visualOrder,
                            SymbolType = symbolType,
                            IsChartChecked = selectedConnection?.IsChartChecked ?? true,
                            IsDomChecked = selectedConnection?.IsDomChecked ?? true
                        });
                    }
                    else if (selectedConnection is null || selectedConnection.IsEnabled == false)
                    {
                        // Ordered by the exchange type's numeric value, with one exchange type
                        // shifted five places later.
                        var visualOrder = (int)exchange.Type;

                        if (exchange.Type is ExchangeType.UpBit)
                        {
                            visualOrder += 5;
                        }

                        if (symbolType is SymbolType.Future)
                        {
                            futures.Add(new GroupsConnectionSelectorItemViewModel
                            {
                                Owner = this,
                                DataProvider = exchange.MarketDataProvider,
                                IsEnabled = false,
                                VisualOrder = visualOrder,
                                SymbolType = symbolType
                            });
                        }
                        else
                        {
                            spot.Add(new GroupsConnectionSelectorItemViewModel
                            {
                                Owner = this,
                                DataProvider = exchange.MarketDataProvider,
                                IsEnabled = false,
                                VisualOrder = visualOrder,
                                SymbolType = symbolType
                            });
                        }
                    }
                }
            }
        }

        // Counted here, before the UI-thread post fills SelectedConnections.
        ConnectionsCount = selected.Count;
        // Updated synchronously so the FilterGroups call at the end already uses the new
        // selection, even though the visible lists are filled later.
        UpdateExchangeTypeTracker(selected);

        // List changes are posted to the UI thread. SortConnecitons runs there after all three
        // lists are refilled, then renumbers the orders and rewrites the config records.
        Dispatcher.UIThread.Post(() =>
        {
            SelectedConnections.Clear();
            SelectedConnections.AddRange(selected);

            SpotConnections.Clear();
            SpotConnections.AddRange(spot);
            
            FuturesConnections.Clear();
            FuturesConnections.AddRange(futures);
            
            SortConnecitons();
        });
        
        FilterGroups();
    }

    /// <summary>
    /// Rebuilds ObservableGroups from a copy of the symbol snapshot and returns early if no
    /// snapshot exists yet. The whole rebuild runs as a programmatic update, so focus changes are
    /// not recorded as user changes and the throttled refilter skips. Duplicate groups collapse
    /// according to GroupViewModel's equality and hash code.
    /// </summary>
    internal void FilterGroups()
    {
        List<Symbol>? symbolsSnapshot;

        using (_symbolsSnapshotLocker.EnterScope())
        {
            // Copied under the lock so the event handlers can edit _symbols while this loop runs.
            symbolsSnapshot = _symbols is null ? null : [.._symbols];
        }

        if (symbolsSnapshot is null)
        {
            return;
        }

        BeginInternalInit();

        try
        {
            GroupViewModel? temp = null;
            HashSet<GroupViewModel> uniquesGroups = new();
            HashSet<ExchangeType> selectedExchangeTypesTrackerCopy;

            using (_exchangeSymbolTypeTrackerLocker.EnterScope())
            {
                selectedExchangeTypesTrackerCopy = new HashSet<ExchangeType>(_selectedExchangeTypesTracker);
            }


            foreach (var symbol in symbolsSnapshot)
            {
                var isFiltered = CheckSymbolForFilter(symbol, selectedExchangeTypesTrackerCopy);

                if (isFiltered)
                {
                    var groupName = symbol.GroupName;

                    if (!string.IsNullOrEmpty(groupName))
                    {
                        // IsVisible is always true here, because only symbols that passed the
                        // filter reach this point.
                        var vm = new GroupViewModel(groupName)
                        {
                            IsVisible = isFiltered,
                        };

                        // The group named like the owner's title is remembered as the fallback
                        // focus.
                        if (string.Equals(OwnerViewModel.Title, groupName, StringComparison.Ordinal))
                        {
                            temp = vm;
                        }

                        uniquesGroups.Add(vm);
                    }
                }
            }
            
            var list = uniquesGroups.ToList();
            list.Sort(_comparer);
            ObservableGroups = list;
            RaisePropertyChanged(nameof(ObservableGroups));
            
            // A non-blank filter focuses the first group in sorted order. Otherwise the owner's
            // current group is focused, and with neither, the focus stays as it was.
            if (!string.IsNullOrWhiteSpace(TitleFilter) && list.Count > 0)
            {
                FocusedGroup = list[0];
            }
            else if (temp is not null)
            {
                FocusedGroup = temp;
            }

            // Posted to the UI thread. It reads FocusedGroup when it runs, after EndInternalInit.
            Dispatcher.UIThread.Post(() =>
            {
                if (_owner is not null)
                {
                    _owner.GroupsLb.SelectedItem = FocusedGroup;
                }
            });
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
        }
        finally
        {
            // The finally block restores the depth even when building the groups throws.
            EndInternalInit();
        }
    }

    /// <summary>
    /// Top and Bottom swap the two rows. Any other location leaves them unchanged, and so does a
    /// missing config.
    /// </summary>
    internal void ChangeChartToggleButtonLocation()
    {
        if (_tabGroupConfig is null)
        {
            return;
        }

        var chartLocation = _tabGroupConfig.ChartLocation;

        // Chart above puts its toggle in the first row. Bottom reverses the two.
        if (chartLocation is GroupChartLocation.Top)
        {
            ChartToggleButtonRow = 0;
            DomToggleButtonRow = 1;
        }
        else if (chartLocation is GroupChartLocation.Bottom)
        {
            ChartToggleButtonRow = 1;
            DomToggleButtonRow = 0;
        }
    }

    /// <summary>
    /// Sorts by VisualOrder, with ties broken by Caption compared ordinally, then renumbers from
    /// zero and reorders the same list instance. For example, B with order 5, C with 2 and A with 2
    /// sort to A, C, B and get orders 0, 1 and 2.
    /// </summary>
    private void SortConnectionsInner(AvaloniaList<GroupsConnectionSelectorItemViewModel> input, string propsName)
    {
        List<GroupsConnectionSelectorItemViewModel> groupedConnections =
        [
            ..input.OrderBy(item => item.VisualOrder)
                .ThenBy(item => item.Caption, StringComparer.Ordinal)
        ];

        for (var i = 0; i < groupedConnections.Count; i++)
        {
            groupedConnections[i].VisualOrder = i;
            // Earlier slots already hold the sorted items, so IndexOf finds each item at index i
            // or later, and moving it to i keeps the prefix sorted.
            input.Move(input.IndexOf(groupedConnections[i]), i);
        }
        
        RaisePropertyChanged(propsName);
    }
    
    /// <summary>
    /// Connection items store their connection ID and provider items store their exchange type. The
    /// lookups in InitConnections use these fields.
    /// </summary>
    private void AddConnectionsRecords(AvaloniaList<GroupsConnectionSelectorItemViewModel> connections)
    {
        if (TabGroupConfig is null)
        {
            return;
        }
        
        foreach (var item in connections)
        {
            if (item.Connection is not null || item.DataProvider is not null)
            {
                TabGroupConfig.Connections.Add(new GroupConnectionRecord()
                {
                    ConnectionId = item.Connection?.ID,
                    ExchangeMarketDataProviderType = item.DataProvider?.Exchange.Type,
                    VisualOrder = item.VisualOrder,
                    IsEnabled = item.IsEnabled,
                    SymbolType = item.SymbolType,
                    IsChartChecked = item.IsChartChecked,
                    IsDomChecked = item.IsDomChecked
                });
            }
        }
    }

    /// <summary>
    /// Runs when the activation disposables are released. It re-enables hotkeys and clears the
    /// focus field, bypassing the setter, which ignores null.
    /// </summary>
    private void ActivationDeactivation()
    {
        ProgramCore.HotKeysManager.SetState(true, "SymbolsSelector.Deactivation");
        _focusedGroup = null;
    }

    /// <summary>
    /// Runs on each activation as a programmatic update. It disables hotkeys while the selector is
    /// shown and refreshes the symbol snapshot before filtering. It also sets the list box
    /// selection straight away and registers the cleanup for deactivation.
    /// </summary>
    private void WhenActivated(ReactiveUI.Primitives.Disposables.MultipleDisposable disposables)
    {
        BeginInternalInit();

        try
        {
            ProgramCore.HotKeysManager.SetState(false, "SymbolsSelector.Activation");

            // The language is only recorded here and is not used anywhere else in this class.
            if (!string.Equals(_currentAppLanguage, ProgramCore.Localizer.Language, StringComparison.Ordinal))
            {
                _currentAppLanguage = ProgramCore.Localizer.Language;
            }

            FocusedGroup = null;
            SelectedGroup = null;
            // WhenAnyValue also emits the current value on subscription. Without a scheduler
            // argument, Throttle delivers on Rx's default scheduler, not on the UI thread, and the
            // IsInternalInit check is made when the callback fires.
            this
                .WhenAnyValue(x => x.TitleFilter)
                .Throttle(TimeSpan.FromMilliseconds(200))
                .Subscribe(_ =>
                {
                    if (IsInternalInit)
                    {
                        return;
                    }

                    FilterGroups();
                }).DisposeWith(disposables);

            // The snapshot comes first because FilterGroups does nothing while _symbols is null.
            UpdateSymbolsSnapshot();
            FilterGroups();

            if (_owner is not null)
            {
                // Set directly here as well, because the copy FilterGroups posts runs only later
                // on the UI thread.
                _owner.GroupsLb.SelectedItem = FocusedGroup;
            }
            
            Disposable
                .Create(ActivationDeactivation)
                .DisposeWith(disposables);
        }
        finally
        {
            EndInternalInit();
        }
    }

    /// <summary>
    /// MemberNotNull tells the compiler that _symbols holds the result of GetSymbols afterwards.
    /// </summary>
    [MemberNotNull(nameof(_symbols))]
    private void UpdateSymbolsSnapshot()
    {
        using (_symbolsSnapshotLocker.EnterScope())
        {
            _symbols = SymbolsManager.GetSymbols();
        }
    }

    /// <summary>
    /// A symbol passes three checks in order. Its exchange or related exchange type must be
    /// selected, its base asset or slash-less title must contain the filter ignoring case, and its
    /// exchange must be available. For example, filter "btc/usdt" matches title "BTC/USDT", since
    /// both become "btcusdt". Exceptions are logged and hide the symbol.
    /// </summary>
    private bool CheckSymbolForFilter(Symbol symbol, HashSet<ExchangeType> trackerCopy)
    {
        if (symbol is null)
        {
            return false;
        }

        try
        {
            var mdpExchangeType = symbol.Exchange.GetRelatedExchangeType();
            var isExchangeMatched = trackerCopy.Contains(symbol.Exchange) || trackerCopy.Contains(mdpExchangeType);

            if (!isExchangeMatched)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(_titleFilterWithoutSlash))
            {
                var trimmed = symbol.Title.Replace("/", string.Empty, StringComparison.OrdinalIgnoreCase);
                var isMatch = symbol.BaseAsset.Contains(_titleFilterWithoutSlash, StringComparison.OrdinalIgnoreCase) ||
                              trimmed.Contains(_titleFilterWithoutSlash, StringComparison.OrdinalIgnoreCase);

                if (!isMatch)
                {
                    return false;
                }
            }

            var exchange = TradingCore.ExchangeStorage[symbol.Exchange];
            // Available if the exchange has its own user connections, or if it is not Braroro and
            // its Braroro counterpart has none.
            var isExchangeAvailable = exchange.UserConnections.HasConnections || (!exchange.IsBraroro && !TradingCore.ExchangeStorage.GetBraroro(symbol.Exchange).UserConnections.HasConnections);

            return isExchangeAvailable;
        }
        catch (Exception err)
        {
            ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, err);
            return false;
        }
    }

    private void UpdateExchangeTypeTracker(IEnumerable<GroupsConnectionSelectorItemViewModel> connections)
    {
        using (_exchangeSymbolTypeTrackerLocker.EnterScope())
        {
            // Builds a new list instead of editing the old one, so a copy FilterGroups already
            // took stays consistent. Disabled items and items without an exchange type are
            // ignored.
            _selectedExchangeTypesTracker = [.. connections
                .Where(item => item.ExchangeType is not null && item.IsEnabled)
                .Select(item => item.ExchangeType!.Value)
                .Distinct()];
        }
    }

    /// <summary>
    /// A full load replaces the snapshot rather than merging into it.
    /// </summary>
    private void AllSymbolsLoaded_Event(object? sender, SymbolLoadedEventArgs args)
    {
        UpdateSymbolsSnapshot();
        FilterGroups();
    }
    
    /// <summary>
    /// Pretrading symbols are added whether or not they are active, while listings require
    /// IsActive. Both check Contains first to avoid duplicates.
    /// </summary>
    private void Pretrading_Event(object? sender, PretradingEventArgs args)
    {
        using (_symbolsSnapshotLocker.EnterScope())
        {
            if (_symbols is not null && !_symbols.Contains(args.Symbol))
            {
                _symbols.Add(args.Symbol);
            }
        }

        FilterGroups();
    }

    private void Listing_Event(object? sender, ListingEventArgs args)
    {
        using (_symbolsSnapshotLocker.EnterScope())
        {
            if (_symbols is not null && args.Symbol.IsActive && !_symbols.Contains(args.Symbol))
            {
                _symbols.Add(args.Symbol);
            }
        }

        FilterGroups();
    }
    
    /// <summary>
    /// Removes a delisted symbol from the snapshot, then refilters so its group disappears if no
    /// other symbol keeps it.
    /// </summary>
    private void Delisting_Event(object? sender, ListingEventArgs args)
    {
        using (_symbolsSnapshotLocker.EnterScope())
        {
            if (_symbols is not null && _symbols.Contains(args.Symbol))
            {
                _symbols.Remove(args.Symbol);
            }
        }

        FilterGroups();
    }
    
    /// <summary>
    /// Only selected connections are notified, and each is told about both rows, because either row
    /// property may have changed.
    /// </summary>
    private void UpdateToggleRow()
    {
        foreach (var connection in SelectedConnections)
        {
            connection.NotifyToggleRowChanged(nameof(GroupsConnectionSelectorItemViewModel.DomToggleButtonRow));
            connection.NotifyToggleRowChanged(nameof(GroupsConnectionSelectorItemViewModel.ChartToggleButtonRow));
        }
    }
}

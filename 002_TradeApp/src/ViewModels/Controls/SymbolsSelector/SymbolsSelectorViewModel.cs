using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Threading;
using Avalonia.Collections;
using Avalonia.Threading;
using TradeApp.Controls.SymbolsSelector;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.ViewModels;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Symbol = TradeApp.Models.TradingSystem.Symbol;

namespace TradeApp.ViewModels.Controls.SymbolsSelector;

/// <summary>
/// View-model for the symbol selector popup. Handles symbol list population, filtering,
/// sorting, exchange and connection filter state synchronization, symbol selection,
/// and keyboard/popup activation logic.
/// </summary>
internal sealed class SymbolsSelectorViewModel : ViewModelBase, IActivatableViewModel, IDisposable
{
    #region Fields

    private readonly SymbolViewModelComparer comparer;
    private readonly Lock locker = new();
    private readonly bool showPretrading;
    private string allQuotesText = string.Empty;
    private string _selectedTitle;
    private string titleFilter;
    private string? titleFilterForMatch;
    private SymbolFilterType symbolFilterType = SymbolFilterType.All;
    private List<string> _selectedQuote = [];
    private List<Symbol> _symbols = [];
    private SymbolViewModel? selectedSymbol;
    private SymbolsSelectorControl owner;
    private string? lastLanguage;
    private int internalInitCount;
    private bool isDisposed;
    private bool isActive;
    private bool isSymbolsRerfreshing;
    private List<SymbolsSelectorCurrencyViewModel> quotesItems = [];
    private string quotesFilterText = string.Empty;

    #endregion

    #region Constructors

    public SymbolsSelectorViewModel(ISymbolsSelector ownerViewModel, bool showPretrading = true)
    {
        OwnerViewModel = ownerViewModel;
        this.showPretrading = showPretrading;
        IsPropMode = ProductContext.Current.IsProp;
        comparer = new SymbolViewModelComparer(IsPropMode);
        RefreshCommand = ReactiveCommand.Create(RefreshSymbols);

        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnSymbolsRefreshing += OnSymbolsRefresh;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnSymbolsLoaded += OnSymbolsLoaded;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnListing += OnListing;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnPretrading += OnPretrading;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnDelisting += OnDelisting;

        this.WhenActivated(OnActivation);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Activation manager supporting activation/deactivation to bind and unbind reactive hooks
    /// and translation updates.
    /// </summary>
    public ViewModelActivator Activator { get; } = new();

    /// <summary>
    /// Current symbol-title filter text typed in the search box.
    /// When changed, filters the observable symbol list.
    /// </summary>
    public string TitleFilter
    {
        get => titleFilter;
        set
        {
            if (string.Equals(titleFilter, value, StringComparison.Ordinal))
            {
                return;
            }

            titleFilter = value;
            // The match key has '/' removed so that a typed "BTC/USDT" compares equal to the
            // stripped title. The comparer receives the raw text instead.
            titleFilterForMatch = TitleFilter?.Replace(
                "/",
                string.Empty,
                StringComparison.OrdinalIgnoreCase);
            comparer.Filter = TitleFilter;
            RaisePropertyChanged();
            FilterSymbols();
        }
    }

    /// <summary>
    /// Selected quote filter values.
    /// Contains the special "All" value when all quotes are selected.
    /// Changing this updates persisted filters and re-filters symbols.
    /// </summary>
    public List<string> QuotesFilter
    {
        get => _selectedQuote;
        set
        {
            // Selecting "All" is persisted as that single entry, so any individual quotes checked
            // alongside it are dropped from the config.
            var isAll = value.Contains(ProgramCore.Localizer["AllQuotes"]);
            ProgramCore.ConfigManager.General.SymbolsSelectorQuotesFilter = isAll
                ? [ProgramCore.Localizer["AllQuotes"]]
                : [.. value];

            _selectedQuote = value;
            RefreshQuotesText();
            FilterSymbols();
        }
    }

    /// <summary>
    /// Display text for the Quotes dropdown button.
    /// Empty when no filter selected, "All" when all are selected, otherwise the comma-separated selected quotes.
    /// </summary>
    public string QuotesFilterText
    {
        get => quotesFilterText;
        set
        {
            if (string.Equals(quotesFilterText, value, StringComparison.Ordinal))
            {
                return;
            }

            quotesFilterText = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Command invoked by the refresh button to fetch fresh symbol data.
    /// </summary>
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; set; }

    /// <summary>
    /// Parent view-model that owns the selected symbol and filter state.
    /// </summary>
    internal ISymbolsSelector OwnerViewModel { get; init; }

    /// <summary>
    /// Current filtered and sorted collection displayed in the symbol selector list.
    /// Reassigned on every filter change.
    /// </summary>
    internal List<SymbolViewModel> ObservableSymbols { get; set; }

    /// <summary>
    /// User connections available for the current exchange, bound to the connection selector
    /// control when the connection filter mode is enabled.
    /// </summary>
    internal AvaloniaList<UserConnectionViewModel> Connections { get; } = [];

    /// <summary>
    /// Child view-models for each exchange in the filter panel.
    /// The first entry is the toggle-all master item.
    /// </summary>
    internal List<SymbolsSelectorExchangeViewModel> Exchanges { get; } = [];

    /// <summary>
    /// True when the symbol filter shows both spot and futures symbols.
    /// When set to true, switches the filter to <see cref="SymbolFilterType.All"/>.
    /// </summary>
    internal bool IsAllFiltered
    {
        get => symbolFilterType == SymbolFilterType.All;
        set
        {
            // Assigning false is ignored, so exactly one of the three market-type flags is always
            // true. Setting the flag also writes the choice to the owner.
            if (symbolFilterType == SymbolFilterType.All || !value)
            {
                return;
            }

            symbolFilterType = OwnerViewModel.SymbolFilterType = SymbolFilterType.All;
            UpdateSymbols();
        }
    }

    /// <summary>
    /// True when the connection selector panel is visible:
    /// requires connection filtering to be enabled and more than one connection available.
    /// </summary>
    internal bool ShowConnectionsSelector => !IsPropMode && OwnerViewModel.UseConnection && Connections.Count > 1;

    /// <summary>
    /// Number of user connections available for the current exchange.
    /// </summary>
    internal int ConnectionsCount { get; private set; }

    /// <summary>
    /// True when the symbol filter shows only spot symbols.
    /// </summary>
    internal bool IsSpotFiltered
    {
        get => symbolFilterType == SymbolFilterType.Spot;
        set
        {
            if (symbolFilterType == SymbolFilterType.Spot || !value)
            {
                return;
            }

            symbolFilterType = OwnerViewModel.SymbolFilterType = SymbolFilterType.Spot;
            UpdateSymbols();
        }
    }

    /// <summary>
    /// True when the symbol filter shows only futures symbols.
    /// </summary>
    internal bool IsFuturesFiltered
    {
        get => symbolFilterType == SymbolFilterType.Futures;
        set
        {
            if (symbolFilterType == SymbolFilterType.Futures || !value)
            {
                return;
            }

            symbolFilterType = OwnerViewModel.SymbolFilterType = SymbolFilterType.Futures;
            UpdateSymbols();
        }
    }

    /// <summary>
    /// Currently selected symbol. Changing it updates the parent view-model and the
    /// default connection of the symbol's exchange.
    /// </summary>
    internal SymbolViewModel? SelectedSymbol
    {
        get => selectedSymbol;
        set
        {
            if (Equals(selectedSymbol, value) || value == null)
            {
                return;
            }

            UpdateSymbol(value);
        }
    }

    /// <summary>
    /// True while the selector is updating internal state (e.g. loading symbols on language
    /// change) and filter-change events should be suppressed to prevent re-entrancy.
    /// </summary>
    internal bool IsInternalInit => internalInitCount > 0;

    /// <summary>
    /// True when the selector is configured for prop firms. Hides exchange filters and the
    /// connection selector.
    /// </summary>
    internal bool IsPropMode { get; }

    /// <summary>
    /// True when the selector is configured for crypto exchanges.
    /// </summary>
    internal bool IsCryptoMode => !IsPropMode;

    internal bool HasExchangeFilters
    {
        get => !IsPropMode && Exchanges.Count > 0 && Exchanges[0].IsChecked != true;
    }

    internal bool IsSymbolsRerfreshing
    {
        get => isSymbolsRerfreshing;
        set => this.RaiseAndSetIfChanged(ref isSymbolsRerfreshing, value);
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Determines whether a symbol title matches the normalized filter string (case-insensitive),
    /// ignoring '/' separators so tickers like "BTCUSDT" match "BTC/USDT".
    /// </summary>
    internal static bool IsTitleMatch(string title, string normalizedFilter)
    {
        if (!title.Contains('/', StringComparison.Ordinal))
        {
            return title.Contains(normalizedFilter, StringComparison.OrdinalIgnoreCase);
        }

        // Titles up to 64 characters are stripped of '/' on the stack, and longer ones fall back
        // to a heap array. Example: "BTC/USDT" becomes "BTCUSDT" and then matches the filter
        // "btcusdt".
        var span = title.Length <= 64 ? stackalloc char[64] : new char[title.Length];
        var length = 0;
        foreach (var c in title)
        {
            if (c != '/')
            {
                span[length++] = c;
            }
        }

        return span[..length].Contains(normalizedFilter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Increments the internal initialization counter.
    /// While <see cref="IsInternalInit"/> is true, filter-change events are suppressed.
    /// Must be paired with <see cref="EndInternalInit"/>.
    /// </summary>
    internal void BeginInternalInit()
    {
        internalInitCount++;
    }

    /// <summary>
    /// Decrements the internal initialization counter.
    /// When the counter reaches zero, filter-change events resume.
    /// Must be paired with <see cref="BeginInternalInit"/>.
    /// </summary>
    internal void EndInternalInit()
    {
        // Extra End calls are clamped at zero, so an unbalanced End cannot make the counter
        // negative.
        if (internalInitCount > 0)
        {
            internalInitCount--;
        }
    }

    /// <summary>
    /// Refreshes the active state of all user connection items and refocuses the filter
    /// text box in response to a connection change.
    /// </summary>
    internal void OnActiveConnectionChanged()
    {
        foreach (var connection in Connections)
        {
            connection.UpdateActiveConnectionState();
        }

        owner?.InvokeFocusFilterTextBox();
    }

    /// <summary>
    /// Cycles to the next connection tab after the currently active one, wrapping to the first
    /// when at the end. Bound to Ctrl+Tab in the symbol selector.
    /// </summary>
    internal void TabActiveConnection()
    {
        // If no connection is active, Ctrl+Tab does nothing. Otherwise it moves forward and wraps
        // around: with 3 connections, index 2 goes to 0.
        var activeIndex = -1;
        for (var i = 0; i < Connections.Count; i++)
        {
            if (Connections[i].IsActiveConnection)
            {
                activeIndex = i;
                break;
            }
        }

        if (activeIndex == -1)
        {
            return;
        }

        var nextIndex = activeIndex == Connections.Count - 1 ? 0 : activeIndex + 1;
        Connections[nextIndex].IsActiveConnection = true;
    }

    /// <summary>
    /// Sets the reference to the owner popup control used for post-activation focus management
    /// and keyboard handling.
    /// </summary>
    internal void UpdateOwner(SymbolsSelectorControl owner)
    {
        this.owner = owner;
    }

    /// <summary>
    /// Updates the selected symbol, persists the exchange preference, and notifies listeners
    /// of the new symbol selection. The observable list is not re-filtered after the change.
    /// </summary>
    internal void UpdateSymbol(SymbolViewModel value)
    {
        try
        {
            // A null argument keeps the current selection. The SelectedSymbol setter never passes
            // null, so this only matters for direct callers.
            value ??= selectedSymbol;

            selectedSymbol = value;
            if (!IsInternalInit)
            {
                if (selectedSymbol != null && !IsPropMode)
                {
                    UpdateActiveExchange(selectedSymbol.Source.Exchange);
                }

                // In prop mode, no connection is passed to the owner, only the symbol.
                var args = selectedSymbol != null
                    ? new TradeApp.Models.TradingSystem.SelectedSymbolArgs(
                        IsPropMode ? null : TradeApp.TradingSystem.TradingCore.ExchangeStorage[selectedSymbol.Source.Exchange].DefaultExchangeUserConnection,
                        selectedSymbol.Source)
                    : default;

                OwnerViewModel.SelectSymbol(args);

                // The backing fields are cleared directly, without raising TitleFilter change, so
                // the search box keeps its displayed text until the next binding update.
                titleFilter = string.Empty;
                titleFilterForMatch = string.Empty;
            }

            RaisePropertyChanged(nameof(SelectedSymbol));
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(Models.Notification.AppNotification.AvaloniaException, e);
        }
    }

    /// <summary>
    /// Synchronizes the selector state with the current configuration values —
    /// symbol type filter, exchange filters, and quote filters.
    /// </summary>
    internal void UpdateProperties()
    {
        LoadConfigs();
        UpdateSymbols();
        RaisePropertyChanged(nameof(UpdateProperties));
        RaisePropertyChanged(nameof(QuotesFilter));
        FilterSymbols();
    }

    /// <summary>
    /// Builds and populates the exchange filter list from all active exchanges
    /// that have a connection, preserving each exchange's persisted checked state.
    /// A "toggle all" master item is always prepended at index zero.
    /// Clears the list when called in prop mode.
    /// </summary>
    internal void InitExchanges()
    {
        if (IsPropMode)
        {
            Exchanges.Clear();
            RaisePropertyChanged(nameof(Exchanges));
            RaisePropertyChanged(nameof(HasExchangeFilters));
            return;
        }

        // An exchange is listed only when its market data is connected. It must also either have
        // user connections, or be a non-Braroro exchange whose Braroro counterpart has none.
        // VisibleSymbol applies the same connection rule to individual symbols.
        var exchanges = TradeApp.TradingSystem.TradingCore.ExchangeStorage
            .Where(x => x.MarketDataProvider.Status == Braroro.Enums.ConnectionStatus.Connected && (x.UserConnections.HasConnections || !x.IsBraroro && !TradeApp.TradingSystem.TradingCore.ExchangeStorage.GetBraroro(x.Type).UserConnections.HasConnections))
            .Select(x => new SymbolsSelectorExchangeViewModel(
                this,
                x.Type,
                ProgramCore.ConfigManager.General.SymbolsSelectorExchangesFilter.Contains(x.Type)))
            .ToList();

        // The master "all" item sits at index 0. Every Skip(1) and every Exchanges[0] access
        // relies on that position.
        exchanges.Insert(0, new SymbolsSelectorExchangeViewModel(this, ProgramCore.Localizer["AllQuotes"], false, true));

        // Apply exchange filters on the UI thread to avoid cross-thread collection updates
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                Exchanges.Clear();
                Exchanges.AddRange(exchanges);
                UpdateAllExchangesState();
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.AvaloniaException, ex);
            }
            finally
            {
                RaisePropertyChanged(nameof(Exchanges));
                UpdateExchangesFiltersState();
            }
        });
    }

    /// <summary>
    /// Builds and populates the connection filter list from the user connections registered
    /// with the exchange of the current symbol. Clears the list when called in prop mode.
    /// </summary>
    internal void InitConnections()
    {
        if (IsPropMode)
        {
            Connections.Clear();
            ConnectionsCount = 0;
            RaisePropertyChanged(nameof(Connections));
            RaisePropertyChanged(nameof(ShowConnectionsSelector));
            return;
        }

        var symbol = OwnerViewModel.Symbol;

        if (OwnerViewModel is not IHasConnection relationship || symbol == null)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Connections.Clear();
                RaisePropertyChanged(nameof(Connections));
                RaisePropertyChanged(nameof(ShowConnectionsSelector));
            });

            return;
        }

        var exchangeStorage = TradeApp.TradingSystem.TradingCore.ExchangeStorage[symbol.Exchange];
        // If no storage exists for the symbol's exchange, the existing connection list is left
        // unchanged.
        if (exchangeStorage == null)
        {
            return;
        }

        var items = exchangeStorage.UserConnections
            .Select(x => new UserConnectionViewModel(this, relationship, x))
            .ToList();

        // ConnectionsCount is set right away, while Connections is filled later at Render
        // priority. Until that posted work runs, the two can disagree.
        ConnectionsCount = items.Count;

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                Connections.Clear();
                Connections.AddRange(items);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.AvaloniaException, ex);
            }
            finally
            {
                RaisePropertyChanged(nameof(Connections));
                RaisePropertyChanged(nameof(ShowConnectionsSelector));
            }
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Applies a checked state to all single exchange items (skipping the master item).
    /// </summary>
    /// <param name="value"> The new checked state to propagate.</param>
    internal void UpdateAllSingleExchangesState(bool? value)
    {
        BeginInternalInit();
        try
        {
            foreach (var item in Exchanges.Skip(1))
            {
                item.IsChecked = value;
            }
        }
        finally
        {
            EndInternalInit();
        }
    }

    /// <summary>
    /// Applies a checked state to all single quote filter items (skipping the master item).
    /// </summary>
    internal void UpdateAllSingleQuoteState(bool? value)
    {
        BeginInternalInit();
        try
        {
            foreach (var item in quotesItems.Skip(1))
            {
                item.IsChecked = value;
            }
        }
        finally
        {
            EndInternalInit();
        }
    }

    /// <summary>
    /// Recomputes the master exchange filter item's checked state (all / none / partial)
    /// from the current individual item states.
    /// </summary>
    internal void UpdateAllExchangesState()
    {
        BeginInternalInit();
        try
        {
            var values = Exchanges.Skip(1).ToList();
            bool? result;

            if (values.TrueForAll(x => x.IsChecked == true))
            {
                result = true;
            }
            else
            {
                result = values.TrueForAll(x => x.IsChecked == false) ? false : null;
            }

            Exchanges[0].UpdateThreeState(result);
        }
        finally
        {
            EndInternalInit();
        }
    }

    /// <summary>
    /// Recomputes the master quote filter item's checked state (all / none / partial)
    /// from the current individual item states.
    /// </summary>
    internal void UpdateAllQuotesState()
    {
        BeginInternalInit();
        try
        {
            var values = quotesItems.Skip(1);
            quotesItems[0].UpdateThreeState(EnsureSameValues(values));
        }
        finally
        {
            EndInternalInit();
        }
    }

    /// <summary>
    /// Applies the current quote filter item states to the <see cref="QuotesFilter"/> list.
    /// </summary>
    internal void UpdateQuotesFilter()
    {
        BeginInternalInit();
        try
        {
            QuotesFilter = quotesItems
                .Where(x => x.IsChecked == true)
                .Select(x => x.Name)
                .ToList();
        }
        finally
        {
            EndInternalInit();
        }
    }

    /// <summary>
    /// Rebuilds the observable symbol list based on the current filter state.
    /// Each symbol is checked against status, exchange, quote, and title-filter conditions.
    /// Results are sorted by the current comparer and the previously selected symbol is restored.
    /// </summary>
    internal void FilterSymbols()
    {
        Symbol[]? sourceBuffer = null;
        int sourceCount = 0;

        // The symbol list is copied into a rented buffer under the lock, and filtering then runs
        // outside it, so listing and delisting events can change _symbols while the filter is
        // running.
        using (locker.EnterScope())
        {
            if (_symbols != null)
            {
                sourceCount = _symbols.Count;
                // A rented array can be longer than requested. Only the first sourceCount entries
                // are read, and the rest is never touched.
                sourceBuffer = System.Buffers.ArrayPool<Symbol>.Shared.Rent(sourceCount);
                _symbols.CopyTo(sourceBuffer);
            }
        }

        if (sourceBuffer == null)
        {
            return;
        }

        BeginInternalInit();
        try
        {
            SymbolViewModel? selectedSymbol = null;
            var filtered = new List<SymbolViewModel>();
            for (var i = 0; i < sourceCount; i++)
            {
                var symbol = sourceBuffer[i];
                var isVisible = VisibleSymbol(symbol);
                if (!isVisible)
                {
                    continue;
                }

                var viewModel = new SymbolViewModel(symbol) { IsVisible = isVisible };
                if (Equals(OwnerViewModel.Symbol, symbol))
                {
                    selectedSymbol = viewModel;
                }

                filtered.Add(viewModel);
            }

            filtered.Sort(comparer);
            ObservableSymbols = filtered;

            RaisePropertyChanged(nameof(ObservableSymbols));

            // While search text is present, the top-sorted match becomes the selection, so
            // pressing Enter picks the best hit. Without search text, the owner's current symbol
            // is reselected if it is still visible.
            if (!string.IsNullOrWhiteSpace(TitleFilter) && filtered.Count > 0)
            {
                // This assignment runs inside BeginInternalInit, so UpdateSymbol only stores the
                // value. It neither notifies the owner nor switches the connection.
                SelectedSymbol = filtered[0];
            }
            else if (selectedSymbol != null)
            {
                SelectedSymbol = selectedSymbol;
            }

            // The list box is updated on the UI thread, because FilterSymbols can run from
            // symbol-manager events raised on other threads.
            Dispatcher.UIThread.Post(() =>
            {
                if (owner != null)
                {
                    owner.SymbolsLb.SelectedItem = SelectedSymbol;
                }
            });
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(Models.Notification.AppNotification.UnhandledException, ex);
        }
        finally
        {
            // Clearing on return keeps pooled arrays from holding references to symbols. Returning
            // happens in finally, so a failed filter run still gives the buffer back.
            System.Buffers.ArrayPool<Symbol>.Shared.Return(sourceBuffer, clearArray: true);
            EndInternalInit();
        }
    }

    /// <summary>
    /// Raises property change notifications for the exchange filter active state,
    /// triggering any bindings that depend on whether any individual exchange filter is enabled.
    /// </summary>
    internal void UpdateExchangesFiltersState()
    {
        RaisePropertyChanged(nameof(HasExchangeFilters));
    }

    internal List<SymbolsSelectorCurrencyViewModel> GetQuotesItems(bool isFictiveCreation = false)
    {
        var items = new List<SymbolsSelectorCurrencyViewModel>();
        List<Symbol> localSymbols;
        using (locker.EnterScope())
        {
            localSymbols = _symbols?.ToList() ?? [];
        }

        try
        {
            // The cleared list is the same instance that QuotesFilter returns, so the selection is
            // rebuilt just below from the persisted config.
            _selectedQuote.Clear();

            var currencies = new HashSet<string>(StringComparer.Ordinal);
            var hasUsdt = false;
            foreach (var symbol in localSymbols)
            {
                var quote = symbol.QuoteAsset;
                if (quote.Equals("USDT", StringComparison.OrdinalIgnoreCase))
                {
                    hasUsdt = true;
                }

                currencies.Add(quote);
            }

            // On first use, the quote filter defaults to USDT when any symbol is quoted in USDT,
            // and otherwise to "All".
            if (ProgramCore.ConfigManager.General.SymbolsSelectorQuotesFilter.Count == 0)
            {
                ProgramCore.ConfigManager.General.SymbolsSelectorQuotesFilter = hasUsdt
                    ? ["USDT"]
                    : [allQuotesText];
                QuotesFilter = ProgramCore.ConfigManager.General.SymbolsSelectorQuotesFilter.ToList();
            }
            else
            {
                var currentFilters = ProgramCore.ConfigManager.General.SymbolsSelectorQuotesFilter;
                QuotesFilter = currentFilters.Contains(allQuotesText) ? [allQuotesText] : currentFilters.ToList();
            }

            if (!isFictiveCreation)
            {
                // USDT, USDC and KRW are pinned to the top in that order, each only if present.
                // All other quotes follow in ordinal order. Because the membership test ignores
                // case, the pinned label may differ in case from the symbols' own quote text.
                var filteredCurrencies = currencies.Where(q =>
                    !q.Equals("USDT", StringComparison.OrdinalIgnoreCase) &&
                    !q.Equals("USDC", StringComparison.OrdinalIgnoreCase) &&
                    !q.Equals("KRW", StringComparison.OrdinalIgnoreCase)).ToList();
                filteredCurrencies.Sort(StringComparer.Ordinal);

                if (currencies.Contains("KRW", StringComparer.OrdinalIgnoreCase))
                {
                    filteredCurrencies.Insert(0, "KRW");
                }

                if (currencies.Contains("USDC", StringComparer.OrdinalIgnoreCase))
                {
                    filteredCurrencies.Insert(0, "USDC");
                }

                if (currencies.Contains("USDT", StringComparer.OrdinalIgnoreCase))
                {
                    filteredCurrencies.Insert(0, "USDT");
                }

                foreach (var quote in filteredCurrencies)
                {
                    var isSelected = this.QuotesFilter.Contains(quote) || this.QuotesFilter.Contains(allQuotesText);
                    items.Add(new SymbolsSelectorCurrencyViewModel(this, quote, isSelected));
                }

                // The master item is checked only when every quote is checked, and unchecked only
                // when none are. A mixed set, or an empty list, gives null, which is the
                // indeterminate state.
                items.Insert(0, new SymbolsSelectorCurrencyViewModel(this, allQuotesText, EnsureSameValues(items), true));

                quotesItems = items;
            }
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(Models.Notification.AppNotification.UnhandledException, e);
        }

        return items;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Returns the shared IsChecked value of all items, or null when the items differ or the
    /// sequence is null or empty.
    /// </summary>
    private static bool? EnsureSameValues(IEnumerable<SymbolsSelectorCurrencyViewModel>? a)
    {
        if (a is null)
        {
            return null;
        }

        using var enumerator = a.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            return null;
        }

        var state = enumerator.Current.IsChecked;
        while (enumerator.MoveNext())
        {
            if (enumerator.Current.IsChecked != state)
            {
                return null;
            }
        }

        return state;
    }

    private void RefreshQuotesText()
    {
        if (_selectedQuote == null || _selectedQuote.Count == 0)
        {
            QuotesFilterText = string.Empty;
        }
        else if (_selectedQuote.Contains(allQuotesText))
        {
            QuotesFilterText = allQuotesText;
        }
        else
        {
            QuotesFilterText = string.Join(", ", _selectedQuote);
        }
    }

    private void Deactivation()
    {
        ProgramCore.HotKeysManager.SetState(true, "SymbolsSelector.Deactivation");
        selectedSymbol = null;

        using (locker.EnterScope())
        {
            isActive = false;
            _symbols = [];
        }
    }

    private void OnActivation(ReactiveUI.Primitives.Disposables.MultipleDisposable disposables)
    {
        BeginInternalInit();
        try
        {
            ProgramCore.HotKeysManager.SetState(false, "SymbolsSelector.Activation");

            // Quote items are rebuilt on a language change because the "All" label is localized
            // and is used as the stored filter key. The first activation is skipped because
            // prevLanguage starts out null, and VeryfySymbols builds the items
            // anyway.
            if (!string.Equals(lastLanguage, ProgramCore.Localizer.Language, StringComparison.Ordinal))
            {
                var prevLanguage = lastLanguage;
                lastLanguage = ProgramCore.Localizer.Language;

                allQuotesText = ProgramCore.Localizer["AllQuotes"];

                if (prevLanguage != null)
                {
                    GetQuotesItems(true);
                }
            }

            SelectedSymbol = null;

            LoadConfigs();

            // This subscription lives only for the activation and is disposed on deactivation.
            // While init is active, the initial emission is ignored.
            this.WhenAnyValue(x => x.QuotesFilter)
                .Subscribe(_ => OnQuotesFilterChanged())
                .DisposeWith(disposables);

            VeryfySymbols();

            if (owner != null)
            {
                owner.SymbolsLb.SelectedItem = SelectedSymbol;
            }

            // Deactivation drops the symbol list and marks the selector inactive, so events
            // between popups are ignored until VeryfySymbols reloads the list.
            Disposable.Create(Deactivation).DisposeWith(disposables);
        }
        finally
        {
            EndInternalInit();
        }
    }

    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_symbols))]
    private void VeryfySymbols()
    {
        using (locker.EnterScope())
        {
            isActive = true;
        }

        RefreshLocalSymbols();

        if (!IsPropMode)
        {
            GetQuotesItems(true);
        }

        // When LoadConfigs changes the market-type filter, it has already filtered the list
        // through UpdateSymbols, so filtering again here is skipped.
        if (!LoadConfigs())
        {
            FilterSymbols();
        }
    }

    /// <summary>
    /// Reads the symbol type filter from the owner view-model and applies it to the
    /// current view-model state.
    /// </summary>
    /// <returns>True if the symbol type filter was changed; false otherwise.</returns>
    private bool LoadConfigs()
    {
        var filter = OwnerViewModel;

        if (filter == null)
        {
            return false;
        }

        var type = filter.SymbolFilterType;
        if (type != symbolFilterType)
        {
            symbolFilterType = type;

            UpdateSymbols();
            return true;
        }

        return false;
    }

    private bool VisibleSymbol(Symbol x)
    {
        if (x == null)
        {
            return false;
        }

        try
        {
            if (!showPretrading && x.Status == TradeStatus.PreTrading)
            {
                return false;
            }

            if (IsPropMode)
            {
                return PropBraroroSymbolSelectorPolicy.Matches(x, symbolFilterType, titleFilterForMatch);
            }

            var passTab = symbolFilterType switch
            {
                SymbolFilterType.All => true,
                SymbolFilterType.Spot => x.Type == SymbolType.Spot,
                SymbolFilterType.Futures => x.Type == SymbolType.Future,
                _ => false,
            };

            if (!passTab)
            {
                return false;
            }

            var symbolsSelectorExchangesFilter = ProgramCore.ConfigManager.General.SymbolsSelectorExchangesFilter;

            // Only exchanges that are checked in the persisted exchange filter show symbols. An
            // empty filter hides everything in crypto mode.
            if (!symbolsSelectorExchangesFilter.Contains(x.Exchange))
            {
                return false;
            }

            var _selectedQuote = QuotesFilter;

            // An empty quote selection hides every symbol rather than showing all of them.
            if (_selectedQuote.Count == 0)
            {
                return false;
            }

            // The "USDT" entry also admits any symbol quoted in its exchange's default asset,
            // unless that default asset is KRW, so one checkbox covers each exchange's stablecoin
            // quote. With "All" selected, every quote passes.
            var showSymbol = _selectedQuote.Contains(allQuotesText)
                || (_selectedQuote.Contains("USDT") && x.QuoteAsset.Equals(x.Owner!.DefaultAsset, StringComparison.OrdinalIgnoreCase) && !string.Equals(x.Owner!.DefaultAsset, "KRW", StringComparison.OrdinalIgnoreCase))
                || _selectedQuote.Contains(x.QuoteAsset);

            if (!showSymbol)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(titleFilterForMatch))
            {
                showSymbol = x.BaseAsset.Contains(titleFilterForMatch, StringComparison.OrdinalIgnoreCase)
                             || IsTitleMatch(x.Title, titleFilterForMatch);
            }

            if (!showSymbol)
            {
                return false;
            }

            var exchangeGroup = TradeApp.TradingSystem.TradingCore.ExchangeStorage[x.Exchange];
            bool passConn;
            // A symbol is hidden when its exchange has no user connections but a connection exists
            // through the Braroro counterpart, and Braroro exchanges without connections are
            // always hidden.
            if (exchangeGroup.UserConnections.HasConnections)
            {
                passConn = true;
            }
            else if (!exchangeGroup.IsBraroro)
            {
                var braroro = TradeApp.TradingSystem.TradingCore.ExchangeStorage.GetBraroro(x.Exchange);
                passConn = !braroro.UserConnections.HasConnections;
            }
            else
            {
                passConn = false;
            }

            return passConn;
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(Models.Notification.AppNotification.AvaloniaException, e);
            return false;
        }
    }

    #endregion

    #region Private Handlers

    private void OnQuotesFilterChanged()
    {
        // Should not filter while reading data and setting selected values from config
        if (IsInternalInit)
        {
            return;
        }

        FilterSymbols();
    }

    private void OnTitleFilterChanged(string? x)
    {
        // Should not filter while reading data and setting selected values from config
        if (IsInternalInit)
        {
            return;
        }

        FilterSymbols();
    }

    private void UpdateSymbols()
    {
        RaisePropertyChanged(nameof(IsSpotFiltered));
        RaisePropertyChanged(nameof(IsAllFiltered));
        RaisePropertyChanged(nameof(IsFuturesFiltered));

        FilterSymbols();
    }

    private void UpdateActiveExchange(Braroro.Enums.ExchangeType exchange)
    {
        var group = TradeApp.TradingSystem.TradingCore.ExchangeStorage[exchange];
        TradeApp.TradingSystem.TradingCore.ExchangeStorage.UpdateDefaultConnection(group, group.DefaultExchangeUserConnection);
    }

    private void RefreshSymbols()
    {
        TradeApp.TradingSystem.TradingCore.SymbolsManager.GetSymbolsByExchangesAsync();
    }

    private void OnSymbolsLoaded(object? sender, Models.TradingSystem.Args.SymbolLoadedEventArgs e)
    {
        // The refreshing flag is cleared even while the selector is inactive, so the spinner state
        // stays correct for the next time the popup opens.
        IsSymbolsRerfreshing = false;

        if (!isActive)
        {
            return;
        }

        RefreshLocalSymbols();

        Dispatcher.UIThread.Post(FilterSymbols);
    }

    private void OnSymbolsRefresh(object? sender, EventArgs e)
    {
        IsSymbolsRerfreshing = true;
    }

    private void OnPretrading(object? sender, Models.TradingSystem.Args.PretradingEventArgs e)
    {
        using (locker.EnterScope())
        {
            if (!isActive)
            {
                return;
            }

            // _symbols is reset to an empty list on deactivation and is never set to null by the
            // code shown. The null-conditional guard only makes the comparison fail safely.
            if (_symbols?.Contains(e.Symbol) == false)
            {
                _symbols.Add(e.Symbol);
            }
        }

        Dispatcher.UIThread.Post(FilterSymbols);
    }

    private void OnListing(object? sender, Models.TradingSystem.Args.ListingEventArgs e)
    {
        using (locker.EnterScope())
        {
            if (isActive && _symbols != null && e.Symbol.IsActive && !_symbols.Contains(e.Symbol))
            {
                _symbols.Add(e.Symbol);
                // FilterSymbols is queued to the UI thread, so the filter pass runs after any
                // init block in progress there and does not hold the lock.
                Dispatcher.UIThread.Post(FilterSymbols);
            }
        }
    }

    private void OnDelisting(object? sender, Models.TradingSystem.Args.ListingEventArgs e)
    {
        using (locker.EnterScope())
        {
            if (isActive && _symbols?.Contains(e.Symbol) == true)
            {
                _symbols.Remove(e.Symbol);
                Dispatcher.UIThread.Post(FilterSymbols);
            }
        }
    }

    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_symbols))]
    private void RefreshLocalSymbols()
    {
        using (locker.EnterScope())
        {
            _symbols = TradeApp.Models.TradingSystem.SymbolsManager.GetSymbols(true);
        }
    }

    #endregion

    #region IDispose

    /// <summary>
    /// Dispose only unsubscribes from the symbol-manager events, and it is safe to call more than
    /// once.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnSymbolsRefreshing -= OnSymbolsRefresh;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnSymbolsLoaded -= OnSymbolsLoaded;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnListing -= OnListing;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnPretrading -= OnPretrading;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnDelisting -= OnDelisting;
    }

    #endregion
}

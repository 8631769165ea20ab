/*
 * Presents the user's exchange connections and a list of market-data filter rows for a settings
 * screen, and keeps both in step with TradingCore's exchange storages. Adding or removing a
 * connection updates the exchange, the shared connection storage and the visible list together,
 * then rebuilds the filter rows, because a row exists only for an exchange without connections.
 * MarketData always holds the "all quotes" row at index 0, followed by one row per eligible
 * exchange. Bulk row updates run between BeginInternalInit and EndInternalInit, so IsInternalInit
 * reports when changes come from this class rather than from the user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Avalonia.Collections;
using EnumsNET;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class ConnectionSettingsViewModel : ViewModelBase, IActivatableViewModel
{
    #region Own members

    private UserConnectionViewModel _selectedConnection;
    private bool _isMarketDataFiltersMenuVisible;
    /// <summary>
    /// Nesting counter for BeginInternalInit and EndInternalInit; a value above zero means a bulk
    /// update is in progress.
    /// </summary>
    private int _internalInit;
    private string _marketDataFiltersTitle = string.Empty;
    private readonly AvaloniaList<UserConnectionViewModel> _connections;
    /// <summary>
    /// Index 0 is the aggregate row and every later index is a single exchange; methods that skip
    /// or index the first element rely on this layout.
    /// </summary>
    private readonly List<MarketDataViewModeVIewModel> _marketData;

    #endregion


    #region Constructors

    public ConnectionSettingsViewModel()
    {
        _connections = new AvaloniaList<UserConnectionViewModel>();
        _marketData = new List<MarketDataViewModeVIewModel>(16);
        Activator = new ViewModelActivator();

        // Registers the activation handler first, then fills the connection list and the filter
        // rows; UpdateMarketDataFilters must run before anything reads MarketData[0].
        this.WhenActivated(WhenActivatedHandler);

        SetConnections();
        UpdateMarketDataFilters();
    }

    #endregion


    #region Properties

    public AvaloniaList<UserConnectionViewModel> Connections => _connections;

    public bool HasConnections => Connections.Count > 0;

    public UserConnectionViewModel SelectedConnection
    {
        get => _selectedConnection;
        set
        {
            // Re-selecting the same instance is ignored, so no notification is raised and
            // IsLoading is not toggled.
            if (ReferenceEquals(_selectedConnection, value))
                return;

            // The new selection is flagged as loading only while the change notification is
            // raised, and the flag is cleared again straight after.
            if (value != null)
                value.IsLoading = true;

            _selectedConnection = value;
            RaisePropertyChanged(nameof(SelectedConnection));

            if (value != null)
                value.IsLoading = false;
        }
    }

    public ViewModelActivator Activator { get; }

    public bool IsMarketDataFiltersMenuVisible
    {
        get => _isMarketDataFiltersMenuVisible;
        set
        {
            if (value == _isMarketDataFiltersMenuVisible)
                return;

            _isMarketDataFiltersMenuVisible = value;
            RaisePropertyChanged(nameof(IsMarketDataFiltersMenuVisible));
        }
    }

    internal List<MarketDataViewModeVIewModel> MarketData => _marketData;

    internal string MarketDataFiltersTitle
    {
        get => _marketDataFiltersTitle;
        set => this.RaiseAndSetIfChanged(ref _marketDataFiltersTitle, value);
    }

    internal bool IsInternalInit => _internalInit > 0;

    #endregion


    #region Public methods

    public void AddNewConnection(ExchangeType exchangeType)
    {
        // ConfigureConnection runs before the new connection joins Connections, so its colour is
        // chosen from the existing connections only.
        IExchange exchange = TradingCore.ExchangeStorage[exchangeType];

        //Create and configure new connection
        IExchangeUserConnection userConnection = exchange.CreateUserConnection();
        ConfigureConnection(ref userConnection);

        //Add new connection to exchanges
        exchange.UserConnections.Add(userConnection);
        TradingCore.ExchangeUserConnectionStorage.Add(userConnection);

        //Create view model
        UserConnectionViewModel userConnectionViewModel = new(userConnection);

        //Add new connection to view list
        Connections.Add(userConnectionViewModel);
        SelectedConnection = userConnectionViewModel;
        // The activation handler has already run for the existing items, so a connection added
        // later has to be activated here.
        userConnectionViewModel.WhenActivated();

        //Enable market data and rebuild MarketData list
        ExchangeType virtuallyRelatedExchangeType = ExchangeTypeUtility.GetRelatedExchangeType(exchangeType);
        // Marks market data as user-enabled for both this exchange and its related exchange type,
        // then rebuilds the rows, since this exchange now has a connection and loses its row.
        exchange.MarketDataProvider.IsUserEnabled = TradingCore.ExchangeStorage[virtuallyRelatedExchangeType].MarketDataProvider.IsUserEnabled = true;
        UpdateMarketDataFilters();
        RaisePropertyChanged(nameof(HasConnections));
    }

    public void RemoveSelectedConnection()
    {
        if (SelectedConnection == null)
            return;

        IExchange exchange = TradingCore.ExchangeStorage[SelectedConnection.Connection.Type];

        if (exchange == null)
            return;

        // The disconnect is not awaited; removal from the exchange and the shared storage goes
        // ahead immediately.
        SelectedConnection.Connection.DisconnectAsync();
        exchange.UserConnections.Remove(SelectedConnection.Connection.ID);
        TradingCore.ExchangeUserConnectionStorage.Remove(SelectedConnection.Connection.ID);

        //Handle deactivation
        SelectedConnection.HandleDeactivation();

        //Update view list
        int removedConnectionIndex = Connections.IndexOf(SelectedConnection);
        Connections.Remove(SelectedConnection);
        // Selects the item before the removed one, or the new first item when index 0 was removed;
        // for example, removing index 3 of 5 selects index 2.
        SelectedConnection = Connections.Count == 0 ? null : Connections[removedConnectionIndex == 0 ? 0 : removedConnectionIndex - 1];

        // The removed connection may have held the favourite flag, so another connection on the
        // same exchange is given it.
        EnsureFavoriteOwnerExists(exchange);
        UpdateMarketDataFilters();
        RaisePropertyChanged(nameof(HasConnections));
    }

    #endregion


    #region Internal methods

    internal void ClearEmptyConnections()
    {
        //Algorithm to remove all empty connections and assign IsFavorite flag to one of available connections, if required
        bool changed = false;

        foreach (IExchange exchange in TradingCore.ExchangeStorage)
        {
            bool needToReassignFlag = false;

            foreach (IExchangeUserConnection conn in exchange.UserConnections)
            {
                // A connection whose credential is empty is dropped from both the exchange and the
                // shared storage, and any favourite flag it held is remembered for reassignment.
                if (conn.Settings.Credential.IsEmpty)
                {
                    needToReassignFlag |= conn.Settings.IsFavorite;
                    changed = true;
                    exchange.UserConnections.Remove(conn.ID);
                    TradingCore.ExchangeUserConnectionStorage.Remove(conn.ID);
                }
            }

            if (needToReassignFlag)
            {
                //If one of connections has IsFavorite state, we need at least one connection with that state - let's assign it
                EnsureFavoriteOwnerExists(exchange);
            }
        }

        // The view list and the filter rows are rebuilt only when at least one connection was
        // removed.
        if (changed)
        {
            SetConnections();
            UpdateMarketDataFilters();
        }
    }

    internal void BeginInternalInit()
    {
        _internalInit++;
    }

    internal void EndInternalInit()
    {
        // The counter never goes below zero, so an unmatched End call has no effect.
        if (_internalInit != 0)
        {
            _internalInit--;
        }
    }

    internal void UpdateAllSingleExchangesState(bool? value)
    {
        BeginInternalInit();

        try
        {
            // Row 0 is skipped because its state is derived from the other rows by
            // UpdateAllMarketDataState.
            foreach (MarketDataViewModeVIewModel item in MarketData.Skip(1))
                item.IsChecked = value;
        }
        finally
        {
            EndInternalInit();
        }
    }

    internal void UpdateAllMarketDataState()
    {
        BeginInternalInit();

        try
        {
            List<MarketDataViewModeVIewModel> buffer = MarketData.Skip(1).ToList();

            // True when every exchange row is checked, false when every one is unchecked, and null
            // when they are mixed; with no exchange rows, TrueForAll on the empty list returns
            // true.
            bool? tristate = buffer.TrueForAll(x => x.IsChecked == true) ? true :
                buffer.TrueForAll(x => x.IsChecked == false) ? false : null;

            MarketData[0].UpdateThreeState(tristate);
        }
        finally
        {
            EndInternalInit();
        }
    }

    internal void UpdateMarketDataFiltersState()
    {
        // A checked aggregate row replaces the list of exchange names with a single localized
        // title.
        if (MarketData[0].IsChecked == true)
        {
            MarketDataFiltersTitle = ProgramCore.Localizer["AllUserConnectionsTitle"];
            return;
        }

        List<string> state = [];

        foreach (ExchangeType exchange in Enums.GetValues<ExchangeType>())
        {
            if (TradingCore.ExchangeStorage.Contains(exchange))
            {
                IExchange main = TradingCore.ExchangeStorage[exchange];
                // An exchange counts as connected if either it or its Braroro counterpart has user
                // connections.
                bool hasConnections = main.UserConnections.HasConnections || TradingCore.ExchangeStorage.GetBraroro(exchange).UserConnections.HasConnections;

                // Lists only non-Braroro exchanges that are user-enabled and have no connections,
                // which are the same exchanges that get their own row; if none qualify, the
                // localized empty text is shown.
                if (main.MarketDataProvider.IsUserEnabled && !main.IsBraroro && !hasConnections)
                    state.Add(exchange.GetDescription());
            }
        }

        MarketDataFiltersTitle = state.Count == 0 ? ProgramCore.Localizer["MarketDataEmpty"] : string.Join(", ", state);
    }

    internal void OnLanguageChanged()
    {
        UpdateMarketDataFiltersState();
        // Rebuilding the rows recreates the aggregate row with the current localized "AllQuotes"
        // text and recomputes the title again.
        UpdateMarketDataFilters();
    }

    #endregion


    #region Private methods

    private void ConfigureConnection(ref IExchangeUserConnection conn)
    {
        //Find the last added connection by visual order
        UserConnectionViewModel lastAddedConnection = null;
        // The connection with the highest VisualOrder is taken as the one added last.
        int maxVisualOrder = -1;

        foreach (UserConnectionViewModel connection in Connections)
        {
            if (connection.Connection.Settings.VisualOrder > maxVisualOrder)
            {
                maxVisualOrder = connection.Connection.Settings.VisualOrder;
                lastAddedConnection = connection;
            }
        }

        // With no existing connections, or when the last connection's colour is not in the default
        // list, the new connection keeps its default colour.
        if (lastAddedConnection == null)
            return;

        //Variate color
        for (int i = 0; i < ColorsUtility.DefaultColorsList.Count; i++)
        {
            if (ColorsUtility.DefaultColorsList[i].Color.Equals(lastAddedConnection.Color))
            {
                // Takes the next colour in the default list and wraps from the last entry back to
                // index 0.
                int choseIndex = i == ColorsUtility.DefaultColorsList.Count - 1 ? 0 : i + 1;
                conn.Settings.Color = ColorsUtility.DefaultColorsList[choseIndex].Color;
                return;
            }
        }
    }

    private void SetConnections()
    {
        Connections.Clear();

        //Set UserConnectionSettings
        SortedList<int, UserConnectionViewModel> sortedUserConnections = [];

        foreach (IExchange exchange in TradingCore.ExchangeStorage)
        {
            foreach (IExchangeUserConnection connection in exchange.UserConnections)
            {
                int visualOrder = connection.Settings.VisualOrder;

                // A taken VisualOrder key is moved up to the next free one; orders 2, 2 and 3 end
                // up under keys 2, 3 and 4, so no connection is lost and list order follows
                // VisualOrder.
                while (sortedUserConnections.ContainsKey(visualOrder))
                    visualOrder++;

                sortedUserConnections.Add(visualOrder, new UserConnectionViewModel(connection));
            }
        }

        Connections.AddRange(sortedUserConnections.Values);
        // After every rebuild the first connection is selected, or nothing when the list is empty.
        SelectedConnection = Connections.Count > 0 ? Connections[0] : null;
    }

    private void UpdateMarketDataFilters()
    {
        MarketData.Clear();
        // The aggregate row is created unchecked, and its real state is set afterwards by
        // UpdateAllMarketDataState.
        MarketData.Insert(0, new MarketDataViewModeVIewModel(this, ProgramCore.Localizer["AllQuotes"], false, true));

        foreach (ExchangeType exchangeType in Enums.GetValues<ExchangeType>())
        {
            if (TradingCore.ExchangeStorage.Contains(exchangeType))
            {
                IExchange exchange = TradingCore.ExchangeStorage[exchangeType];

                // Braroro exchanges never get their own row; they only count toward the connection
                // check of their main exchange.
                if (exchange.IsBraroro)
                    continue;

                // An exchange counts as connected when it or its Braroro counterpart has
                // connections, and a connected exchange gets no filter row.
                bool hasConnections = exchange.UserConnections.HasConnections || TradingCore.ExchangeStorage.GetBraroro(exchangeType).UserConnections.HasConnections;

                if (!hasConnections)
                    MarketData.Add(new MarketDataViewModeVIewModel(this, exchangeType, exchange.MarketDataProvider.IsUserEnabled, false));
            }
        }

        // The aggregate state must be computed before the title, because
        // UpdateMarketDataFiltersState reads MarketData[0].IsChecked.
        UpdateAllMarketDataState();
        UpdateMarketDataFiltersState();
    }

    /// <summary>
    /// Gives the favourite flag to the first Connected connection, or to the first connection when
    /// none is connected; an exchange with no connections is left unchanged, and flags already set
    /// on other connections are not cleared.
    /// </summary>
    private static void EnsureFavoriteOwnerExists(IExchange exchange)
    {
        bool foundFavorite = false;

        foreach (IExchangeUserConnection conn in exchange.UserConnections)
        {
            if (conn.Status == ExchangeStatus.Connected)
            {
                conn.Settings.IsFavorite = true;
                foundFavorite = true;
                break;
            }
        }

        if (!foundFavorite)
        {
            //Let's assign IsFavorite flag to the first connection in list
            IExchangeUserConnection connectionToFlag = exchange.UserConnections.FirstOrDefault();

            if (connectionToFlag != null)
            {
                connectionToFlag.Settings.IsFavorite = true;
            }
        }
    }

    /// <summary>
    /// Runs HandleDeactivation on each connection item listed when the registered disposable is
    /// disposed.
    /// </summary>
    private void DisposableHandler()
    {
        foreach (UserConnectionViewModel connectionViewModel in Connections)
        {
            connectionViewModel.HandleDeactivation();
        }
    }

    private void WhenActivatedHandler(ReactiveUI.Primitives.Disposables.MultipleDisposable disposables)
    {
        RaisePropertyChanged(nameof(HasConnections));

        foreach (UserConnectionViewModel connectionViewModel in Connections)
        {
            connectionViewModel.WhenActivated();
            // The deactivation callback is registered inside the loop, so there is one disposable
            // per connection and each one runs DisposableHandler over the whole list.
            System.Reactive.Disposables.Disposable.Create(DisposableHandler)
                .DisposeWith(disposables);
        }
    }

    #endregion
}

/*
 * Keeps a dock panel's three alert tables (active, triggered and team) in step with the trading
 * core. The constructor first takes a snapshot of Signal and ServerAlert levels from the loaded
 * symbols and splits them between the active and executed tables. It then subscribes to exchange,
 * team and symbol events, whose handlers move levels between those tables as they are added,
 * edited, triggered, reset or removed. A triggered alert that is not silent marks the panel and
 * its owning tab as alerted and records the symbol in a locked set, which Activate later drains.
 * The selected table is one enum value, shown through three boolean properties and saved with each
 * table's settings in the layout database.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using ReactiveUI;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Tables.Notifications;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.TradingSystem.Interfaces;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.Tables.Notifications;

namespace TradeApp.ViewModels.Tables.Notifications;

/// <summary>
/// Dock panel that mirrors price alerts from ExchangeStorage and BraroroTeams into three tables:
/// active, triggered (Executed) and team. It stays subscribed to these static events until Dispose,
/// so a panel that is never disposed keeps receiving updates.
/// </summary>
internal sealed class AlertsWindowViewModel : WindowDocument, IWindowViewModel, IDisposable, IRenameViewModel
{
    /// <summary>
    /// Guards _unkownSymbols. Activate copies and clears the set within one scope, so a symbol that
    /// an alert handler adds cannot be lost between the copy and the clear.
    /// </summary>
    private readonly Lock _unkownSymbolLock = new();
    /// <summary>
    /// Symbols that have had a non-silent alert and are still waiting for a reset. The alerted
    /// handler adds to it, Activate empties it, and the reset-alert handler removes one symbol at a
    /// time.
    /// </summary>
    private readonly HashSet<Symbol> _unkownSymbols = [];

    /// <summary>
    /// Backing value for the three Is*TableSelected properties. LoadFromDB sets it to Active when
    /// no saved item exists.
    /// </summary>
    private AlertsTableType _selectedTable;
    private bool _isRenameMode;
    private bool _isDisposed;
    /// <summary>
    /// Assigned only by SetupTab. Every use goes through ?., so alerts that arrive before a tab is
    /// attached only change _isAlertedState.
    /// </summary>
    private AlertsTab _tab = null!;
    private bool _isClearButtonVisible = false;
    /// <summary>
    /// Set by a non-silent alert and cleared by Activate. SetupTab reads it so that a tab attached
    /// after an alert still shows the alerted mark.
    /// </summary>
    private bool _isAlertedState;
    private ReactiveCommand<Unit, Unit> _renameCommand;
    private Control _ownerControl;
    private bool _isHotkeysBlock;

    public ReactiveCommand<Unit, Unit> RenameCommand
    {
        get => _renameCommand;
        set => _renameCommand = value;
    }

    public Type WindowType => typeof(AlertsWindow);
    public Control OwnerControl
    {
        get => _ownerControl;
        set => _ownerControl = value;
    }
    public bool IsHotkeysBlocked
    {
        get => _isHotkeysBlock;
        set => _isHotkeysBlock = value;
    }

    public bool IsRenamingMode
    {
        get => _isRenameMode;
        set
        {
            if (_isRenameMode == value)
            {
                return;
            }

            _isRenameMode = value;
            this.RaisePropertyChanged();

            // Turning rename mode on calls SetState with false under the "Alerts.Renaming" key,
            // and turning it off calls it with true. The early return above prevents a repeated
            // value from calling it again.
            ProgramCore.HotKeysManager.SetState(!value, "Alerts.Renaming");
        }
    }

    internal AlertsWindow? OwnerWindow => _ownerControl as AlertsWindow;
    internal ReactiveCommand<Unit, Unit> ClearAlertsCommand { get; }
    internal ActiveAlertsTableViewModel ActiveAlertsViewModel { get; private set; }
    internal ExecutedAlertsTableViewModel ExecutedAlertsViewModel { get; private set; }
    internal TeamAlertsTableViewModel TeamAlertsViewModel { get; private set; }

    internal bool IsClearButtonVisible
    {
        get => _isClearButtonVisible;
        set => this.RaiseAndSetIfChanged(ref _isClearButtonVisible, value);
    }

    /// <summary>
    /// Setting one of these flags to true selects that table. Setting it to false on the selected
    /// table moves to a fixed other table: Executed goes to Team, Active goes to Executed, Team
    /// goes to Active. Setting false on a table that is not selected does nothing. For example,
    /// with Active selected, IsActiveTableSelected = false selects Executed.
    /// </summary>
    public bool IsExecutedTableSelected
    {
        get => _selectedTable == AlertsTableType.Executed;
        set
        {
            if (IsExecutedTableSelected == value)
            {
                return;
            }

            SelectedTable = value ? AlertsTableType.Executed : AlertsTableType.Team;
        }
    }

    public bool IsActiveTableSelected
    {
        get => _selectedTable == AlertsTableType.Active;
        set
        {
            if (IsActiveTableSelected == value)
            {
                return;
            }

            SelectedTable = value ? AlertsTableType.Active : AlertsTableType.Executed;
        }
    }

    public bool IsTeamTableSelected
    {
        get => _selectedTable == AlertsTableType.Team;
        set
        {
            if (IsTeamTableSelected == value)
            {
                return;
            }

            SelectedTable = value ? AlertsTableType.Team : AlertsTableType.Active;
        }
    }

    /// <summary>
    /// One change always flips two of the three flags, so all three raise change notifications.
    /// OwnerWindow is null when the owner control is not an AlertsWindow, and then the clear button
    /// is not refreshed here.
    /// </summary>
    private AlertsTableType SelectedTable
    {
        get => _selectedTable;
        set
        {
            if (_selectedTable == value)
            {
                return;
            }

            _selectedTable = value;
            this.RaisePropertyChanged(nameof(IsExecutedTableSelected));
            this.RaisePropertyChanged(nameof(IsActiveTableSelected));
            this.RaisePropertyChanged(nameof(IsTeamTableSelected));

            OwnerWindow?.UpdateClearButtonVisiblity();
        }
    }

    public AlertsWindowViewModel()
    {
        HotkeyType = HotkeyType.AlertsTable;

        RenameCommand = ReactiveCommand.Create(OnRenameCommandHandler);
        ClearAlertsCommand = ReactiveCommand.Create(OnClearCommandHandler);

        // The tables must exist before RisePriceLevels runs, because it fills them and then
        // subscribes handlers that write into them.
        ActiveAlertsViewModel = new ActiveAlertsTableViewModel();
        ExecutedAlertsViewModel = new ExecutedAlertsTableViewModel();
        TeamAlertsViewModel = new TeamAlertsTableViewModel();

        RisePriceLevels();
    }

    #region Cleaners

    /// <summary>
    /// The _isDisposed guard makes a second call do nothing. It removes the same eleven handlers
    /// that RisePriceLevels attaches.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;

        ActiveAlertsViewModel?.Dispose();
        ExchangeStorage.OnPriceLevelAdded -= ExchangeStorage_OnPriceLevelAdded;
        ExchangeStorage.OnPriceLevelEdited -= ExchangeStorage_OnPriceLevelEdited;
        ExchangeStorage.OnPriceLevelAlerted -= ExchengeStorage_OnPriceLevelAlerted;
        ExchangeStorage.OnPriceLevelResetAlertedState -= ExchangeStorage_OnPriceLevelResetAlertedState;
        ExchangeStorage.OnPriceLevelsRemoved -= ExchangeStorage_OnPriceLevelsRemoved;
        ExchangeStorage.OnHistoryPriceLevelRemoved -= ExchangeStorage_OnHistoryPriceLevelRemoved;
        ExchangeStorage.OnPriceLevelsClear -= ExchangeStorage_OnPriceLevelsClear;
        ExchangeStorage.OnPriceLevelResetAlert -= ExchangeStorage_OnPriceLevelResetAlert;
        TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.OnAlertReceived -= BraroroTeams_OnAlertReceived;
        TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.OnBraroroTeamsInitialized -= BraroroTeams_OnBraroroTeamsInitialized;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnSymbolsLoaded -= SymbolsManager_OnSymbolsLoaded;
    }

    #endregion

    #region Saver/Loader

    public override void SaveToDB(LayoutDBContext context)
    {
        // Only the selected table is stored under this panel's property id. Each table saves its
        // own settings, keyed by this document's Id.
        context.Add(new DBSettingItem(GetPropertyID(nameof(SelectedTable)), SelectedTable.AsString()));

        ActiveAlertsViewModel?.SaveToDB(context, Id);
        ExecutedAlertsViewModel?.SaveToDB(context, Id);
        TeamAlertsViewModel?.SaveToDB(context, Id);
    }

    public override void LoadFromDB(LayoutDBContext context)
    {
        DBSettingItem? sibItem = context.Find<DBSettingItem>(GetPropertyID(nameof(SelectedTable)));
        // A missing item falls back to Active, and FromString is also given Active as its
        // fallback. Assigning through SelectedTable raises the flag notifications and refreshes
        // the clear button.
        SelectedTable = sibItem == null ? AlertsTableType.Active : sibItem.Data.FromString(AlertsTableType.Active);

        ActiveAlertsViewModel?.LoadFromDB(context, Id);
        ExecutedAlertsViewModel?.LoadFromDB(context, Id);
        TeamAlertsViewModel?.LoadFromDB(context, Id);
    }
    #endregion

    #region Methods

    public void UnlinkRecordsRow()
    {
        ActiveAlertsViewModel?.UnlinkRecordsRow();
        ExecutedAlertsViewModel?.UnlinkRecordsRow();
        TeamAlertsViewModel?.UnlinkRecordsRow();
    }

    internal void SetupTab(AlertsTab tab)
    {
        _tab = tab;
        if (_isAlertedState)
        {
            _tab?.RestoreAlertedState();
        }
    }

    /// <summary>
    /// Clears the alerted state. It takes the pending symbols out under the lock and raises one
    /// RaiseSymbolAlertsReset per symbol after the lock is released. Then it resets the marks on
    /// this tab, on the executed table and on the owning TabDocumentViewModel. When nothing is
    /// pending, no reset events are raised, but the marks are still cleared.
    /// </summary>
    internal void Activate()
    {
        _isAlertedState = false;

        Symbol[]? symbols;

        using (_unkownSymbolLock.EnterScope())
        {
            if (_unkownSymbols.Count == 0)
            {
                symbols = null;
            }
            else
            {
                symbols = _unkownSymbols.ToArray();
                _unkownSymbols.Clear();
            }
        }

        if (symbols != null)
        {
            foreach (Symbol symbol in symbols)
            {
                ExchangeStorage.RaiseSymbolAlertsReset(symbol);
            }
        }

        _tab?.ResetAlertedState();
        ExecutedAlertsViewModel?.Activate();

        DockFactory.FindOwner<TabDocumentViewModel>(this)?.ResetAlertedState();
    }

    /// <summary>
    /// Acts only on the table now shown. The team table has no removal, so its case does nothing.
    /// </summary>
    internal void RemoveSelected()
    {
        switch (SelectedTable)
        {
            case AlertsTableType.Executed:
                ExecutedAlertsViewModel?.RemoveSelected();
                break;
            case AlertsTableType.Active:
                ActiveAlertsViewModel?.RemoveSelected();
                break;
            case AlertsTableType.Team:
                break;
        }
    }
    #endregion

    #region Private methods

    /// <summary>
    /// Classifies each level by one rule. An activated, non-repeatable level becomes an executed
    /// record with a fresh id and IsNew false. Every other level goes to the active table. For
    /// example, a repeatable level that has already fired stays active.
    /// </summary>
    private void RisePriceLevels()
    {
        List<Tuple<Symbol, IPriceLevel>> levels = [];
        List<ExecutedAlertRecord> executedLevels = [];

        foreach (IExchange exchange in ExchangeStorage.GetAll())
        {
            // Exchanges of type BitgetBraroro are skipped when the initial alerts are collected.
            if (exchange.Type == ExchangeType.BitgetBraroro)
            {
                continue;
            }

            foreach (Symbol symbol in exchange.SymbolStorage.GetSymbols(true))
            {
                AvaloniaList<IPriceLevel> symbolLevels = symbol.PriceLevels[PriceLevelType.Signal];
                // Drawings of type Signal or ServerAlert are also treated as alerts. When any exist they
                // are merged with the Signal levels and re-sorted by PriceLong, highest first.
                IPriceLevel[] legacyLevels = symbol.Drawings.Where(x => x.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert).Select(x => (IPriceLevel)x).ToArray();

                if (legacyLevels.Length > 0)
                {
                    symbolLevels.AddRange(legacyLevels);
                    symbolLevels = new AvaloniaList<IPriceLevel>(symbolLevels.OrderByDescending(x => x.PriceLong));
                }

                foreach (IPriceLevel level in symbolLevels)
                {
                    if (level.IsActivated)
                    {
                        if (level.IsRepeatable)
                        {
                            levels.Add(new Tuple<Symbol, IPriceLevel>(symbol, level));
                        }
                        else
                        {
                            // The snapshot records are created at startup, not from a new trigger,
                            // so IsNew is false.
                            executedLevels.Add(new ExecutedAlertRecord(symbol, level, GuidUtility.GenerateNotCryptoQualityGuid()) { IsNew = false });
                        }
                    }
                    else
                    {
                        levels.Add(new Tuple<Symbol, IPriceLevel>(symbol, level));
                    }

                }
            }
        }

        ActiveAlertsViewModel?.AddPriceLevels(levels);
        ExecutedAlertsViewModel?.AddPriceLevels(executedLevels);

        // Handlers are attached only after the snapshot has been added to the tables. The team
        // table is then filled from its own source.
        ExchangeStorage.OnPriceLevelAdded += ExchangeStorage_OnPriceLevelAdded;
        ExchangeStorage.OnPriceLevelEdited += ExchangeStorage_OnPriceLevelEdited;
        ExchangeStorage.OnPriceLevelAlerted += ExchengeStorage_OnPriceLevelAlerted;
        ExchangeStorage.OnPriceLevelResetAlertedState += ExchangeStorage_OnPriceLevelResetAlertedState;
        ExchangeStorage.OnPriceLevelsRemoved += ExchangeStorage_OnPriceLevelsRemoved;
        ExchangeStorage.OnHistoryPriceLevelRemoved += ExchangeStorage_OnHistoryPriceLevelRemoved;
        ExchangeStorage.OnPriceLevelsClear += ExchangeStorage_OnPriceLevelsClear;
        ExchangeStorage.OnPriceLevelResetAlert += ExchangeStorage_OnPriceLevelResetAlert;
        TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.OnAlertReceived += BraroroTeams_OnAlertReceived;
        TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.OnBraroroTeamsInitialized += BraroroTeams_OnBraroroTeamsInitialized;
        TradeApp.TradingSystem.TradingCore.SymbolsManager.OnSymbolsLoaded += SymbolsManager_OnSymbolsLoaded;
        TeamAlertsViewModel?.InitilizeData();
    }

    #endregion

    #region Commands handlers

    private void OnRenameCommandHandler()
    {
        IsRenamingMode = !IsRenamingMode;
    }

    /// <summary>
    /// The confirmation key is the active-table message only when Active is selected; Executed and
    /// Team both use the executed message. After ConfigureAwait(false), the clear event may be
    /// raised off the UI thread. When Team is selected, the clear handler in this class does
    /// nothing.
    /// </summary>
    private async void OnClearCommandHandler()
    {
        // With no Window above the owner control, no dialog is shown and nothing is cleared.
        Window? window = TopLevel.GetTopLevel(_ownerControl) as Window;

        if (window == null)
        {
            return;
        }

        string confirmationMessageKey = SelectedTable == AlertsTableType.Active ? "ClearActiveAlertsConfirmation" : "ClearExecutedAlertsConfirmation";

        if (await new MessageBox(
                ProgramCore.Localizer[confirmationMessageKey],
                ProgramCore.Localizer["Confirmation"],
                MessageBox.ButtonsType.YesNo,
                MessageBox.ConfirmationType.Removing).ShowDialog<bool>(window).ConfigureAwait(false))
        {
            ExchangeStorage.RaisePriceLevelsClear(SelectedTable);
        }
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// Only Signal and ServerAlert levels are handled. The two conditions below are exact
    /// complements, so each level goes into exactly one table. Executed records are marked new
    /// unless the event comes from loading.
    /// </summary>
    private void ExchangeStorage_OnPriceLevelAdded(object? sender, PriceLevelEventArgs e)
    {
        if (e.Level.Type is not (PriceLevelType.ServerAlert or PriceLevelType.Signal))
        {
            return;
        }

        if (e.Level.IsActivated && !e.Level.IsRepeatable)
        {
            ExecutedAlertRecord record = new(e.Symbol, e.Level, e.ID) { IsNew = !e.IsLoading };
            ExecutedAlertsViewModel?.AddPriceLevel(record);
        }

        if (!e.Level.IsActivated || e.Level.IsRepeatable)
        {
            ActiveAlertsViewModel?.AddPriceLevel(e.Symbol, e.Level);
        }
    }

    private void ExchangeStorage_OnPriceLevelEdited(object? sender, PriceLevelEventArgs e)
    {
        // A level whose type is no longer Signal or ServerAlert is removed from the active table,
        // because an edit may have changed its type.
        if (e.Level.Type is not (PriceLevelType.ServerAlert or PriceLevelType.Signal))
        {
            ActiveAlertsViewModel?.RemovePriceLevel(e.Symbol, e.Level);
            return;
        }

        // Edits to activated, non-repeatable levels change neither table, because those levels
        // live only in the executed table.
        if (!e.Level.IsActivated || e.Level.IsRepeatable)
        {
            ActiveAlertsViewModel?.EditPriceLevel(e.Symbol, e.Level);
        }
    }

    /// <summary>
    /// Silent alerts still create a record but leave the alerted state, the pending symbols and the
    /// tab marks unchanged. A non-repeatable level moves from the active table to the executed
    /// table. A repeatable level stays active, is refreshed there, and its record is added with the
    /// extra flag set to true.
    /// </summary>
    private void ExchengeStorage_OnPriceLevelAlerted(object? sender, PriceLevelEventArgs e)
    {
        if (e.Level.Type is not (PriceLevelType.ServerAlert or PriceLevelType.Signal))
        {
            return;
        }

        if (!e.IsSilentForUser)
        {
            _isAlertedState = true;

            using (_unkownSymbolLock.EnterScope())
            {
                _unkownSymbols.Add(e.Symbol);
            }

            _tab?.SetAlertedState();
            DockFactory.FindOwner<TabDocumentViewModel>(this)?.SetAlertedState();
        }

        ExecutedAlertRecord record = new(e.Symbol, e.Level, e.ID)
        {
            IsNew = true,
            AlertSignal = e.AlertSignal,
            Volume = e.Volume,
            VolumeType = e.VolumeType,
        };

        if (!e.Level.IsRepeatable)
        {
            ActiveAlertsViewModel?.RemovePriceLevel(e.Symbol, e.Level);
            ExecutedAlertsViewModel?.AddPriceLevel(record);
        }
        else
        {
            ActiveAlertsViewModel?.EditPriceLevel(e.Symbol, e.Level);
            ExecutedAlertsViewModel?.AddPriceLevel(record, true);
        }
    }

    /// <summary>
    /// Undoes a trigger: the level leaves the executed table and goes back into the active table.
    /// </summary>
    private void ExchangeStorage_OnPriceLevelResetAlertedState(object? sender, PriceLevelEventArgs e)
    {
        if (e.Level.Type is not (PriceLevelType.ServerAlert or PriceLevelType.Signal))
        {
            return;
        }

        ExecutedAlertsViewModel?.RemovePriceLevel(e.Symbol, e.Level, true);
        ActiveAlertsViewModel?.AddPriceLevel(e.Symbol, e.Level);
    }

    /// <summary>
    /// Every removed level is passed to the active table. Only activated, non-repeatable alert
    /// levels are passed to the executed table. The flag is true when the first such level is a
    /// DrawingObject or the removal is a shadow removal; for example, an executed drawing plus a
    /// plain level yields true.
    /// </summary>
    private void ExchangeStorage_OnPriceLevelsRemoved(object? sender, PriceLevelsEventArgs e)
    {
        if (e.Levels == null)
        {
            return;
        }

        ActiveAlertsViewModel?.RemovePriceLevels(e.Symbol, e.Levels);
        List<IPriceLevel> executedLevels = new(e.Levels.Count);

        foreach (IPriceLevel level in e.Levels)
        {
            if (level.Type is PriceLevelType.ServerAlert or PriceLevelType.Signal && level.IsActivated && !level.IsRepeatable)
            {
                executedLevels.Add(level);
            }
        }

        if (executedLevels.Count > 0)
        {
            ExecutedAlertsViewModel?.RemovePriceLevels(e.Symbol, executedLevels, executedLevels[0] is DrawingObject || e.IsShadowRemove);
        }
    }

    /// <summary>
    /// Removes executed rows by their record ids rather than by level.
    /// </summary>
    private void ExchangeStorage_OnHistoryPriceLevelRemoved(object? sender, PriceLevelsEventArgs e)
    {
        ExecutedAlertsViewModel?.RemovePriceLevelRows(e.IDs);
    }

    private void ExchangeStorage_OnPriceLevelsClear(object? sender, AlertsTableType table)
    {
        // The clear event is shared by every panel, and each one clears the table the user
        // cleared, whichever table it has selected. The team table is never cleared.
        switch (table)
        {
            case AlertsTableType.Executed:
                ExecutedAlertsViewModel?.ClearAlerts();
                break;
            case AlertsTableType.Active:
                ActiveAlertsViewModel?.ClearAlerts();
                break;
            case AlertsTableType.Team:
                break;
        }
    }

    /// <summary>
    /// Ignores symbols that are not pending. When the removal leaves the set empty, the full
    /// Activate runs after the lock is released. For example, with A and B pending, resetting A
    /// does nothing further, and resetting B then calls Activate.
    /// </summary>
    private void ExchangeStorage_OnPriceLevelResetAlert(object? sender, PriceLevelEventArgs e)
    {
        bool isEmptyUnknownSymbols = false;

        using (_unkownSymbolLock.EnterScope())
        {
            if (!_unkownSymbols.Contains(e.Symbol))
            {
                return;
            }

            _unkownSymbols.Remove(e.Symbol);
            isEmptyUnknownSymbols = _unkownSymbols.Count == 0;
        }

        if (isEmptyUnknownSymbols)
        {
            Activate();
        }
    }

    /// <summary>
    /// A received team alert is appended to the team table.
    /// </summary>
    private void BraroroTeams_OnAlertReceived(BraroroTeamAppAlert obj)
    {
        TeamAlertsViewModel?.Add(obj);
    }

    /// <summary>
    /// Team initialisation and symbol loading both rebuild the team table through InitilizeData.
    /// </summary>
    private void BraroroTeams_OnBraroroTeamsInitialized()
    {
        TeamAlertsViewModel?.InitilizeData();
    }

    private void SymbolsManager_OnSymbolsLoaded(object? sender, SymbolLoadedEventArgs e)
    {
        TeamAlertsViewModel?.InitilizeData();
    }

    #endregion
}

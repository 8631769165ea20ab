/*
 * Backs one checkbox row in the equity table's list of exchange user connections, which either
 * stands for a single connection or, with no connection, for all of them. Changing IsChecked adds
 * or removes connection IDs in the owner's SelectedUserConnectionsIds, then asks the owner to
 * refresh its row states, filters and data. While the owner reports IsInternalInit, the owner-wide
 * refreshes are skipped, so rows can be set up without triggering them.
 */
using ReactiveUI;
using System.Linq;
using System.Reactive.Linq;

using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.ViewModels.Tables.TradingTables
{
    internal sealed class EquityTableUserConnectionsViewModel :
        ViewModelBase
    {
        #region Поля
        private readonly EquityTableViewModel ownerViewModel;
        /// <summary>
        /// Set only for the duration of UpdateThreeState, so the owner can store null
        /// (indeterminate) without the setter coercing it or rebuilding the selection.
        /// </summary>
        private bool updateThreeState = default;
        private bool? isChecked;
        private string name;
        #endregion

        /// <summary>
        /// Passes a null name so that Name falls back to the connection's settings title.
        /// </summary>
        public EquityTableUserConnectionsViewModel(EquityTableViewModel ownerViewModel, IExchangeUserConnection conn,
            bool? isChecked, bool isThreeState = false) :
            this(ownerViewModel, (string)null!, isChecked, isThreeState)
                => UserConnection = conn;
        /// <summary>
        /// With this constructor UserConnection stays null, which makes the row act on every stored
        /// connection.
        /// </summary>
        public EquityTableUserConnectionsViewModel(EquityTableViewModel ownerViewModel, string name,
            bool? isChecked, bool isThreeState)
        {
            this.name = name;
            IsThreeState = isThreeState;
            this.isChecked = isChecked;
            this.ownerViewModel = ownerViewModel;

            ToggleCheckCommand = ReactiveCommand.Create(ToggleCheck);
        }

        #region Команды
        public ReactiveCommand<Unit, Unit> ToggleCheckCommand { get; }
        #endregion

        public string Name => name ?? UserConnection?.Settings.Title!;
        public bool IsThreeState { get; init; }
        public bool? IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;

                // Outside UpdateThreeState a null value becomes false, so only the owner can put a
                // row into the indeterminate state.
                isChecked = value is not null || updateThreeState ? value : false;

                // A three-state row syncs the single rows itself; any other row lets the owner
                // recompute every row's state.
                if (!ownerViewModel.IsInternalInit)
                    UpdateState();

                UpdateData();

                // The owner reloads its data only after the selection has been updated.
                if (!ownerViewModel.IsInternalInit)
                    ownerViewModel.InitializeData();

                RaisePropertyChanged();
            }
        }
        internal IExchangeUserConnection UserConnection { get; private set; }

        internal void UpdateThreeState(bool? value)
        {
            updateThreeState = true;
            IsChecked = value;
            updateThreeState = false;
        }

        private void UpdateState()
        {
            if (IsThreeState)
            {
                OnlyUpdateSingleState();
            }
            else
            {
                ownerViewModel.UpdateAllUserConnectionsState();
            }
        }
        private void OnlyUpdateSingleState()
        {
            // Pushes this row's value to every single row, then makes the selection match: all
            // stored IDs when checked, none otherwise.
            ownerViewModel.UpdateAllSingleUserConnectionsState(isChecked);

            if (isChecked.GetValueOrDefault())
            {
                ownerViewModel.SelectedUserConnectionsIds.Clear();
                foreach (var conn in TradingCore.ExchangeUserConnectionStorage.Select(x => x.ID))
                    ownerViewModel.SelectedUserConnectionsIds.Add(conn);
            }
            else
            {
                ownerViewModel.SelectedUserConnectionsIds.Clear();
            }

            ownerViewModel.UpdateUserConnectionsFiltersState();
        }

        private void UpdateData()
        {
            if (UserConnection is null)
            {
                // Null or owner-driven changes leave the selection untouched.
                if (isChecked is not null && !updateThreeState)
                {
                    if (isChecked.Value)
                    {
                        ownerViewModel.SelectedUserConnectionsIds.Clear();
                        foreach (var conn in TradingCore.ExchangeUserConnectionStorage.Select(x => x.ID))
                            ownerViewModel.SelectedUserConnectionsIds.Add(conn);
                    }
                    else
                    {
                        ownerViewModel.SelectedUserConnectionsIds.Clear();
                    }
                }
            }
            else
            {
                // A null value counts as unchecked, so the ID is removed.
                if (isChecked.GetValueOrDefault())
                {
                    ownerViewModel.SelectedUserConnectionsIds.Add(UserConnection.ID);
                }
                else
                {
                    ownerViewModel.SelectedUserConnectionsIds.Remove(UserConnection.ID);
                }

                ownerViewModel.UpdateUserConnectionsFiltersState();
            }
        }

        /// <summary>
        /// Indeterminate goes to false, for example null → false, then false → true.
        /// </summary>
        private void ToggleCheck()
            => IsChecked = isChecked switch
            {
                null => false,
                _ => !isChecked.Value
            };
    }
}

/*
 * Backs the confirmation shown when closing a workspace or the application, showing how many
 * positions are still open across all exchange connections and how many orders the trading system
 * counts. Both counts are taken once in the constructor and are not refreshed while the dialog is
 * open. Each choice closes the owner with a WorkspaceConfirmationResult. The two show-widget
 * commands close it with Cancel and then run the open-tables hotkey command for the orders or
 * positions table.
 */
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Linq;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Utils;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Controls;
using TradeApp.Windows.MainWindow.Commands;

namespace TradeApp.ViewModels
{
    internal sealed class WorkspaceClosingConfirmationViewModel : ViewModelBase
    {
        #region Constants, fields, delegates, events, enums

        /// <summary>
        /// Result the owner window is closed with; Cancel is also used when the user jumps to a
        /// table widget.
        /// </summary>
        internal enum WorkspaceConfirmationResult
        {
            Cancel,
            CloseApp,
            CloseWorkspace
        }

        private readonly Window _owner;
        private int _positions;
        private int _orders;

        private readonly ReactiveUI.ReactiveCommand<Unit, Unit> _closeAppCommand;
        private readonly ReactiveUI.ReactiveCommand<Unit, Unit> _closeWorkspaceCommand;
        private readonly ReactiveUI.ReactiveCommand<Unit, Unit> _cancelCommand;
        private readonly ReactiveUI.ReactiveCommand<Unit, Unit> _showPositionsWidgetCommand;
        private readonly ReactiveUI.ReactiveCommand<Unit, Unit> _showOrdersWidgetCommand;

        private HeaderPanelViewModel _headerViewModel;


        #endregion //Constants, fields, delegates, events, enums

        public WorkspaceClosingConfirmationViewModel(Window owner)
        {
            _owner = owner;

            // Window.Close(object) passes the value back as the dialog result.
            _closeAppCommand = ReactiveUI.ReactiveCommand.Create(() => _owner.Close(WorkspaceConfirmationResult.CloseApp));
            _closeWorkspaceCommand = ReactiveUI.ReactiveCommand.Create(() => _owner.Close(WorkspaceConfirmationResult.CloseWorkspace));
            _cancelCommand = ReactiveUI.ReactiveCommand.Create(() => _owner.Close(WorkspaceConfirmationResult.Cancel));
            _showPositionsWidgetCommand = ReactiveUI.ReactiveCommand.Create(ShowPositionsWidget);
            _showOrdersWidgetCommand = ReactiveUI.ReactiveCommand.Create(ShowOrdersWidget);
            _headerViewModel = new HeaderPanelViewModel(true, false, false);

            // Sums positions not yet closed over every connection: two connections with 3 and 1
            // open positions give 4.
            int positions = 0;
            foreach (var connection in TradingCore.ExchangeUserConnectionStorage)
            {
                positions += connection.Account.GetPositions().Count(x => !x.IsClosed);
            }
            Positions = positions;
            Orders = TradingCore.TradingSystem.SimpleOrdersCount;
        }

        #region Properties

        public ReactiveUI.ReactiveCommand<Unit, Unit> CloseAppCommand => _closeAppCommand;
        public ReactiveUI.ReactiveCommand<Unit, Unit> CloseWorkspaceCommand => _closeWorkspaceCommand;
        public ReactiveUI.ReactiveCommand<Unit, Unit> CancelCommand => _cancelCommand;
        public ReactiveUI.ReactiveCommand<Unit, Unit> ShowPositionsWidgetCommand => _showPositionsWidgetCommand;
        public ReactiveUI.ReactiveCommand<Unit, Unit> ShowOrdersWidgetCommand => _showOrdersWidgetCommand;


        /// <summary>
        /// The account block appears when either count is above zero.
        /// </summary>
        internal bool IsAccountInfoVisible => Orders > 0 || Positions > 0;
        internal int Positions
        {
            get => _positions;
            set
            {
                if (_positions == value)
                {
                    return;
                }

                // Dependent flags and the plural title are re-raised together whenever the count
                // changes.
                _positions = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IsPositionsButtonEnabled));
                RaisePropertyChanged(nameof(IsAccountInfoVisible));
                RaisePropertyChanged(nameof(PositionsTitle));
            }
        }

        internal int Orders
        {
            get => _orders;
            set
            {
                if (_orders == value)
                {
                    return;
                }

                _orders = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(IsOrdersButtonEnabled));
                RaisePropertyChanged(nameof(IsAccountInfoVisible));
                RaisePropertyChanged(nameof(OrdersTitle));
            }
        }

        /// <summary>
        /// Picks one of three localization keys (one, few or many form) according to the count.
        /// </summary>
        internal string PositionsTitle => StringUtility.GetPluralForm(Positions, "PositionOneForm", "PositionFewForm", "PositionManyForm");
        internal string OrdersTitle => StringUtility.GetPluralForm(Orders, "OrderOneForm", "OrderFewForm", "OrderManyForm");
        internal bool IsOrdersButtonEnabled => Orders > 0;
        internal bool IsPositionsButtonEnabled => Positions > 0;
        internal HeaderPanelViewModel HeaderViewModel { get => _headerViewModel; private set => _headerViewModel = value; }


        #endregion //Properties

        #region Logic

        private void ShowOrdersWidget()
        {
            // Arguments are built from the active docking window before the dialog closes, and
            // name the orders table to open.
            HotkeyCommandArgs args = new(ProgramCore.DockingManager.ActiveWindow, true)
            {
                Args = [TableType.Orders]
            };

            // Closing with Cancel keeps the workspace open; the hotkey command then runs after the
            // dialog is dismissed.
            _owner.Close(WorkspaceConfirmationResult.Cancel);
            var command = ProgramCore.HotKeysManager[typeof(OpenTablesWindowCommand)].Command;
            command.Execute(args);
        }


        private void ShowPositionsWidget()
        {
            // Same flow as ShowOrdersWidget, with the positions table passed to the open-tables
            // command.
            HotkeyCommandArgs args = new(ProgramCore.DockingManager.ActiveWindow, true)
            {
                Args = [TableType.Positions]
            };

            _owner.Close(WorkspaceConfirmationResult.Cancel);
            var command = ProgramCore.HotKeysManager[typeof(OpenTablesWindowCommand)].Command;
            command.Execute(args);
        }


        #endregion //Logic
    }
}

/*
 * Sends a close request to the trading system for each open position across every stored exchange
 * connection. It runs from the main window view model, so it is not limited to one DOM's symbol.
 * Each position gets its own InputClosePositionMessage, and nothing is sent when there are no
 * connections or no positions.
 */
using System;
using Avalonia.Input;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class CloseAllPositionsCommand : HotkeyCommand
    {
        public CloseAllPositionsCommand()
        {
            Name = TitleKey = nameof(CloseAllPositionsCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 7;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Trading;

            HandledList.Add(typeof(MainWindowViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not MainWindowViewModel vm)
            {
                return;
            }

            foreach (var connection in TradingSystem.TradingCore.ExchangeUserConnectionStorage)
            {
                foreach (var position in connection.Account.GetPositions())
                {
                    // Positions already closing are skipped, so pressing the key again does not
                    // send a second close for them.
                    if (!position.IsClosing)
                    {
                        ProgramCore.BusService.SendMessage(vm, TradingSystem.TradingCore.TradingSystem, new InputClosePositionMessage(position));
                    }
                }
            }
        }
    }
}

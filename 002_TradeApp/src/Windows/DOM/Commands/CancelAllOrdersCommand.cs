/*
 * A trading hotkey, bound to Space by default, that asks the trading system to cancel all orders
 * with one bus message. The main window view model handles it, not a single DOM, so the request is
 * not tied to any one DOM's symbol.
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
    internal sealed class CancelAllOrdersCommand : HotkeyCommand
    {
        public CancelAllOrdersCommand()
        {
            Name = TitleKey = nameof(CancelAllOrdersCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Key.Space, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 10;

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

            // The main window is the sender and the trading system object is the target. The
            // message carries no data of its own.
            ProgramCore.BusService.SendMessage(vm, TradingSystem.TradingCore.TradingSystem, new InputCancelAllOrders());
        }
    }
}

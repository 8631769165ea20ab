/*
 * A DOM trading hotkey, unbound by default, that cancels orders through the DOM view model where
 * it is pressed.
 */
using System;
using ReactiveUI;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Models.TradingSystem;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class CancelOrdersCommand : HotkeyCommand
    {
        public CancelOrdersCommand()
        {
            Name = TitleKey = nameof(CancelOrdersCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 9;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Trading;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel vm)
            {
                return;
            }


            // Unlike the buy and close commands, this one makes no auction block check before
            // cancelling.
            vm.CancelOrders();
        }
    }
}

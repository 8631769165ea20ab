/*
 * A DOM trading hotkey, unbound by default, that places a buy stop order through the DOM where it
 * is pressed.
 */
using System;
using ReactiveUI;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class BuyByStopCommand : HotkeyCommand
    {
        public BuyByStopCommand()
        {
            Name = TitleKey = nameof(BuyByStopCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 4;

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


            // The auction block check runs before BuyByStop, so a press during a blocked auction
            // does nothing.
            if (vm.IsHotkeyTradingBlockedByAuction()) return;

            vm.BuyByStop();
        }
    }
}

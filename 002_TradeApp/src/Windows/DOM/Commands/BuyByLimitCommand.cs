/*
 * A DOM trading hotkey, unbound by default, that places a buy limit order through the DOM where it
 * is pressed.
 */
using System;
using Avalonia.Input;
using ReactiveUI;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class BuyByLimitCommand : HotkeyCommand
    {
        public BuyByLimitCommand()
        {
            Name = TitleKey = nameof(BuyByLimitCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 1;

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


            // This check runs after the window type check, so no order is sent while the view
            // model reports hotkey trading blocked by an auction.
            if (vm.IsHotkeyTradingBlockedByAuction()) return;

            vm.BuyByLimit(true, false);
        }
    }
}

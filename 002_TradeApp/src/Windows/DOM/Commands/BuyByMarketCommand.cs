/*
 * A DOM trading hotkey that sends a buy market order from the DOM where it is pressed. By default
 * it is bound to the Up arrow with no modifiers.
 */
using System;
using ReactiveUI;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class BuyByMarketCommand : HotkeyCommand
    {
        public BuyByMarketCommand()
        {
            Name = TitleKey = nameof(BuyByMarketCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Avalonia.Input.Key.Up, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 0;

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


            // No order is sent while the DOM reports hotkey trading blocked by an auction. Other
            // window types have already returned above.
            if (vm.IsHotkeyTradingBlockedByAuction()) return;

            vm.BuyByMarket();
        }
    }
}

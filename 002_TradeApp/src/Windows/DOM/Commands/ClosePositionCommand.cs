/*
 * A DOM trading hotkey that closes the position of the DOM where it is pressed. By default it is
 * bound to Left Ctrl.
 */
using System;
using Avalonia.Input;
using ReactiveUI;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class ClosePositionCommand : HotkeyCommand
    {
        public ClosePositionCommand()
        {
            Name = TitleKey = nameof(ClosePositionCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Key.LeftCtrl, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 6;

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


            // Closing is refused while the DOM reports hotkey trading blocked by an auction.
            if (vm.IsHotkeyTradingBlockedByAuction()) return;

            vm.ClosePosition(true);
        }
    }
}

/*
 * A centering hotkey, unbound by default, that recentres only the DOM where it is pressed.
 */
using Avalonia.Input;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Messages;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class CenteringCommand : HotkeyCommand
    {
        public CenteringCommand()
        {
            Name = TitleKey = nameof(CenteringCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 0;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Centering;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not DomViewModel vm)
            {
                return;
            }

            // The DOM is both sender and target, so the same DomCenteringMessage used for all DOMs
            // reaches only this one.
            ProgramCore.BusService.SendMessage(vm, vm, new DomCenteringMessage());
        }
    }
}

/*
 * A DOM hotkey in the Action group that flips automatic volume population in the DOM where it is
 * pressed. No DefaultValue is set here, so it keeps whatever binding the base class gives.
 */
using System;
using Avalonia.Input;
using ReactiveUI;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class AutoPopulateVolumesCommand : HotkeyCommand
    {
        public AutoPopulateVolumesCommand()
        {
            Name = TitleKey = nameof(AutoPopulateVolumesCommand);
            ToolTipKey = Name + HintKey;
            VisualOrder = 16;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // A press from any other window type is ignored.
            if (args.Window is not DomViewModel vm)
            {
                return;
            }

            vm.ToggleAutoPopulateVolumes();
        }
    }
}

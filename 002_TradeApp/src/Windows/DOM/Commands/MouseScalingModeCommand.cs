/*
 * A hold hotkey, bound to Shift alone by default, that sets the static mouse wheel scaling mode
 * for all DOMs while held.
 */
using System;
using Avalonia.Input;
using ReactiveUI;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class MouseScalingModeCommand : HotkeyCommand
    {
        public MouseScalingModeCommand()
        {
            Name = TitleKey = nameof(MouseScalingModeCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(modifier: KeyModifiers.Shift);
            VisualOrder = 0;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Scaling;

            IsHold = true;
            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // The flag is true on key-down and false on key-up. There is no window type check
            // because all DOMs share the flag.
            DomViewModel.ScaleByMouseWheelMode = !args.IsKeyUp;
        }
    }
}

/*
 * A hold hotkey for range ruler mode. While the key is down, it turns the mode on in DOMs under
 * the pointer. On release, it turns the mode off in every DOM.
 */
using System;
using Avalonia.Input;
using ReactiveUI;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class EnableRangeRulerModeCommand : HotkeyCommand
    {
        public EnableRangeRulerModeCommand()
        {
            Name = TitleKey = nameof(EnableRangeRulerModeCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 14;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;

            IsHold = true;
            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // Release clears the mode in all DOMs, not only those switched on, so none stays
            // enabled if the pointer moved between windows.
            if (args.IsKeyUp)
            {
                foreach (DomViewModel vm in ProgramCore.DockingManager.GetDOMs())
                {
                    vm.IsRangeRulerModeEnabled = !args.IsKeyUp;
                }
            }
            else
            {
                foreach (DomViewModel vm in ProgramCore.DockingManager.GetDOMs())
                {
                    // Key-down affects only DOMs that have an owner window with the pointer over
                    // it. The null check skips DOMs without an owner window.
                    if (vm.OwnerWindow != null && vm.OwnerWindow.IsPointerOver)
                    {
                        vm.IsRangeRulerModeEnabled = !args.IsKeyUp;
                    }
                }
            }
        }
    }
}

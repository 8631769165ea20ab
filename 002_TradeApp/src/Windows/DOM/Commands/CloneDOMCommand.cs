/*
 * Opens a new DOM in the active main window and copies the pressed DOM into it through CopyFrom.
 */
using System.Security;
using Avalonia.Input;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class CloneDOMCommand : HotkeyCommand
    {
        public CloneDOMCommand()
        {
            Name = TitleKey = nameof(CloneDOMCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            MainWindowViewModel activeWindowVM = ProgramCore.DockingManager.ActiveWindow;
            // This check comes first, so with no active window the command returns quietly even if
            // the argument is not a DOM.
            if (activeWindowVM == null)
            {
                return;
            }

            if (args.Window is not DomViewModel vm)
            {
                // A non-DOM argument is treated as a caller error and throws, where most hotkeys
                // here simply return.
                throw new VerificationException("You have to pass DomViewModel argument here.");
            }

            // A DOM without a symbol is not cloned, and no new DOM is opened.
            if (vm.Symbol == null)
            {
                return;
            }

            DomViewModel activeDomVm = ProgramCore.DockingManager.OpenDom(activeWindowVM);

            activeDomVm.CopyFrom(vm);
        }
    }
}

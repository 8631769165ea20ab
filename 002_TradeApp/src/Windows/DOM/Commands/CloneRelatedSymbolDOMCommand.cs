/*
 * Opens a new DOM in the active main window, copies the pressed DOM into it, then switches the
 * copy to the current symbol's related symbol.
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
    internal sealed class CloneRelatedSymbolDOMCommand : HotkeyCommand
    {
        public CloneRelatedSymbolDOMCommand()
        {
            Name = TitleKey = nameof(CloneRelatedSymbolDOMCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            MainWindowViewModel activeWindowVM = ProgramCore.DockingManager.ActiveWindow;
            if (activeWindowVM == null)
            {
                return;
            }

            if (args.Window is not DomViewModel vm)
            {
                throw new VerificationException("You have to pass DomViewModel argument here.");
            }

            // Returns when there is no symbol or the symbol has no related symbol. In either case
            // no new DOM is opened.
            if (vm.Symbol?.RelatedSymbol == null) 
            {
                return;
            }

            DomViewModel activeDomVm = ProgramCore.DockingManager.OpenDom(activeWindowVM);

            activeDomVm.CopyFrom(vm);
            // The symbol is assigned after CopyFrom, so the related symbol is the one kept,
            // whatever symbol CopyFrom carried over.
            activeDomVm.Symbol = vm.Symbol.RelatedSymbol;
        }
    }
}

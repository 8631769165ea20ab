/*
 * Opens a new trade tape in the active docking window and copies the source tape's state into it.
 * It does nothing when there is no active window or the source tape has no symbol.
 */
using System.Security;
using TradeApp.Core;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.TradeTape.Commands;

internal sealed class CloneTradeTapeCommand : HotkeyCommand
{
    public CloneTradeTapeCommand()
    {
        Name = TitleKey = "CloneTradeTapeCommand";
        ToolTipKey = Name + HintKey;
        DefaultValue = null;
    }

    protected override void CommandExecute(HotkeyCommandArgs args)
    {
        var mainWindowViewModel = ProgramCore.DockingManager.ActiveWindow;
        if (mainWindowViewModel is null)
            return;

        // Any argument other than a trade tape view model throws instead of returning quietly.
        if (args.Window is not TradeTapeViewModel tradeTapeViewModel)
            throw new VerificationException($"You have to pass {nameof(TradeTapeViewModel)} argument here.");

        if (tradeTapeViewModel.Symbol is null)
            return;

        // If OpenTradeTape yields null, the null-conditional call skips CopyFrom.
        ProgramCore.DockingManager
                   .OpenTradeTape(mainWindowViewModel)?
                   .CopyFrom(tradeTapeViewModel);
    }
}

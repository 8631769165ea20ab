/*
 * Defines a watchlist hotkey action that opens a new quotes window inside the docking manager's
 * active window. It then copies the current watchlist view model's state into that new window.
 */
using System.Security;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Windows.Tables.Watchlist.Commands
{
    internal sealed class CloneWatchlistCommand : HotkeyCommand
    {
        public CloneWatchlistCommand()
        {
            Name = TitleKey = "CloneWatchlistCommand";
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            Type = HotkeyType.Watchlist;
            Group = HotkeyGroup.Action;
            HandledList.Add(typeof(WatchlistViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            var mainWindow = ProgramCore.DockingManager.ActiveWindow;
            // With no active window there is nowhere to open the copy. The command returns before
            // it checks the argument, so a wrong argument goes unreported in that case.
            if (mainWindow is null)
            {
                return;
            }
            
            if (args.Window is not WatchlistViewModel viewModel)
            {
                throw new VerificationException("You have to pass WatchlistViewModel argument here.");
            }

            ProgramCore.DockingManager.OpenQuotes(mainWindow).CopyFrom(viewModel);
        }
    }
}

/*
 * Defines a watchlist hotkey action with no default key that activates the filter on a watchlist
 * view model. It ignores any other window argument.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Windows.Tables.Watchlist.Commands
{
    internal sealed class FindInstrumentCommand : HotkeyCommand
    {
        public FindInstrumentCommand()
        {
            Name = TitleKey = "FindInstrumentCommand";
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            // Places it after the choose-instrument command, which uses order 0.
            VisualOrder = 1;
            Type = HotkeyType.Watchlist;
            Group = HotkeyGroup.Action;

            HandledList.Add(typeof(WatchlistViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not WatchlistViewModel viewModel)
            {
                return;
            }

            viewModel.ActivateFilter();
        }
    }
}

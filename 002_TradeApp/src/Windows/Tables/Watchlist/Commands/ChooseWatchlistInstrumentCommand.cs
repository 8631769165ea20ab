/*
 * Defines a watchlist hotkey action with no default key binding that opens the instrument selector
 * on a watchlist view model. It ignores any other window argument.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Windows.Tables.Watchlist.Commands
{
    internal sealed class ChooseWatchlistInstrumentCommand : HotkeyCommand
    {
        public ChooseWatchlistInstrumentCommand()
        {
            Name = "ChooseWatchlistInstrumentCommand";
            // The title comes from its own key rather than from Name, so renaming one does not
            // change the other.
            TitleKey = "ChooseInstrumentCommand";
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 0;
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
            
            viewModel.OpenInstrumentSelector(null);
        }
    }
}

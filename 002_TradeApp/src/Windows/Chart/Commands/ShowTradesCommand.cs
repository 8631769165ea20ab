/*
 * Declares an action-group chart hotkey, with no default key, that flips whether the invoking
 * chart shows trades.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class ShowTradesCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public ShowTradesCommand()
        {
            Name = (TitleKey = "ShowTradesCommand");
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 5;
            Type = HotkeyType.Chart;
            Group = HotkeyGroup.Action;
            HandledList.Add(typeof(ChartViewModel));
        }
        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            ChartViewModel chartViewModel = args.Window as ChartViewModel;
            if (chartViewModel == null)
            {
                return;
            }
            // Each press inverts the current value, so two presses restore the original setting,
            // and other charts are not touched.
            chartViewModel.ShowTrades = !chartViewModel.ShowTrades;
        }
    }
}

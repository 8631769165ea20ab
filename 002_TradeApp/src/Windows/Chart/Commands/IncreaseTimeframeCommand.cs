/*
 * Declares the chart hotkey, bound by default to the keypad plus key, that asks the invoking chart
 * to increase its timeframe; VisualOrder 0 places it first in the timeframe group.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using Avalonia.Input;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class IncreaseTimeframeCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public IncreaseTimeframeCommand()
        {
            Name = TitleKey = "IncreaseTimeframeCommand";
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Key.Add, KeyModifiers.None);
            VisualOrder = 0;
            Type = HotkeyType.Chart;
            Group = HotkeyGroup.Timeframe;
            HandledList.Add(typeof(ChartViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // A non-chart window makes the command a no-op, unlike CloneChartCommand, which
            // throws.
            ChartViewModel chartViewModel = args.Window as ChartViewModel;
            if (chartViewModel == null)
            {
                return;
            }
            chartViewModel.IncreaseTimeFrame();
        }
    }
}

/*
 * Declares the chart hotkey, bound by default to the keypad minus key, that asks the invoking
 * chart to decrease its timeframe; VisualOrder 1 places it after IncreaseTimeframeCommand in the
 * timeframe group.
 */
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using Avalonia.Input;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class DecreaseTimeframeCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public DecreaseTimeframeCommand()
        {
            Name = TitleKey = "DecreaseTimeframeCommand";
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Key.Subtract, KeyModifiers.None);
            VisualOrder = 1;
            Type = HotkeyType.Chart;
            Group = HotkeyGroup.Timeframe;
            HandledList.Add(typeof(ChartViewModel));
        }
        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // Invocations from any window other than a chart are ignored rather than raising an
            // error.
            ChartViewModel chartViewModel = args.Window as ChartViewModel;
            if (chartViewModel == null)
            {
                return;
            }
            chartViewModel.DecreaseTimeFrame();
        }
    }
}

/*
 * Declares a chart hotkey command, with no default key, that opens the instrument selector of the
 * chart it is invoked on.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using Avalonia.Input;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class ChooseChartInstrumentCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public ChooseChartInstrumentCommand()
		{
			Name = "ChooseChartInstrumentCommand";
			// The title key differs from Name, so the title and the tooltip, which is built from
			// Name, come from different resource keys.
			TitleKey = "ChooseInstrumentCommand";
			ToolTipKey = Name + HintKey;
			DefaultValue = null;
			VisualOrder = 0;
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
			chartViewModel.OpenInstrumentSelector();
		}
    }
}

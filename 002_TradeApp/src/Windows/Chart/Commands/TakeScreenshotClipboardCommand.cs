/*
 * Declares a hidden-group chart hotkey, with no default key and VisualOrder 10, that asks the
 * invoking chart to take a screenshot to the clipboard.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class TakeScreenshotClipboardCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public TakeScreenshotClipboardCommand()
		{
			Name = (TitleKey = "TakeScreenshotClipboardCommand");
			ToolTipKey = Name + HintKey;
			DefaultValue = null;
			VisualOrder = 10;
			Type = HotkeyType.Chart;
			Group = HotkeyGroup.Hidden;
			HandledList.Add(typeof(ChartViewModel));
		}
		protected override void CommandExecute(HotkeyCommandArgs args)
		{
			// A non-chart window is ignored, so no screenshot is taken.
			ChartViewModel chartViewModel = args.Window as ChartViewModel;
			if (chartViewModel == null)
			{
				return;
			}
			chartViewModel.TakeScreenshotToClipboard();
		}
    }
}

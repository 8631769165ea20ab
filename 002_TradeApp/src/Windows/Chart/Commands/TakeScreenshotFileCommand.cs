/*
 * Declares a hidden-group chart hotkey, with no default key, that asks the invoking chart to save
 * a screenshot to a file.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class TakeScreenshotFileCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public TakeScreenshotFileCommand()
        {
            Name = (TitleKey = "TakeScreenshotFileCommand");
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            // VisualOrder 11 follows the clipboard screenshot at 10 and matches
            // ShowDeveloperToolsCommand in the same hidden group.
            VisualOrder = 11;
            Type = HotkeyType.Chart;
            Group = HotkeyGroup.Hidden;
            HandledList.Add(typeof(ChartViewModel));
        }
        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            ChartViewModel chartViewModel = args.Window as ChartViewModel;
            if (chartViewModel == null)
            {
                return;
            }
            chartViewModel.TakeScreenshotToFile();
        }
    }
}

/*
 * Declares a drawing-group chart hotkey, without a default key, that clears the signal levels of
 * the invoking chart only.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class RemoveAllSignalLevelsCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public RemoveAllSignalLevelsCommand()
		{
			Name = (TitleKey = "RemoveAllSignalLevelsCommand");
			ToolTipKey = Name + HintKey;
			DefaultValue = null;
			// Shares VisualOrder 4 with DrawSignalLevelCommand in the drawing group.
			VisualOrder = 4;
			Type = HotkeyType.Chart;
			Group = HotkeyGroup.Drawing;
			HandledList.Add(typeof(ChartViewModel));
		}
		protected override void CommandExecute(HotkeyCommandArgs args)
		{
			ChartViewModel chartViewModel = args.Window as ChartViewModel;
			if (chartViewModel == null)
			{
				return;
			}
			chartViewModel.ClearSignalLevels();
		}
    }
}

/*
 * Declares a drawing-group chart hotkey, first in that group's visual order, that starts the trend
 * line tool on the invoking chart.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class DrawTrendLineCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public DrawTrendLineCommand()
		{
			Name = (TitleKey = "DrawTrendLineCommand");
			ToolTipKey = Name + HintKey;
			// With DefaultValue null, no HotKey is preset for this command.
			DefaultValue = null;
			VisualOrder = 1;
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
			chartViewModel.DrawLineTool("LineToolTrendLine");
		}
    }
}

/*
 * Declares a drawing-group chart hotkey, with no default key, that starts the horizontal ray line
 * tool on the invoking chart.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class DrawHorisontalRayCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public DrawHorisontalRayCommand()
		{
			Name = (TitleKey = "DrawHorisontalRayCommand");
			ToolTipKey = Name + HintKey;
			DefaultValue = null;
			VisualOrder = 2;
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
			// The tool is chosen by its string identifier, so this text must match the name the
			// chart uses for the ray tool.
			chartViewModel.DrawLineTool("LineToolHorzRay");
		}
    }
}

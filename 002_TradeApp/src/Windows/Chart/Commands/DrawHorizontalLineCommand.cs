/*
 * Declares a drawing-group chart hotkey, third in the group's visual order, that starts the
 * horizontal line tool on the invoking chart; no default key is supplied.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class DrawHorizontalLineCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public DrawHorizontalLineCommand()
        {
            Name = (TitleKey = "DrawHorizontalLineCommand");
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 3;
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
            // Besides its name, this differs from the horizontal ray command only in this tool
            // identifier and its visual order.
            chartViewModel.DrawLineTool("LineToolHorzLine");
        }
    }
}

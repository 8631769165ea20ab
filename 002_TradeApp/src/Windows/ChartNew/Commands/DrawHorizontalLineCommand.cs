using TradeApp.Windows.Chart.Drawings;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Switches the chart into the horizontal line tool; a second press leaves it.
    /// </summary>
    sealed class DrawHorizontalLineCommand : HotkeyCommand
    {
        public DrawHorizontalLineCommand()
        {
            Name = "VDrawHorizontalLineCommand";
            TitleKey = "DrawHorizontalLineCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = null;
            VisualOrder = 3;
            Type = HotkeyType.ChartNew;
            Group = HotkeyGroup.Drawing;
            HandledList.Add(typeof(ChartViewModelNew));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not ChartViewModelNew chart)
            {
                return;
            }

            chart.OwnerWindow?.StartDraw(VDrawingObjectType.HorLine, toggle: true);
        }
    }
}

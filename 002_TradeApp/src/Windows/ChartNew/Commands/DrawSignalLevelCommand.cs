using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Switches the chart into drawing an alert (signal) level; a second press leaves it.
    /// </summary>
    sealed class DrawSignalLevelCommand : HotkeyCommand
    {
        public DrawSignalLevelCommand()
        {
            Name = "VDrawSignalLevelCommand";
            TitleKey = "DrawSignalLevelCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = null;
            VisualOrder = 4;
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

            chart.OwnerWindow?.StartDrawLevel(toggle: true);
        }
    }
}

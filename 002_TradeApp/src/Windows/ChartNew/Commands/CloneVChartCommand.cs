using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Opens a copy of the chart in the active main window.
    /// </summary>
    sealed class CloneVChartCommand : HotkeyCommand
    {
        public CloneVChartCommand()
        {
            Name = "CloneVChartCommand";
            TitleKey = "CloneChartCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = null;
            VisualOrder = 0;
            Type = HotkeyType.ChartNew;
            Group = HotkeyGroup.Action;
            HandledList.Add(typeof(ChartViewModelNew));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not ChartViewModelNew chart)
            {
                return;
            }

            // A chart without a symbol, or no active main window, has nothing to clone into.
            if (chart.Symbol == null || ProgramCore.DockingManager.ActiveWindow is not { } activeWindow)
            {
                return;
            }

            ProgramCore.DockingManager.OpenChartNew(activeWindow)?.CopyFrom(chart);
        }
    }
}

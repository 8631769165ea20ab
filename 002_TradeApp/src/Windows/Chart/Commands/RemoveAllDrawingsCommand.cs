/*
 * Declares a drawing-group chart hotkey, with no default key, that clears all drawings on the
 * invoking chart.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class RemoveAllDrawingsCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public RemoveAllDrawingsCommand()
        {
            Name = (TitleKey = "RemoveAllDrawingsCommand");
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            // VisualOrder 5 puts it after the signal-level commands, which use 4.
            VisualOrder = 5;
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
            // Acts on the invoking chart alone, unlike DrawSignalLevelCommand and
            // HideMainPanelCommand, which reach every open chart.
            chartViewModel.ClearAllDrawings();
        }
    }
}

/*
 * Toggles the main panel on all charts together, using the invoking chart's current state as the
 * reference.
 */
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class HideMainPanelCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public HideMainPanelCommand()
		{
			Name = (TitleKey = "HideMainPanelCommand");
			ToolTipKey = Name + HintKey;
			VisualOrder = 0;
			Type = HotkeyType.Chart;
			Group = HotkeyGroup.Action;
			DefaultValue = null;
			HandledList.Add(typeof(ChartViewModel));
		}
		protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // Unlike most chart commands here, a non-chart window raises VerificationException
            // instead of being ignored.
            ChartViewModel chartViewModel = args.Window as ChartViewModel;
            if (chartViewModel == null)
            {
                throw new System.Security.VerificationException("You have to pass ChartViewModel argument here.");
            }
            global::System.Collections.Generic.List<ChartViewModel> charts = ProgramCore.DockingManager.GetCharts();
            // The state is read once before the loop, so every chart gets the same value: if the
            // invoking chart shows its panel (true), all charts, including ones already hidden,
            // receive false.
            bool mainPanelVisibility = chartViewModel.MainPanelVisibility;
            foreach (ChartViewModel windowViewModel in charts)
            {
                windowViewModel.ToggleVisibilityMainPanel(!mainPanelVisibility);
            }
        }
    }
}

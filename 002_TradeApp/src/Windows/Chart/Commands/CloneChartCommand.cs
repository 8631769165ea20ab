/*
 * Opens a new chart in the active main window and copies the invoking chart into it, provided that
 * chart has a symbol.
 */
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class CloneChartCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public CloneChartCommand()
		{
			Name = (TitleKey = "CloneChartCommand");
			ToolTipKey = Name + HintKey;
			DefaultValue = null;
			HandledList.Add(typeof(ChartViewModel));
		}

		protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // The active-window check runs first, so with no active window the call returns
            // quietly even when the argument is not a chart.
            TradeApp.ViewModels.MainWindowViewModel activeWindow = ProgramCore.DockingManager.ActiveWindow;
            if (activeWindow == null)
            {
                return;
            }
            ChartViewModel chartViewModel = args.Window as ChartViewModel;
            if (chartViewModel == null)
            {
                throw new System.Security.VerificationException("You have to pass ChartViewModel argument here.");
            }
            if (chartViewModel.Symbol == null)
            {
                return;
            }
            // OpenChart creates the new chart in the active window, and CopyFrom then takes its
            // state from the source chart.
            ProgramCore.DockingManager.OpenChart(activeWindow).CopyFrom(chartViewModel);
        }
    }
}

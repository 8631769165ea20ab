/*
 * Declares a hotkey with Insert as its default key that asks the invoking chart's browser, when
 * there is one, to show its developer tools; it sets no ToolTipKey, VisualOrder, Type or Group.
 */
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using Avalonia.Input;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class ShowSettingsCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public ShowSettingsCommand()
		{
			Name = (TitleKey = "ShowChartSettigns");
			DefaultValue = new HotKey(Key.Insert, KeyModifiers.None);
			HandledList.Add(typeof(ChartViewModel));
		}

		protected override void CommandExecute(HotkeyCommandArgs args)
		{
			ChartViewModel chartViewModel = args.Window as ChartViewModel;
			if (chartViewModel == null)
			{
				return;
			}
			chartViewModel.ChartBrowser?.ShowDeveloperTools();
		}
    }
}

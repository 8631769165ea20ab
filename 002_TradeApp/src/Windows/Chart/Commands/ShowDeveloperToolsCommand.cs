/*
 * Registers a chart hotkey in the hidden group, with no default key and VisualOrder 11, handled
 * for chart view models.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class ShowDeveloperToolsCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public ShowDeveloperToolsCommand()
		{
			// Name and TitleKey come from the same literal, so the tooltip key is that literal
			// followed by HintKey.
			Name = (TitleKey = "ShowDeveloperToolsCommand");
			ToolTipKey = Name + HintKey;
			DefaultValue = null;
			VisualOrder = 11;
			Type = HotkeyType.Chart;
			Group = HotkeyGroup.Hidden;
			HandledList.Add(typeof(ChartViewModel));
		}
		protected override void CommandExecute(HotkeyCommandArgs args)
		{
			ChartViewModel chartViewModel = args.Window as ChartViewModel;
		}
    }
}

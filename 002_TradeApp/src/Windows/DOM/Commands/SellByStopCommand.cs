/*
 * Registers an unbound DOM trading hotkey that calls the DOM's SellByStop.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class SellByStopCommand : HotkeyCommand
{
	public SellByStopCommand()
	{
		Name = TitleKey = nameof(SellByStopCommand);
		ToolTipKey = Name + HintKey;
		DefaultValue = null;
		VisualOrder = 5;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Trading;
		HandledList.Add(typeof(DomViewModel));
	}

	protected override void CommandExecute(HotkeyCommandArgs args)
	{
		// Returns before SellByStop when the window is not a DOM or hotkey trading is blocked by
		// the auction check.
		if (args.Window is not DomViewModel dom || dom.IsHotkeyTradingBlockedByAuction())
		{
			return;
		}

		dom.SellByStop();
	}
}

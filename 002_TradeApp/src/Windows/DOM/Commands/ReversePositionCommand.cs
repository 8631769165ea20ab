/*
 * Registers a DOM trading hotkey with no default key that reverses the DOM's position.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class ReversePositionCommand : HotkeyCommand
{
	public ReversePositionCommand()
	{
		Name = TitleKey = nameof(ReversePositionCommand);
		ToolTipKey = Name + HintKey;
		DefaultValue = null;
		VisualOrder = 8;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Trading;
		HandledList.Add(typeof(DomViewModel));
	}

	protected override void CommandExecute(HotkeyCommandArgs args)
	{
		// Skips when the window is not a DOM or IsHotkeyTradingBlockedByAuction reports hotkey
		// trading as blocked.
		if (args.Window is not DomViewModel dom || dom.IsHotkeyTradingBlockedByAuction())
		{
			return;
		}

		dom.ReversePosition();
	}
}

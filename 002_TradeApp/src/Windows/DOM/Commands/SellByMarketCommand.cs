/*
 * Registers a DOM trading hotkey, bound by default to the Down arrow with no modifiers, that calls
 * the DOM's SellByMarket.
 */
using Avalonia.Input;

using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class SellByMarketCommand : HotkeyCommand
{
	public SellByMarketCommand()
	{
		Name = TitleKey = nameof(SellByMarketCommand);
		ToolTipKey = Name + HintKey;
		DefaultValue = new HotKey(Key.Down, KeyModifiers.None);
		VisualOrder = 2;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Trading;
		HandledList.Add(typeof(DomViewModel));
	}

	protected override void CommandExecute(HotkeyCommandArgs args)
	{
		// As with the other trading hotkeys, a non-DOM window or IsHotkeyTradingBlockedByAuction
		// returning true skips the sale.
		if (args.Window is not DomViewModel dom || dom.IsHotkeyTradingBlockedByAuction())
		{
			return;
		}

		dom.SellByMarket();
	}
}

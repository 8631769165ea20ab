/*
 * Shift+4 by default applies the fourth configured DOM scale and recentres the DOM: the value goes
 * to ChangeScalePrice, and then the DOM sends itself a DomCenteringMessage.
 */
using TradeApp.Models.Configuration.App.Enums;
using Avalonia.Input;

using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Messages;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class SetScale4Command : HotkeyCommand
{
	public SetScale4Command()
	{
		Name = TitleKey = nameof(SetScale4Command);
		ToolTipKey = Name + HintKey;
		DefaultValue = new HotKey(Key.D4, KeyModifiers.Shift);
		VisualOrder = 6;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Scaling;
		HandledList.Add(typeof(DomViewModel));
	}

	protected override void CommandExecute(HotkeyCommandArgs args)
	{
		if (args.Window is not DomViewModel dom)
		{
			return;
		}

		// Price view mode reads ScalesPrice[3], cast to decimal, and any other mode reads
		// ScalesPercent[3], so each list needs at least four entries or indexing throws.
		decimal scale = dom.UserSettings.ScalesViewMode == DOMScalesViewMode.Price
			? (decimal)ProgramCore.ConfigManager.DOM.ScalesPrice[3]
			: ProgramCore.ConfigManager.DOM.ScalesPercent[3];
		dom.ChangeScalePrice(scale, true, true, false);

		ProgramCore.BusService.SendMessage(dom, dom, new DomCenteringMessage());
	}
}

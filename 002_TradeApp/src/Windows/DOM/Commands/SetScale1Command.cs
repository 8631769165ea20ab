/*
 * Shift+1 by default applies the first configured DOM scale and recentres the DOM: the value is
 * passed to ChangeScalePrice, and then a DomCenteringMessage goes from the DOM to itself.
 */
using TradeApp.Models.Configuration.App.Enums;
using Avalonia.Input;

using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Messages;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class SetScale1Command : HotkeyCommand
{
	public SetScale1Command()
	{
		Name = TitleKey = nameof(SetScale1Command);
		ToolTipKey = Name + HintKey;
		DefaultValue = new HotKey(Key.D1, KeyModifiers.Shift);
		VisualOrder = 3;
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

		// Price view mode reads ScalesPrice[0], cast to decimal, and any other mode reads
		// ScalesPercent[0], so each list needs at least one entry or indexing throws.
		decimal scale = dom.UserSettings.ScalesViewMode == DOMScalesViewMode.Price
			? (decimal)ProgramCore.ConfigManager.DOM.ScalesPrice[0]
			: ProgramCore.ConfigManager.DOM.ScalesPercent[0];
		dom.ChangeScalePrice(scale, true, true, false);

		ProgramCore.BusService.SendMessage(dom, dom, new DomCenteringMessage());
	}
}

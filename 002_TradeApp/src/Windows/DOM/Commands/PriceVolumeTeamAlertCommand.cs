/*
 * Shows the DOM's team alert popup in price-volume mode, but only when
 * TradingCore.BraroroLK.BraroroTeams reports that sending alerts is available.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class PriceVolumeTeamAlertCommand : HotkeyCommand
{
	public PriceVolumeTeamAlertCommand()
	{
		Name = TitleKey = nameof(PriceVolumeTeamAlertCommand);
		ToolTipKey = Name + HintKey;
		VisualOrder = 17;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Action;
		HandledList.Add(typeof(DomViewModel));
	}

	protected override void CommandExecute(HotkeyCommandArgs args)
	{
		if (!TradingCore.BraroroLK.BraroroTeams.SendAlertsAvailable || args.Window is not DomViewModel dom)
		{
			return;
		}

		// Range ruler mode is switched off first, then the popup opens with usePriceVolume set.
		dom.IsRangeRulerModeEnabled = false;
		dom.ChangeTeamAlertPopupVisibility(true, usePriceVolume: true);
	}
}

/*
 * Registers a hidden DOM hotkey with no default key. On execute it checks for a DomViewModel with
 * an owner window and returns when either is missing.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class RecordDOMCommand : HotkeyCommand
{
	public RecordDOMCommand()
	{
		Name = TitleKey = nameof(RecordDOMCommand);
		ToolTipKey = Name + HintKey;
		DefaultValue = null;
		VisualOrder = 19;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Hidden;
		HandledList.Add(typeof(DomViewModel));
	}

	protected override void CommandExecute(HotkeyCommandArgs args)
	{
		if (args.Window is not DomViewModel dom || dom.OwnerWindow is not { })
		{
			return;
		}
	}
}

/*
 * Registers a one-press, non-global DOM action hotkey that calls the DOM's SetSLToBreakeven.
 */
using Avalonia.Input;

using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Extensions;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class SetSLToBreakevenCommand : HotkeyCommand
{
	public SetSLToBreakevenCommand()
	{
		Name = TitleKey = nameof(SetSLToBreakevenCommand);
		ToolTipKey = Name + HintKey;
		VisualOrder = 2;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Action;
		IsHold = false;
		IsGlobal = false;
		HandledList.Add(typeof(DomViewModel));
	}

	protected override void CommandExecute(HotkeyCommandArgs args)
	{
		// Unlike the clear-level commands, a non-DOM window returns quietly rather than throwing,
		// and no auction check applies here.
		if (args.Window is not DomViewModel dom)
		{
			return;
		}

		dom.SetSLToBreakeven();
	}
}

/*
 * Registers a one-press DOM action hotkey that clears the DOM's levels; a non-DOM window argument
 * throws VerificationException instead of being ignored.
 */
using System.Security;

using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class ProcessClearLevelsCommand : HotkeyCommand
{
	public ProcessClearLevelsCommand()
	{
		Name = TitleKey = nameof(ProcessClearLevelsCommand);
		ToolTipKey = Name + HintKey;
		DefaultValue = null;
		VisualOrder = 6;
		IsHold = false;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Action;
		HandledList.Add(typeof(DomViewModel));
	}

	protected override void CommandExecute(HotkeyCommandArgs args)
	{
		if (args.Window is not DomViewModel dom)
		{
			throw new VerificationException("You have to pass DOMWindow argument here.");
		}

		// Acts on this DOM instance only, while ProcessLevelCommand sets a static flag shared by
		// every DOM.
		dom.ClearLevels();
	}
}

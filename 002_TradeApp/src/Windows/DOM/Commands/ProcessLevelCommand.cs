/*
 * Registers a hold-type DOM hotkey that keeps level processing on while its key is held.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class ProcessLevelCommand : HotkeyCommand
{
	public ProcessLevelCommand()
	{
		Name = TitleKey = nameof(ProcessLevelCommand);
		ToolTipKey = Name + HintKey;
		DefaultValue = null;
		VisualOrder = 5;
		IsHold = true;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Action;
		HandledList.Add(typeof(DomViewModel));
	}

	/// <summary>
	/// IsLevelsProcessing is static: it is true from key-down to key-up, whatever args.Window is.
	/// </summary>
	protected override void CommandExecute(HotkeyCommandArgs args) => DomViewModel.IsLevelsProcessing = !args.IsKeyUp;
}

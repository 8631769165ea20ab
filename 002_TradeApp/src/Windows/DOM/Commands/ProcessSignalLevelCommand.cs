/*
 * Registers a hold-type DOM hotkey that keeps signal-level processing on while its key is held.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class ProcessSignalLevelCommand : HotkeyCommand
{
	public ProcessSignalLevelCommand()
	{
		Name = TitleKey = nameof(ProcessSignalLevelCommand);
		ToolTipKey = Name + HintKey;
		DefaultValue = null;
		IsHold = true;
		VisualOrder = 7;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Action;
		HandledList.Add(typeof(DomViewModel));
	}

	/// <summary>
	/// IsSignalLevelsProcessing is static: it is true from key-down to key-up, regardless of
	/// args.Window.
	/// </summary>
	protected override void CommandExecute(HotkeyCommandArgs args) => DomViewModel.IsSignalLevelsProcessing = !args.IsKeyUp;
}

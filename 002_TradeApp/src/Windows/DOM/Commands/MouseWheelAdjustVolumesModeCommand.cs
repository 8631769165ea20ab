/*
 * Registers a hold-type DOM action hotkey that turns mouse-wheel volume adjustment on while its
 * key is held.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class MouseWheelAdjustVolumesModeCommand : HotkeyCommand
{
	public MouseWheelAdjustVolumesModeCommand()
	{
		Name = TitleKey = nameof(MouseWheelAdjustVolumesModeCommand);
		ToolTipKey = Name + HintKey;
		VisualOrder = 15;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Action;
		IsHold = true;
		HandledList.Add(typeof(DomViewModel));
	}

	/// <summary>
	/// The flag is static on DomViewModel: true on key-down, false on key-up, and args.Window is
	/// not checked.
	/// </summary>
	protected override void CommandExecute(HotkeyCommandArgs args) => DomViewModel.AdjustVolumesByMouseWheelMode = !args.IsKeyUp;
}

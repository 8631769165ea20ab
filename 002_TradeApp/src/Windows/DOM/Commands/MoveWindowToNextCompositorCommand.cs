/*
 * Moves the DOM window's top level to the next compositor in CompositorPool and reports where it
 * landed. CommandExecute resolves the DOMWindow and its TopLevel, then starts the async move
 * without awaiting it, and the move logs and toasts the result.
 */
using Avalonia.Controls;

using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class MoveWindowToNextCompositorCommand : HotkeyCommand
{
	public MoveWindowToNextCompositorCommand()
	{
		Name = TitleKey = nameof(MoveWindowToNextCompositorCommand);
		ToolTipKey = Name + HintKey;
		DefaultValue = null;
		VisualOrder = 21;
		Type = HotkeyType.DOM;
		Group = HotkeyGroup.Hidden;
		HandledList.Add(typeof(DomViewModel));
	}

	protected override void CommandExecute(HotkeyCommandArgs args)
	{
		// A window that is not a DOM, a DOM with no owner window, or a window with no top level
		// ends the command quietly.
		if (args.Window is not DomViewModel host || host.OwnerWindow is not { } hostHost || TopLevel.GetTopLevel(hostHost) is not { } topLevel)
		{
			return;
		}

		_ = MoveToNextCompositorAsync(topLevel, hostHost);
	}

	private static async Task MoveToNextCompositorAsync(TopLevel topLevel, DOMWindow host)
	{
		int index = CompositorPool.GetIndex(topLevel) + 1;
		// Index 8 wraps to 0. The report is the new 1-based index over the pool count, so index 2
		// of 4 gives "3/4", and it is "-" when MoveToAsync returns false.
		string cmp = await CompositorPool.MoveToAsync(topLevel, index < 8 ? index : 0) ? $"{CompositorPool.GetIndex(topLevel) + 1}/{CompositorPool.Count}" : "-";
		ProgramCore.LogManager.Logging(AppNotification.RenderWindowCompositorChanged, cmp);
		ProgramCore.Notifier.Publish(AppNotification.RenderWindowCompositorChanged, new NotificationSettings(NotificationType.Toast).WithHost(host), cmp);
	}
}

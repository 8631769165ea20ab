/*
 * Opens the DOM settings window centred over the DOM's full-screen owner or the main window. After
 * the type, symbol, owner, main-window and timing checks, it builds the DOMSettingsWindow and
 * hands it to the docking manager through the bus rather than showing it itself.
 */
using System.Security;

using Avalonia;
using Avalonia.Controls;

using TradeApp.Core;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class OpenDOMSettingsCommand : HotkeyCommand
{
	public OpenDOMSettingsCommand()
	{
		Name = TitleKey = nameof(OpenDOMSettingsCommand);
		ToolTipKey = Name + HintKey;
		DefaultValue = null;
		VisualOrder = 17;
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

		if (dom.Symbol == null || dom.OwnerWindow is null)
		{
			return;
		}

		if (ProgramCore.DockingManager.ActiveWindow?.Host is not global::TradeApp.MainWindow hostWindow)
		{
			return;
		}

		// A press within 300 ms of dom.LastSettingsClosingTime is ignored.
		if (DateTime.UtcNow - dom.LastSettingsClosingTime < TimeSpan.FromMilliseconds(300))
		{
			return;
		}

		Window ownerWindow = (Window?)dom.FullScreenWindowOwner ?? hostWindow;
		// The centre is the position plus half the size: at (100, 50) with 800×600 bounds it is
		// (500, 350).
		PixelPoint pointWindowCenter = new((int)(ownerWindow.Position.X + (ownerWindow.Bounds.Width / 2)),
			(int)(ownerWindow.Position.Y + (ownerWindow.Bounds.Height / 2)));
		DOMSettingsWindow window = new(dom.OwnerWindow, pointWindowCenter);
		ProgramCore.BusService.SendMessage(dom, ProgramCore.DockingManager, new ShowDOMSettingsMessage(window, ownerWindow, dom));
	}
}

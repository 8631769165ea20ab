/*
 * Opens a chart for the DOM's symbol in the active docking window; its constructor registers no
 * name, key or handled type.
 */
using System.Security;

using TradeApp.Core;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands;

internal sealed class OpenChartForDOMCommand : HotkeyCommand
{
	public OpenChartForDOMCommand() { }

	protected override void CommandExecute(HotkeyCommandArgs args)
	{
		if (ProgramCore.DockingManager.ActiveWindow is not { } mainViewModel)
		{
			return;
		}

		// With no active window the command returns quietly before this check, so only then does a
		// non-DOM argument throw.
		if (args.Window is not DomViewModel dom)
		{
			throw new VerificationException("You have to pass DomViewModel argument here.");
		}

		// A DOM without a symbol opens no chart.
		if (dom.Symbol == null)
		{
			return;
		}

		ProgramCore.DockingManager.OpenChart(mainViewModel).Symbol = dom.Symbol;
	}
}

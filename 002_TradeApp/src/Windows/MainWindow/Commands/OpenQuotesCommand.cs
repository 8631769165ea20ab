/*
 * Binds the hotkey stored under "quotes", with no arguments, to the main window view model's
 * OpenQuotes action.
 */
using TradeApp.Core.HotKeys;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class OpenQuotesCommand : HotkeyCommand
{
    public OpenQuotesCommand() : base(Arguments.Empty(), HotkeyHolder.Default.Get("quotes"))
    {
    }

    protected override void CommandExecute(HotkeyCommandArgs args)
    {
        ((ViewModels.MainWindowViewModel)args.Window).OpenQuotes();
    }
}

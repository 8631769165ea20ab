/*
 * Binds the hotkey stored under "dom", with no arguments, to the main window view model's OpenDom
 * action.
 */
using TradeApp.Core.HotKeys;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class OpenDOMCommand : HotkeyCommand
{
    public OpenDOMCommand() : base(Arguments.Empty(), HotkeyHolder.Default.Get("dom"))
    {
    }

    protected override void CommandExecute(HotkeyCommandArgs args)
    {
        ((ViewModels.MainWindowViewModel)args.Window).OpenDom();
    }
}

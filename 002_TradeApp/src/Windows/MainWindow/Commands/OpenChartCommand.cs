/*
 * Binds the hotkey stored under "chart", with no arguments, to opening a chart from the main
 * window view model.
 */
using TradeApp.Core.HotKeys;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class OpenChartCommand : HotkeyCommand
{
    public OpenChartCommand() : base(Arguments.Empty(), HotkeyHolder.Default.Get("chart"))
    {
    }

    protected override void CommandExecute(HotkeyCommandArgs args)
    {
        ((ViewModels.MainWindowViewModel)args.Window).OpenChart();
    }
}

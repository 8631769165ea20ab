/*
 * Opens a volume indicator settings dialog modally over a parent window, then has the indicator
 * recompute through UpdateAll; no bus message is sent. On macOS the main windows are disabled
 * during the dialog, and the finally block restores them even if the dialog or the update fails,
 * before the outer catch logs the error.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using System.Threading.Tasks;
using TradeApp.Models.Notification;
using TradeApp.Windows.ChartNew.Indicators;

namespace TradeApp.Core.Bus.GeneralMessages.VChart;

internal sealed class ShowVChartVolumeSettingsMessage
{
    private readonly Window _dialog;
    private readonly Window _parent;
    private readonly VolumeIndicator _indicator;

    internal ShowVChartVolumeSettingsMessage(Window window, Window parent, VolumeIndicator indicator)
    {
        _parent = parent;
        _dialog = window;
        _indicator = indicator;
    }

    /// <summary>
    /// Queued on the UI thread, so this returns before the dialog is shown or closed.
    /// </summary>
    internal void ShowDialog() { Avalonia.Threading.Dispatcher.UIThread.Post(Execute); }
    private async void Execute()
    {
        try
        {
            var windows = ProgramCore.IsMacOS ? ProgramCore.DockingManager.GetMainWindows() : [];
            if (ProgramCore.IsMacOS)
                foreach (InputElement w in windows) w.IsEnabled = false;
            try
            {
                await _dialog.ShowDialog(_parent).ConfigureAwait(true);
                // Runs before the windows are re-enabled; they are re-enabled even if it throws.
                _indicator.UpdateAll();
            }
            finally
            {
                if (ProgramCore.IsMacOS)
                    foreach (InputElement w in windows) w.IsEnabled = true;
            }
        }
        catch (Exception ex) { ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, ex); }
    }
}

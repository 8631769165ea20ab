/*
 * Shows a lazy-scalp settings dialog modally over a parent window, then sends the settings over
 * the message bus to the chart view model. Any exception is logged, not rethrown.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using System.Threading.Tasks;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Core.Bus.GeneralMessages.VChart;

internal sealed class ShowVChartLazyScalpSettingsMessage
{
    private readonly Window _dialog;
    private readonly Window _parent;
    private ChartViewModelNew _viewmodel;
    private LazyScalpSettings _settings;

    internal ShowVChartLazyScalpSettingsMessage(ChartViewModelNew viewmodel, LazyScalpSettings settings, Window window, Window parent)
    {
        _parent = parent;
        _dialog = window;
        _viewmodel = viewmodel;
        _settings = settings;
    }

    /// <summary>
    /// Posting lets callers on any thread use this; the dialog opens later on the UI thread, so
    /// ShowDialog returns before it closes.
    /// </summary>
    internal void ShowDialog() { Avalonia.Threading.Dispatcher.UIThread.Post(Execute); }
    private async void Execute()
    {
        try
        {
            // On macOS the main windows are disabled by hand while the dialog is open; elsewhere
            // the list is empty and both loops do nothing.
            var windows = ProgramCore.IsMacOS ? ProgramCore.DockingManager.GetMainWindows() : [];
            if (ProgramCore.IsMacOS)
                foreach (InputElement w in windows) w.IsEnabled = false;
            await _dialog.ShowDialog(_parent).ConfigureAwait(true);
            if (ProgramCore.IsMacOS)
                foreach (InputElement w in windows) w.IsEnabled = true;
            ProgramCore.BusService.SendMessage(_viewmodel, typeof(ChartViewModelNew), _settings);
        }
        catch (Exception ex) { ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, ex); }
    }
}

/*
 * Opens an open-interest settings dialog modally over a parent window and, once it closes, sends
 * the settings over the message bus to the chart view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using System.Threading.Tasks;
using TradeApp.Models.Configuration.App;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Core.Bus.GeneralMessages.VChart;

internal sealed class ShowVChartOpenIndicatorSettingsMessage
{
    private readonly Window _dialog;
    private readonly Window _parent;
    private ChartViewModelNew _viewmodel;
    private OpenInterestSettings _settings;

    internal ShowVChartOpenIndicatorSettingsMessage(ChartViewModelNew viewmodel, OpenInterestSettings settings, Window window, Window parent)
    {
        _parent = parent;
        _dialog = window;
        _viewmodel = viewmodel;
        _settings = settings;
    }

    internal void ShowDialog() { Avalonia.Threading.Dispatcher.UIThread.Post(Execute); }
    private async void Execute()
    {
        var windows = ProgramCore.IsMacOS ? ProgramCore.DockingManager.GetMainWindows() : [];
        if (ProgramCore.IsMacOS)
            foreach (InputElement w in windows) w.IsEnabled = false;
        // ConfigureAwait(true) resumes on the UI thread, which the IsEnabled writes below require.
        await _dialog.ShowDialog(_parent).ConfigureAwait(true);
        if (ProgramCore.IsMacOS)
            foreach (InputElement w in windows) w.IsEnabled = true;
        // The settings go out whenever the dialog closes, without checking how it was closed.
        ProgramCore.BusService.SendMessage(_viewmodel, typeof(ChartViewModelNew), _settings);
    }
}

/*
 * A drawing-tool popup whose toggle buttons each stand for a line drawing type held in their Tag.
 * Checking a button makes the chart view model switch to that type. On open or data-context
 * change, the buttons are re-synced from the configured last line drawing type, with a flag muting
 * the check handler meanwhile.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.Core;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart.Drawings;
using TradeApp.Windows.ChartNew.Settings;
using Braroro.Utils;

namespace TradeApp.Controls.VChart;

public partial class VChartDrawingsPopup
    : UserControl
{
    private ChartViewModelNew? _dataContext;
    /// <summary>
    /// Set while UpdateToggles writes IsChecked, so the check handler skips those programmatic
    /// changes instead of calling ChangeDrawingType.
    /// </summary>
    private bool _updatingFromConfig;
    private readonly ToggleButton[] _toggleBtns;

    public VChartDrawingsPopup()
    {
        InitializeComponent();

        _toggleBtns =
        [
            ToggleButtonLine,
            ToggleButtonHorLine,
            ToggleButtonRay,
            ToggleButtonHorRay,
            ToggleButtonRectangle
        ];
    }

    internal void OnPopupOpen() => UpdateToggles();

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        _dataContext = DataContext as ChartViewModelNew;
        UpdateToggles();
    }

    private void ToggleButton_OnIsCheckedChanged(object? sender, RoutedEventArgs a)
    {
        if (_updatingFromConfig)
            return;

        if (_dataContext is { } dc)
        {
            if (sender is not ToggleButton btn)
                return;

            // Unchecking also raises this event; ignoring it lets only a newly selected button
            // change the tool.
            if (btn.IsChecked == false)
                return;

            var toolType = EnumExtension.FromString((btn.Tag?.ToString() ?? string.Empty), VDrawingObjectType.Line);
            dc.ChangeDrawingType(toolType);
        }
    }

    /// <summary>
    /// Posted to the UI thread, so the sync runs after the current call returns rather than inside
    /// it.
    /// </summary>
    private void UpdateToggles() => Dispatcher.UIThread.Post(() =>
    {
        var type = ProgramCore.ConfigManager.Chart.LastLineDrawingType;
        _updatingFromConfig = true;
        foreach (var t in _toggleBtns)
        {
            if (t is not null)
                t.IsChecked = EnumExtension.FromString(t.Tag?.ToString() ?? string.Empty, VDrawingObjectType.Line) == type;
        }

        _updatingFromConfig = false;
    });
}

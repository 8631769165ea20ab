using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.VChart.Settings;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.ChartNew.Indicators;

namespace TradeApp.Controls.VChart.Settings;

/// <summary>
/// The settings dialog of one chart's volume indicator, centred on the given point (the main
/// window's centre); each change is written into the indicator's settings at once.
/// </summary>
internal sealed partial class VChartVolumeSettingsWindow : Window
{
    public VChartVolumeSettingsWindow(ChartWindowNew chartOwner, VolumeIndicator indicator, PixelPoint centerPoint)
    {
        InitializeComponent();

        // The screen is looked up from the centre point so the height cap of 0.8 applies to the
        // monitor the main window sits on.
        var screen = UserControlUtility.GetScreen(this, centerPoint);
        UserControlUtility.SetAdaptiveHeight(this, screen, MinHeight, MaxHeight, 0.8);
        Position = new PixelPoint(centerPoint.X - (int)(Width / 2), centerPoint.Y - 100);

        DataContext = new VChartVolumeSettingsWindowViewModel(indicator);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Resetting to Manual before Height forces a fresh measure, so the window fits its content.
        SizeToContent = SizeToContent.Manual;
        SizeToContent = SizeToContent.Height;
    }

    private void PanelPointerPressed(object? sender, PointerPressedEventArgs e) => BeginMoveDrag(e);

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Posted so the key event finishes before the window closes.
            Dispatcher.UIThread.Post(Close);
        }
    }
}

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.ViewModels.Controls.MainWindow;

namespace TradeApp.Controls.MainWindow;

/// <summary>
/// The team alert shown over the main window's header: the alert's symbol, text, price and volume
/// and sender, flashing in the alert's colour (red for a breaking alert); a click hides it.
/// </summary>
public partial class BraroroTeamAlertControl : UserControl
{
    private readonly TabAlertedAnimationProcessor _alertedAnimationProcessor;

    public BraroroTeamAlertControl()
    {
        InitializeComponent();
        _alertedAnimationProcessor = new TabAlertedAnimationProcessor(this);
        ViewModel = new BraroroTeamAlertControlViewModel();
        ViewModel.SetupAlertControl(this);
        DataContext = ViewModel;
    }

    internal BraroroTeamAlertControlViewModel ViewModel { get; }

    internal void SetAlertedState(SolidColorBrush alertedBrush)
    {
        _alertedAnimationProcessor.InitAlertedTabBackColor(alertedBrush);
        _alertedAnimationProcessor.SetAlertedState();
    }

    internal void ResetAlertedState() => _alertedAnimationProcessor.ResetAlertedState(true);

    private void OnAlertPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _alertedAnimationProcessor.ResetAlertedState(true);
        IsVisible = false;
    }
}

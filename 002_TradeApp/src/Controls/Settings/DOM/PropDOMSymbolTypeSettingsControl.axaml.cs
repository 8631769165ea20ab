/*
 * Code-behind for a settings view: when a lead-volume field loses focus, it has the
 * GeneralDOMSettingsViewModel clamp the matching multiplier and copies the result into that
 * multiplier's editor. While attached to the visual tree, it scrolls the iceberg settings grid
 * into view whenever the grid becomes visible.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.ViewModels.Controls.DOM.Settings;

namespace TradeApp.Controls.Settings.DOM;

public partial class PropDOMSymbolTypeSettingsControl : UserControl
{
    public PropDOMSymbolTypeSettingsControl()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Paired with the removal on detach, so repeated attaching never stacks handlers.
        IcebergSettingsGrid.PropertyChanged += IcebergSettingsGrid_PropertyChanged;
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        IcebergSettingsGrid.PropertyChanged -= IcebergSettingsGrid_PropertyChanged;
    }

    private void BigVolume1Lead_LostFocus(object sender, RoutedEventArgs e)
    {
        if(DataContext is not GeneralDOMSettingsViewModel vm)
            return;

        vm.EnsureMultiplier1IsInRange();
        Multiplier1Numeric.Value = vm.BigVolume1Multiplier;
    }

    private void BigVolume2Lead_LostFocus(object sender, RoutedEventArgs e)
    {
        if(DataContext is not GeneralDOMSettingsViewModel vm)
            return;

        vm.EnsureMultiplier2IsInRange();
        Multiplier2Numeric.Value = vm.BigVolume2Multiplier;
    }

    private void IcebergSettingsGrid_PropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if(e.Property != IsVisibleProperty || !IcebergSettingsGrid.IsVisible)
            return;

        // Deferred to Loaded priority so the scroll runs after layout of the newly shown grid.
        Dispatcher.UIThread.Post(
            BringIcebergSettingsIntoView,
            DispatcherPriority.Loaded);
    }

    private void BringIcebergSettingsIntoView()
    {
        // Visibility is checked again because it may change before the posted call runs.
        if(IcebergSettingsGrid.IsVisible)
            IcebergSettingsGrid.BringIntoView();
    }
}

/*
 * Settings panel whose data context, built when Owner is set, wraps the owning DOM window's view
 * model; leaving either multiplier input clamps its value there and shows the result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TradeApp.ViewModels.Controls.DOM.Settings;
using TradeApp.Windows.DOM;

namespace TradeApp.Controls.DOM.Settings;

public partial class GeneralDOMSettingsControl : UserControl
{
    private DOMWindow? _owner;

    public GeneralDOMSettingsControl()
    {
        this.InitializeComponent();
    }

    internal DOMWindow? Owner
    {
        get => this._owner;
        set
        {
            // A null or equal owner is ignored, so the existing view model is kept rather than
            // rebuilt.
            if (value == null || (this._owner != null && this._owner.Equals(value))) return;

            this.DataContext = value.ViewModel == null ? null : new GeneralDOMSettingsViewModel(value.ViewModel);
            this._owner = value;
        }
    }

    #region Handlers

    private void Multiplier1Numeric_OnLostFocus(object? sender, RoutedEventArgs args)
    {
        if (this.DataContext is not GeneralDOMSettingsViewModel viewModel) return;

        viewModel.EnsureMultiplier1IsInRange();

        // Writing back makes the input show the clamped value instead of what was typed.
        this.Multiplier1Numeric.Value = viewModel.BigVolume1Multiplier;
    }

    private void Multiplier2Numeric_OnLostFocus(object? sender, RoutedEventArgs args)
    {
        if (this.DataContext is not GeneralDOMSettingsViewModel viewModel) return;

        viewModel.EnsureMultiplier2IsInRange();

        // Same clamp-and-refresh step as for the first multiplier.
        this.Multiplier2Numeric.Value = viewModel.BigVolume2Multiplier;
    }

    #endregion
}

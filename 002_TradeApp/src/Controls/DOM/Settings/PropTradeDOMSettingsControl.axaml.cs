/*
 * Builds a settings view model from the owning DOM window and switches numeric inputs between
 * fractional and whole-number entry when a unit toggle is checked. Setting Owner creates the view
 * model from the window's trading config and symbol, and each toggle names its target input
 * through its Tag.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.DOM.Settings;
using TradeApp.Windows.DOM;
#pragma warning disable CA2211

namespace TradeApp.Controls.DOM.Settings;

internal sealed partial class PropTradeDOMSettingsControl : TradeAppReactiveUserControl<TradingDOMSettingsViewModel>
{
    private DOMWindow? _owner;

    public PropTradeDOMSettingsControl()
    {
        InitializeComponent();
    }

    internal DOMWindow? Owner
    {
        get => _owner;
        set
        {
            // A null or already-set owner returns early, so the view model is not rebuilt.
            if (value == null || _owner?.Equals(value) == true)
                return;

            // If the window has no view model, DataContext is cleared but the owner is still
            // stored.
            DataContext = value.ViewModel == null ? null : new TradingDOMSettingsViewModel(value.ViewModel.UserSettings.TradingConfig, value.ViewModel.Symbol);
            _owner = value;
        }
    }

    [SuppressMessage("ReSharper", "PossibleUnintendedReferenceComparison")]
    private void OnModeButtonChecked(object? sender, RoutedEventArgs a)
    {
        if (sender is not ToggleButton { IsChecked: true } button)
            return;
        if (button.Tag is not NumericUpDownExtended targetNud)
            return;

        var selectedMode = (button.Content as TextBlock)?.Text;
        // Only the money caption or "%" selects fractional mode; any other caption means whole
        // units.
        var usePropFractionMode = string.Equals(selectedMode, TextUtility.MoneyUnitCaption, StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(selectedMode, "%", StringComparison.OrdinalIgnoreCase);
        var isAutoInputs = targetNud == AutoStopNud || targetNud == AutoTakeNud;

        if (usePropFractionMode)
        {
            // Auto stop and take step by 0.01, other inputs by 0.1.
            targetNud.Increment = isAutoInputs ? 0.01m : 0.1m;
            targetNud.ParsingNumberStyle = NumberStyles.Any;
            targetNud.Value ??= 0m;
            return;
        }

        targetNud.Increment = 1m;
        targetNud.ParsingNumberStyle = NumberStyles.Integer;
        // Auto inputs round half to even (2.5 becomes 2), while others truncate through the long
        // cast (2.7 becomes 2).
        targetNud.Value = isAutoInputs ? Math.Round(targetNud.Value ?? 0m, 0, MidpointRounding.ToEven) : (long)(targetNud.Value ?? 0m);
    }
}

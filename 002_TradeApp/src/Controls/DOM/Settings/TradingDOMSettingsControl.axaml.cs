using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TradeApp.Core.Localization;
using TradeApp.Windows.DOM;
using TradeApp.ViewModels.Controls.DOM.Settings;

namespace TradeApp.Controls.DOM.Settings;

internal sealed partial class TradingDOMSettingsControl : TradeAppReactiveUserControl<TradingDOMSettingsViewModel>
{
    private DOMWindow owner = null!;

    public TradingDOMSettingsControl()
    {
        InitializeComponent();
    }

    internal DOMWindow Owner
    {
        get => owner;
        set
        {
            if (value == null || (owner != null && owner.Equals(value)))
                return;

            DataContext = value.ViewModel == null ? null : new TradingDOMSettingsViewModel(value.ViewModel.UserSettings.TradingConfig, value.ViewModel.Symbol);

            owner = value;
        }
    }
    private void OnUnitToggleChanged(object sender, RoutedEventArgs e)
    {
        if (!(sender is ToggleButton toggleButton) || Owner == null)
            return;

        string? content = (toggleButton.Content as TextBlock)?.Text;
        var isPercent = content is "%" or "$";

        if (toggleButton.Tag is NumericUpDownHintable numericUpDownHintable)
        {
            if (isPercent)
            {
                numericUpDownHintable.Increment = .1m;
                numericUpDownHintable.ParsingNumberStyle = NumberStyles.Any;
                var num = numericUpDownHintable.Number ?? 0;

                if (!numericUpDownHintable.Number.HasValue)
                    numericUpDownHintable.Number = num;
            }
            else
            {
                numericUpDownHintable.Increment = 1;
                numericUpDownHintable.ParsingNumberStyle = NumberStyles.Integer;
                numericUpDownHintable.Number = (long)(numericUpDownHintable.Number ?? 0);
            }
        }
        else if (toggleButton.Tag is NumericUpDownExtended numericUpDownExtended)
        {
            if (isPercent)
            {
                numericUpDownExtended.Increment = .1m;
                numericUpDownExtended.ParsingNumberStyle = NumberStyles.Any;
                var num = numericUpDownExtended.Value ?? 0;

                if (!numericUpDownExtended.Value.HasValue)
                    numericUpDownExtended.Value = num;
            }
            else
            {
                numericUpDownExtended.Increment = 1;
                numericUpDownExtended.ParsingNumberStyle = NumberStyles.Integer;
                numericUpDownExtended.Value = (long)(numericUpDownExtended.Value ?? 0);
            }
        }
    }

}

/*
 * Switches a numeric input between decimal and whole-number entry when a unit chip is checked. The
 * handler reads the chip's text label and the input held in its Tag.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Globalization;

namespace TradeApp.Controls.Settings
{
    public partial class TradingExchangeSettingsControl : UserControl
    {
        public TradingExchangeSettingsControl()
        {
            InitializeComponent();
        }

        private void OnUnitChipChecked(object? sender, RoutedEventArgs e)
        {
            // Unchecked events and chips without a NumericUpDownExtended in Tag are ignored.
            if (sender is not ToggleButton { IsChecked: true } toggle || toggle.Tag is not NumericUpDownExtended input)
                return;

            var value = (toggle.Content as global::Avalonia.Controls.TextBlock)?.Text;
            // Percent and dollar labels allow fractional steps of 0.1, and a null value becomes 0.
            if (string.Equals(value, "%", StringComparison.Ordinal) || string.Equals(value, "$", StringComparison.Ordinal))
            {
                input.Increment = 0.1m;
                input.ParsingNumberStyle = NumberStyles.Any;
                input.Value = input.Value ?? 0m;
                return;
            }

            input.Increment = 1m;
            input.ParsingNumberStyle = NumberStyles.Integer;
            // The long cast truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
            input.Value = (long)(input.Value ?? 0m);
        }
    }
}

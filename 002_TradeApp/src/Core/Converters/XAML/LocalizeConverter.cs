/*
 * Looks up a bound string key in ProgramCore.Localizer and returns the translated text.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TradeApp.Core.Converters.XAML
{
    internal sealed class LocalizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string str)
            {
                // DoNothing keeps the target's current value instead of clearing it.
                return BindingOperations.DoNothing;
            }

            return ProgramCore.Localizer[str];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: nothing is written back to the source.
            return BindingOperations.DoNothing;
        }
    }
}

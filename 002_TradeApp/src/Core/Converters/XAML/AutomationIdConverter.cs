/*
 * Turns a bound value into an automation id, optionally prefixed; writing back does nothing.
 */
using System;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System.Globalization;

namespace TradeApp.Core.Converters.XAML;

public class AutomationIdConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value gives the fixed default id; value 42 with parameter "Buy" gives "Buy_42".
        var id = value?.ToString() ?? "Default_AutomationId";
        if (parameter is string prefix)
            return $"{prefix}_{id}";
        return id;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

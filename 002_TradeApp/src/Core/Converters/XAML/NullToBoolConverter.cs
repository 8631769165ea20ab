using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace TradeApp.Core.Converters.XAML;

/// <summary>True when the value is set (a control shows only when, for example, its icon loaded).</summary>
public class NullToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value != null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

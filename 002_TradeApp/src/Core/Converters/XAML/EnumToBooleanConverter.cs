using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace TradeApp.Core.Converters.XAML;

/// <summary>True when the enum value is the one given as the converter's parameter.</summary>
public class EnumToBooleanConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value != null && value.Equals(parameter);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

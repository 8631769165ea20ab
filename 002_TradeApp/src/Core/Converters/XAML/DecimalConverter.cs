using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace TradeApp.Core.Converters.XAML;

internal sealed class DecimalConverter : IValueConverter
{
    /// <summary>
    /// The placeholder is on by default.
    /// </summary>
    private bool m_usePlaceholderValue = true;
    public bool UsePlaceholderValue { get => m_usePlaceholderValue; set => m_usePlaceholderValue = value; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // 1) source value is NULL -> return placeholder (no binding error)
        if (value == null)
        {
            // With the placeholder off, a null source yields null.
            if (!UsePlaceholderValue)
                return null;
            return " — ";
        }

        string format = parameter?.ToString();
        // Without a format parameter the value's own ToString is used, and blank text becomes
        // null.
        if (string.IsNullOrWhiteSpace(format))
        {
            string? stringValueObject = value?.ToString();
            if (!string.IsNullOrWhiteSpace(stringValueObject))
                return stringValueObject;
            return null;
        }
        // The parameter is a composite format such as "{0:N2}", applied with the invariant culture
        // whatever the binding culture is.
        return string.Format(Braroro.Utils.NumericUtility.InvariantCultureInfo, format, value);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Parsing uses the same culture as Convert when a format is given, else the binding culture. Text that does not parse gives null.
        var parseCulture = string.IsNullOrWhiteSpace(parameter?.ToString()) ? culture : Braroro.Utils.NumericUtility.InvariantCultureInfo;
        if (value is string s && decimal.TryParse(s, System.Globalization.NumberStyles.Any, parseCulture, out var d))
            return d;
        if (value is decimal) return value;
        return null;
    }
}

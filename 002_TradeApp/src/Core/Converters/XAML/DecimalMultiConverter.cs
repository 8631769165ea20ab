/*
 * Formats the first bound value with the format string bound as the second value, in invariant
 * culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TradeApp.Core.Converters.XAML;

internal sealed class DecimalMultiConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values[0] == null)
            return " — ";
        
        // A first value that is not a decimal is formatted as 0; an unset second value yields "0"
        // whatever the first is.
        decimal val = (values[0] as decimal?) ?? 0m;
        if (values[1] is UnsetValueType)
            return "0";
        
        string format = values[1].ToString()!;
        return val.ToString(format, Braroro.Utils.NumericUtility.InvariantCultureInfo);
    }
}

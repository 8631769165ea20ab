/*
 * A multi-binding converter that shows the first validation error from values[1] if there is one,
 * and otherwise the hint text from values[0].
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TradeApp.Core.Converters.XAML
{
    internal sealed class HintErrorConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Fewer than two bound values yields null.
            if (values.Count < 2)
            {
                return null;
            }

            if (values[1] is System.Collections.IList { Count: > 0 } errors)
            {
                return errors[0]?.ToString();
            }

            // A hint that is not a string yields null.
            return values[0] as string ?? null;
        }
    }
}

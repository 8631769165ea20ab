using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace TradeApp.Core.Converters.XAML;

/// <summary>Shows a large number short: 1 234 as 1.23K, 5 600 000 as 5.6M, then B and T.</summary>
public class DecimalShorthandConverter : IValueConverter
{
    private static readonly string[] Suffixes = ["", "K", "M", "B", "T"];

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null)
            return null;

        // A value that cannot be turned into a decimal throws here and is not returned as text.
        decimal number = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        int index = 0;
        // Math.Abs lets negative numbers shrink too, so -1 500 shows as -1.5K. The cap keeps huge
        // numbers in T, so 2 500 000 000 000 000 shows as 2500T.
        while (Math.Abs(number) >= 1000 && index < Suffixes.Length - 1)
        {
            number /= 1000;
            index++;
        }

        return number.ToString("0.##", CultureInfo.InvariantCulture) + Suffixes[index];
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

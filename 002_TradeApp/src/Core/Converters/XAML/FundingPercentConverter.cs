/*
 * Formats a decimal that is already in percent units as short percent text, without multiplying by
 * 100. It shows a dash for non-decimals and "<0.01%" for tiny magnitudes.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace TradeApp.Core.Converters.XAML
{
    internal sealed class FundingPercentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            decimal val;
            if (value is decimal)
            {
                val = (decimal)value;
            }
            else
            {
                // Null and any non-decimal type show a dash placeholder.
                return " — ";
            }

            // Magnitudes below 0.01 show "<0.01%", including zero and negatives such as -0.004.
            if (Math.Abs(val) >= 0.01m)
            {
                var rounded = Math.Round(val, 2);
                // For example, 0.1234 rounds to 0.12 and shows "0.12%", 1.5 shows "1.5%", and
                // -0.056 shows "-0.06%".
                return rounded.ToString("0.##'%'", CultureInfo.InvariantCulture);
            }
            else
            {
                return "<0.01%";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // DoNothing leaves the source value untouched.
            return BindingOperations.DoNothing;
        }
    }
}

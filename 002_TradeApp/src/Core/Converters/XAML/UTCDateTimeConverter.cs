/*
 * Displays a DateTime after ConvertToUTCTimeZone with the time zone from the general settings,
 * formatted as "HH:mm:ss dd.MM.yyyy" with the invariant culture.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Braroro.Utils;

namespace TradeApp.Core.Converters.XAML
{
    internal sealed class UTCDateTimeConverter : IValueConverter
    {
        /// <summary>
        /// The time zone is read from the config on each call, so a changed setting shows up at the
        /// next conversion.
        /// </summary>
        public static string Convert(DateTime dateTimeValue)
        {
            return dateTimeValue.ConvertToUTCTimeZone(ProgramCore.ConfigManager.General.TimeZone)
                .ToString("HH:mm:ss dd.MM.yyyy", NumericUtility.InvariantCultureInfo);
        }

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null or any non-DateTime value displays as an empty string.
            if (value == null || value is not DateTime)
            {
                return string.Empty;
            }
            return Convert((DateTime)value);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => string.Empty;
    }
}

/*
 * Maps a boolean binding value to a background value. Null or false gives the Transparent color,
 * and true gives the brush that ColorsUtility returns for input_hover_bg_brush.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;
using TradeApp.Core.Utils;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Converters
{
    internal sealed class ExecutedAlertStatusConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            if ( value == null )
            {
                return Avalonia.Media.Colors.Transparent;
            }

            // Any non-null value must be a bool, because other types make this unboxing cast throw
            // InvalidCastException.
            var flag = (bool)value;

            if ( !flag )
            {
                return Avalonia.Media.Colors.Transparent;
            }

            return ColorsUtility.GetBrush("input_hover_bg_brush");
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // The reverse direction always yields null, so the view never writes a value back to
            // the source.
            return null;
        }
    }
}

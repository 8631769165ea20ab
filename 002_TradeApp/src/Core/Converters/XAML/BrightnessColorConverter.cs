/*
 * Brightens a bound SolidColorBrush by 20% when a numeric parameter is present and otherwise
 * copies it unchanged; values that are not brushes pass through.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace TradeApp.Core.Converters.XAML;

public class BrightnessColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is SolidColorBrush scb)
        {
            double factor = 1.0;

            // если есть параметр — увеличиваем яркость на 20%
            if (parameter is string str && double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                factor = 1.2;
            
            // Each channel is scaled, then clamped to 0–255 before the byte cast, so R=230 at
            // factor 1.2 gives 276 and is clamped to 255; alpha is kept as is.
            byte r = (byte)Math.Min(Math.Max(scb.Color.R * factor, 0), 255);
            byte g = (byte)Math.Min(Math.Max(scb.Color.G * factor, 0), 255);
            byte b = (byte)Math.Min(Math.Max(scb.Color.B * factor, 0), 255);
            
            return new SolidColorBrush(Color.FromArgb(scb.Color.A, r, g, b));
        }
        
        return value;
        
    }
        
    /// <summary>
    /// Writing back always yields a white brush, whatever the input.
    /// </summary>
    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => new SolidColorBrush(Colors.White);
}

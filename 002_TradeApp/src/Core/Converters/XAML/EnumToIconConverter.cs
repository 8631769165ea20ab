/*
 * Turns a value into an SVG icon from the app's exchange icon assets, using the value's
 * lower-cased ToString text as the file name. Converting back is not supported.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Svg.Skia;

namespace TradeApp.Core.Converters.XAML;

public class EnumToIconConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
        {
            return null;
        }
        
        string? valueString = value.ToString();
        if (valueString == null)
        {
            return null;
        }

        // For example, a value printing as "Spot" maps to .../Exchanges/spot.svg.
        string iconUri = $"avares://TradeApp/Assets/Icons/SVG/Exchanges/{valueString.ToLowerInvariant()}.svg";
        try
        { 
            return new SvgImage
            {
                Source = SvgSource.Load(iconUri, null)
            };
        }
        catch
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Shared instance for referencing this converter statically from XAML.
    /// </summary>
    public static readonly EnumToIconConverter Instance = new();
}

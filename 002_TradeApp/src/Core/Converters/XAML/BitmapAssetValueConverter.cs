/*
 * Loads Avalonia bitmaps from embedded assets, either for a binding from a string path to an image
 * target or through the static LoadFromAsset helper.
 */
using System;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TradeApp.Core.Converters.XAML;

public class BitmapAssetValueConverter : IValueConverter
{
    public static Bitmap LoadFromAsset(string path)
    {
        Uri uri = path.StartsWith("avares://", StringComparison.OrdinalIgnoreCase) ? new Uri(path) : new Uri($"avares://{Program.DefaultAppName}/" + path);
        return new Bitmap(AssetLoader.Open(uri));
    }

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Anything but a string path, or a target that cannot take a Bitmap, throws
        // NotSupportedException.
        if (value is string rawUri && targetType.IsAssignableFrom(typeof(Bitmap)))
        {
            return LoadFromAsset(rawUri);
        }

        throw new NotSupportedException();
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

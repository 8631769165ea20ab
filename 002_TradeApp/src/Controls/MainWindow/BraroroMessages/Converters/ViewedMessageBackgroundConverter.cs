using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using TradeApp.Core.Utils;

namespace TradeApp.Controls.MainWindow.BraroroMessages.Converters;

/// <summary>
/// Background of a message row in the messages list: an unviewed message stands out, a viewed
/// one lies on the list's own background.
/// </summary>
internal sealed class ViewedMessageBackgroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? Brushes.Transparent : ColorsUtility.GetBrush("secondary_button_bg_brush");

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using TradeApp.Core.Utils;

namespace TradeApp.Controls.Tables.Notifications.Listings.Converters;

/// <summary>
/// Row background of a listing: a new listing stands out until it stops being new, the others lie
/// on the table's own background.
/// </summary>
internal sealed class NewListingStatusConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? ColorsUtility.GetBrush("alpha_1_brush") : Brushes.Transparent;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

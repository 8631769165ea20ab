/*
 * A chart point pairing a price with a long time value, written as "price:time" by ToString and
 * read back by TryParse.
 */
using System;
using System.Globalization;
using TradeApp.Core.Utils;

namespace TradeApp.Windows.Chart.Drawings;

public class DrawingPoint
{
    public DrawingPoint(decimal price, long time)
    {
        Price = price;
        Time = time;
    }

    public decimal Price { get; init; }
    public long Time { get; init; }

    public static bool TryParse(string pointStr, out DrawingPoint point)
    {
        // Empty pieces are dropped, so "5:" or ":5" yields one part and fails, and two colons
        // yield three parts and fail.
        var splt = pointStr.Split(':', StringSplitOptions.RemoveEmptyEntries);
        point = null;

        if (splt.Length != 2)
        {
            return false;
        }

        // Price goes through the culture helpers while time uses the invariant culture; on any
        // failure point stays null.
        if (decimal.TryParse(splt[0].ToCulteredNumberStr(), NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo,
                out var price) &&
            long.TryParse(splt[1], CultureInfo.InvariantCulture, out var time))
        {
            point = new DrawingPoint(price, time);
            return true;
        }

        return false;
    }

    public override string ToString()
    {
        // Interpolation formats Price with the current culture.
        return $"{Price}:{Time}";
    }
}

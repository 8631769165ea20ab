/*
 * Orders watchlist rows by ChangeValue for untyped table sorting; non-record or null arguments
 * compare as null values.
 */
using System.Collections;

using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Watchlist;

namespace TradeApp.Controls.Tables.Watchlist.Comparers;

internal sealed class ChangeValueComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var xVal = (x as WatchlistRecord)?.ChangeValue;
        var yVal = (y as WatchlistRecord)?.ChangeValue;

        return NullableDecimalComparer.CompareDecimals(xVal, yVal);
    }
}

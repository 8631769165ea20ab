/*
 * Orders watchlist rows by ChangePercent through NullableDecimalComparer; an argument that is not
 * a WatchlistRecord reaches it as null.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Watchlist;

namespace TradeApp.Controls.Tables.Watchlist.Comparers;

internal sealed class ChangePercentComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        return NullableDecimalComparer.CompareDecimals(
            (x as WatchlistRecord)?.ChangePercent,
            (y as WatchlistRecord)?.ChangePercent);
    }
}

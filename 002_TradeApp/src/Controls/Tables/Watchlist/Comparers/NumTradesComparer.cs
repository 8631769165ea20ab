/*
 * Orders watchlist rows by DealsCount through NullableLongComparer; an argument that is not a
 * WatchlistRecord reaches it as null.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Watchlist;

namespace TradeApp.Controls.Tables.Watchlist.Comparers;

internal sealed class NumTradesComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        return NullableLongComparer.CompareLong(
            (x as WatchlistRecord)?.DealsCount,
            (y as WatchlistRecord)?.DealsCount);
    }
}

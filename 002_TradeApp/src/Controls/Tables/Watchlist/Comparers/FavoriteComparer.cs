/*
 * Orders watchlist rows by FavoriteGroup, placing nulls and arguments that are not a
 * WatchlistRecord before any record.
 */
using System.Collections;
using TradeApp.Models.Tables.Watchlist;

namespace TradeApp.Controls.Tables.Watchlist.Comparers;

internal sealed class FavoriteComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        WatchlistRecord? wrx = x as WatchlistRecord;
        WatchlistRecord? wry = y as WatchlistRecord;

        if (wrx == null && wry == null)
            return 0;

        if (wrx != null && wry == null)
            return 1;

        if (wrx == null /* wry != null */)
            return -1;

        // Both sides are non-null here, so the null-forgiving operators hold.
        return wrx!.FavoriteGroup.CompareTo(wry!.FavoriteGroup);
    }
}

/*
 * Orders watchlist rows by FundingDate through NullableLongComparer; an argument that is not a
 * WatchlistRecord reaches it as null.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Watchlist;

namespace TradeApp.Controls.Tables.Watchlist.Comparers;

internal sealed class FundingDateComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        return NullableLongComparer.CompareLong(
            (x as WatchlistRecord)?.FundingDate,
            (y as WatchlistRecord)?.FundingDate);
    }
}

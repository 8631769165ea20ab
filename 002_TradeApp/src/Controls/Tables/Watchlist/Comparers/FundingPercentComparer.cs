/*
 * Orders watchlist rows by FundingPercent through NullableDecimalComparer; an argument that is not
 * a WatchlistRecord reaches it as null.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Watchlist;

namespace TradeApp.Controls.Tables.Watchlist.Comparers;

internal sealed class FundingPercentComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        return NullableDecimalComparer.CompareDecimals(
            (x as WatchlistRecord)?.FundingPercent,
            (y as WatchlistRecord)?.FundingPercent);
    }
}

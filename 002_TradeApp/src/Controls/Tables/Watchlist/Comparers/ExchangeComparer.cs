/*
 * Orders watchlist rows by exchange, first by the priority ExchangeTypeUtility gives each
 * ExchangeType and then by exchange name, with nulls sorted first.
 */
using System;
using System.Collections;
using Braroro.Utils;
using TradeApp.Models.Tables.Watchlist;

namespace TradeApp.Controls.Tables.Watchlist.Comparers;

internal sealed class ExchangeComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        WatchlistRecord? wrx = x as WatchlistRecord;
        WatchlistRecord? wry = y as WatchlistRecord;

        // Both null gives 0-0 = 0, only x null gives 0-1 = -1, and only y null gives 1-0 = 1.
        if (wrx == null || wry == null)
            return (wrx != null ? 1 : 0) - (wry != null ? 1 : 0);

        int comparer = ExchangeTypeUtility.GetPriority(wrx.ExchangeType).CompareTo(ExchangeTypeUtility.GetPriority(wry.ExchangeType));
        if (comparer != 0)
            return comparer;

        // Equal priorities fall back to a case-insensitive ordinal name comparison, clamped to -1,
        // 0 or 1.
        return Math.Sign(string.Compare(wrx.ExchangeName, wry.ExchangeName, StringComparison.OrdinalIgnoreCase));
    }
}

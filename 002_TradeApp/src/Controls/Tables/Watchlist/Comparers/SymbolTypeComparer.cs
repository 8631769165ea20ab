/*
 * Orders watchlist rows by SymbolTypeTitle, ignoring case, with nulls and arguments that are not a
 * WatchlistRecord sorted before any record.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Watchlist;

namespace TradeApp.Controls.Tables.Watchlist.Comparers;

internal sealed class SymbolTypeComparer : IComparer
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

        // Math.Sign clamps the string comparison to -1, 0 or 1.
        return Math.Sign(string.Compare(wrx!.SymbolTypeTitle, wry!.SymbolTypeTitle, StringComparison.OrdinalIgnoreCase));
    }
}

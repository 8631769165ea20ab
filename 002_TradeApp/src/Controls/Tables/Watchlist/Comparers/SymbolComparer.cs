/*
 * Orders watchlist rows by symbol through Symbol.Compare, which is given the current Filter text.
 * The filter is set through IFilterableComparer and is stored with its slashes removed.
 */
using System;
using System.Collections;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Tables.Watchlist;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Controls.Tables.Watchlist.Comparers;

internal sealed class SymbolComparer : IComparer, IFilterableComparer
{
    /// <summary>
    /// This field is never null, because the setter maps a null value to an empty string.
    /// </summary>
    private string symbolFilter = string.Empty;

    #region IFilterableComparer

    public string Filter
    {
        get
        {
            return this.symbolFilter;
        }

        set
        {
            if (!string.Equals(this.symbolFilter, value, StringComparison.Ordinal))
            {
                // Slashes are removed, so "BTC/USDT" is stored as "BTCUSDT".
                this.symbolFilter = value?.Replace("/", string.Empty, StringComparison.Ordinal) ?? string.Empty;
            }
        }
    }

    #endregion

    public int Compare(object? x, object? y)
    {
        WatchlistRecord? wrx = x as WatchlistRecord;
        WatchlistRecord? wry = y as WatchlistRecord;

        // This check covers two nulls and the same record passed twice. After it, a null side
        // sorts first.
        if (ReferenceEquals(wrx, wry))
            return 0;

        if (wrx == null)
            return -1;

        if (wry == null)
            return 1;

        return Symbol.Compare(wrx.Symbol, wry.Symbol, this.Filter);
    }
}

/*
 * Orders deal rows by symbol name, ignoring letter case.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Deals.Comparers;

internal sealed class SymbolComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var a = x as DealRecord;
        var b = y as DealRecord;

        // Null or non-DealRecord arguments rank below real records, so an ascending sort puts them
        // first; two missing records tie.
        if (a == null && b == null)
        {
            return 0;
        }

        if (a != null && b == null)
        {
            return 1;
        }

        if (a == null)
        {
            return -1;
        }

        // Math.Sign clamps the string comparison to -1, 0 or 1; for example "eurusd" against
        // "EURUSD" gives 0, and "AAPL" against "msft" gives -1.
        return Math.Sign(
            string.Compare(
                a.SymbolName,
                b!.SymbolName,
                StringComparison.OrdinalIgnoreCase));
    }
}

/*
 * Orders deal rows by side, using the Side value's own CompareTo.
 */
using System.Collections;

namespace TradeApp.Controls.Tables.TradingTables.Deals.Comparers;

internal sealed class SideComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var a = x as Models.Tables.TradingTables.DealRecord;
        var b = y as Models.Tables.TradingTables.DealRecord;

        // Null or non-DealRecord arguments rank below real records, so an ascending sort puts them
        // first; two missing records tie.
        if (a == null && b == null)
        {
            return 0;
        }

        // Jen b null
        if (a != null && b == null)
        {
            return 1;
        }

        // Jen a null
        if (a == null)
        {
            return -1;
        }

        // b cannot be null here because every null case returned above.
        return a.Side.CompareTo(b!.Side);
    }
}

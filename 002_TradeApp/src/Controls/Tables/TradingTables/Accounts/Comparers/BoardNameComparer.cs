/*
 * Orders account records by board name, ignoring case. A missing name compares below any non-null
 * name, and two missing names compare equal.
 */
using System.Collections;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Accounts.Comparers;

internal sealed class BoardNameComparer : IComparer
{
    public int Compare(object x, object y)
    {
        return AccountComparerUtility.CompareStrings(
            (x as AccountRecord)?.BoardName,
            (y as AccountRecord)?.BoardName);
    }
}

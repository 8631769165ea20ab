/*
 * Orders account records by account name, ignoring case. A null name, or an item that is not an
 * AccountRecord, sorts before any text.
 */
using System.Collections;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Accounts.Comparers;

internal sealed class AccountNameComparer : IComparer
{
    public int Compare(object x, object y)
    {
        return AccountComparerUtility.CompareStrings(
            (x as AccountRecord)?.AccountName,
            (y as AccountRecord)?.AccountName);
    }
}

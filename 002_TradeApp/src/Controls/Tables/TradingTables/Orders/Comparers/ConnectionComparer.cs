/*
 * Sorts order rows by connection name, ignoring case; a value that is not an OrderRecord counts as
 * missing and sorts before any record.
 */
using System.Collections;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Orders.Comparers;

internal sealed class ConnectionComparer : IComparer
{
    public int Compare(object x, object y)
    {
        var a = x as OrderRecord;
        var b = y as OrderRecord;
        if (a is null && b is null)
            return 0;
        if (a is not null && b is null)
            return 1;
        if (a is null)
            return -1;
        // Math.Sign trims the string comparison result to -1, 0 or 1.
        return Math.Sign(string.Compare(a.ConnectionName, b.ConnectionName, StringComparison.OrdinalIgnoreCase));
    }
}

/*
 * Orders financial result records by connection name, comparing ordinally and ignoring case.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.FinResults.Comparers;

internal sealed class ConnectionComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        FinancialResultRecord? a = x as FinancialResultRecord;
        FinancialResultRecord? b = y as FinancialResultRecord;
        // Two non-records count as equal, and a record sorts after a non-record.
        if (a == null && b == null) return 0;
        if (a != null && b == null) return 1;
        if (a == null && b != null) return -1;

        // The sign of the ordinal result is kept, so a raw value such as 5 becomes 1.
        return Math.Sign(string.Compare(a!.ConnectionName, b!.ConnectionName, StringComparison.OrdinalIgnoreCase));
    }
}

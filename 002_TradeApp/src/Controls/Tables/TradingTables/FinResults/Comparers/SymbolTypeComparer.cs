/*
 * Orders financial result records by symbol type title, comparing ordinally without regard to
 * case.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.FinResults.Comparers;

internal sealed class SymbolTypeComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        // A non-record argument, like null, becomes null so it sorts ahead of every record.
        FinancialResultRecord? a = x as FinancialResultRecord;
        FinancialResultRecord? b = y as FinancialResultRecord;
        if (a == null && b == null) return 0;
        if (a != null && b == null) return 1;
        if (a == null && b != null) return -1;

        // Ordinal comparison ignores culture, and Math.Sign reduces its result to -1, 0 or 1.
        return Math.Sign(string.Compare(a!.SymbolTypeTitle, b!.SymbolTypeTitle, StringComparison.OrdinalIgnoreCase));
    }
}

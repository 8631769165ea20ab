/*
 * Orders financial result records by asset name for non-generic sorting, ignoring case so "btc"
 * and "BTC" tie.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.FinResults.Comparers;

internal sealed class AssetComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        // A non-record argument, like null, casts to null and sorts before any record.
        FinancialResultRecord? a = x as FinancialResultRecord;
        FinancialResultRecord? b = y as FinancialResultRecord;
        if (a == null && b == null) return 0;
        if (a != null && b == null) return 1;
        if (a == null && b != null) return -1;

        // Math.Sign narrows the string comparison's result to -1, 0 or 1.
        return Math.Sign(string.Compare(a!.AssetName, b!.AssetName, StringComparison.OrdinalIgnoreCase));
    }
}

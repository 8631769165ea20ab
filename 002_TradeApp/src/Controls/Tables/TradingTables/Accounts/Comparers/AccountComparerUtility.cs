/*
 * Shared case-insensitive ordinal string comparison for sorting account records, with the result
 * reduced to -1, 0 or 1.
 */
using System;

namespace TradeApp.Controls.Tables.TradingTables.Accounts.Comparers;

internal static class AccountComparerUtility
{
    internal static int CompareStrings(string x, string y)
    {
        return Math.Sign(string.Compare(x, y, StringComparison.OrdinalIgnoreCase));
    }
}

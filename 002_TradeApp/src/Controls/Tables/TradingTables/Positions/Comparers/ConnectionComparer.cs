/*
 * Orders position rows by connection name, ignoring case, for table column sorting.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Positions.Comparers;

internal sealed class ConnectionComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var left = x as PositionRecord;
        var right = y as PositionRecord;
        // Null or non-PositionRecord arguments sort before any record, and two of them compare
        // equal.
        if (left == null && right == null) return 0;
        if (left != null && right == null) return 1;
        if (left == null && right != null) return -1;
        // Math.Sign reduces the ordinal result to -1, 0 or 1; for example, "alpha" against "BETA"
        // gives -1.
        return Math.Sign(string.Compare(left.ConnectionName, right.ConnectionName, StringComparison.OrdinalIgnoreCase));
    }
}

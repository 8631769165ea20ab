/*
 * Orders position rows by Pnl for table sorting, with null handling left to
 * NullableDecimalComparer.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Positions.Comparers;

internal sealed class PnlComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var left = x as PositionRecord;
        // A null or non-record argument passes a null Pnl.
        var right = y as PositionRecord;
        return NullableDecimalComparer.CompareDecimals(left?.Pnl, right?.Pnl);
    }
}

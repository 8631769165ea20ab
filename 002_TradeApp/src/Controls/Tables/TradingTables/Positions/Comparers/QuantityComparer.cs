/*
 * Orders position rows by quantity for table sorting, with null handling left to
 * NullableDecimalComparer.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Positions.Comparers;

internal sealed class QuantityComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var left = x as PositionRecord;
        // A null or non-record argument reaches CompareDecimals as null.
        var right = y as PositionRecord;
        return NullableDecimalComparer.CompareDecimals(left?.Quantity, right?.Quantity);
    }
}

/*
 * Orders position rows by average price when a table column is sorted, passing both values to
 * NullableDecimalComparer.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Positions.Comparers;

internal sealed class AveragePriceComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var left = x as PositionRecord;
        // Anything that is not a PositionRecord becomes null, so it reaches CompareDecimals as a
        // null value.
        var right = y as PositionRecord;
        return NullableDecimalComparer.CompareDecimals(left?.AveragePrice, right?.AveragePrice);
    }
}

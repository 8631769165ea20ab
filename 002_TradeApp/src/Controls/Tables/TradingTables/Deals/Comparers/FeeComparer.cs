/*
 * Orders deal rows by fee; both arguments are cast to DealRecord and their nullable fees are
 * compared by NullableDecimalComparer.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Deals.Comparers;

internal sealed class FeeComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var a = x as DealRecord;
        var b = y as DealRecord;

        return NullableDecimalComparer.CompareDecimals(
            a?.Fee,
            b?.Fee);
    }
}

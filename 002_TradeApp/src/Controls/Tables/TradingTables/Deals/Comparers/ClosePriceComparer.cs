/*
 * Orders deal rows by closing price for table sorting; each argument is cast to DealRecord and the
 * possibly null prices are compared by NullableDecimalComparer.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Deals.Comparers;

internal sealed class ClosePriceComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var a = x as DealRecord;
        var b = y as DealRecord;

        return NullableDecimalComparer.CompareDecimals(
            a?.ClosePrice,
            b?.ClosePrice);
    }
}

/*
 * Orders deal rows by the FinRes value; each argument is cast to DealRecord and the nullable
 * values go to NullableDecimalComparer.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Deals.Comparers;

internal sealed class FinResComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var a = x as DealRecord;
        var b = y as DealRecord;

        return NullableDecimalComparer.CompareDecimals(
            a?.FinRes,
            b?.FinRes);
    }
}

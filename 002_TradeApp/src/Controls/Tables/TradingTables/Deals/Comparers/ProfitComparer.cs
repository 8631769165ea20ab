/*
 * Orders deal rows by profit; each argument is cast to DealRecord and the nullable profits are
 * compared by NullableDecimalComparer.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Deals.Comparers;

internal sealed class ProfitComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var a = x as DealRecord;
        var b = y as DealRecord;

        return NullableDecimalComparer.CompareDecimals(
            a?.Profit,
            b?.Profit);
    }
}

/*
 * Sorts account records on drawdown through the shared nullable decimal comparer, so both sides
 * reach it as decimal? values.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Accounts.Comparers;

internal sealed class DrawdownComparer : IComparer
{
    public int Compare(object x, object y)
    {
        return NullableDecimalComparer.CompareDecimals(
            (x as AccountRecord)?.Drawdown,
            (y as AccountRecord)?.Drawdown);
    }
}

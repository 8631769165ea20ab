/*
 * Orders deal rows by open time; a null or non-DealRecord argument passes a null time to
 * NullableDateTimeComparer, with the flag true.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Deals.Comparers;

internal sealed class OpenTimeComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var a = x as DealRecord;
        var b = y as DealRecord;

        return NullableDateTimeComparer.CompareDateTime(a?.OpenTime, b?.OpenTime, true);
    }
}

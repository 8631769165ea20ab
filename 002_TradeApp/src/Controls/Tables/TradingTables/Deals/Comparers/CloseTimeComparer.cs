/*
 * Orders deal rows by close time; a null or non-DealRecord argument passes a null time to
 * NullableDateTimeComparer, together with the flag true.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Deals.Comparers;

internal sealed class CloseTimeComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        var a = x as DealRecord;
        var b = y as DealRecord;

        return NullableDateTimeComparer.CompareDateTime(a?.CloseTime, b?.CloseTime, true);
    }
}

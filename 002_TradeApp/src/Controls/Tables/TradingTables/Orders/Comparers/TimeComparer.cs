/*
 * Sorts order rows by time through the shared nullable date-time comparer, passing true as its
 * third argument; a value that is not an OrderRecord passes a null time.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Orders.Comparers;

internal sealed class TimeComparer : IComparer
{
    public int Compare(object x, object y)
    {
        return NullableDateTimeComparer.CompareDateTime((x as OrderRecord)?.Time, (y as OrderRecord)?.Time, true);
    }
}

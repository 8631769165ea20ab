/*
 * Orders nullable longs so that null ranks below any value and two nulls are equal. Otherwise
 * long's CompareTo decides.
 */
using System.Collections.Generic;

namespace TradeApp.Core.Comparers;

internal sealed class NullableLongComparer : IComparer<long?>
{
    public static int CompareLong(long? xRecord, long? yRecord)
    {
        if (xRecord is null && yRecord is null)
        {
            return 0;
        }

        if (xRecord is not null && yRecord is null)
        {
            return 1;
        }

        if (xRecord is null && yRecord is not null)
        {
            return -1;
        }

        return ((long)xRecord).CompareTo(yRecord);
    }

    public int Compare(long? x, long? y) => CompareLong(x, y);
}

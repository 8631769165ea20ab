/*
 * Orders nullable decimals so that null ranks below any value and two nulls are equal. Otherwise
 * decimal's own CompareTo decides.
 */
using System.Collections.Generic;

namespace TradeApp.Core.Comparers;

internal sealed class NullableDecimalComparer : IComparer<decimal?>
{
    public static int CompareDecimals(decimal? xRecord, decimal? yRecord)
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

        // Both values are non-null by this point, so the cast is sound.
        return ((decimal)xRecord).CompareTo(yRecord);
    }

    public int Compare(decimal? x, decimal? y) => CompareDecimals(x, y);
}

/*
 * Orders nullable DateTime values: two nulls are equal, and isNullableFirst decides whether null
 * sorts before or after any date.
 */
using System;
using System.Collections.Generic;

namespace TradeApp.Core.Comparers;

internal sealed class NullableDateTimeComparer : IComparer<DateTime?>
{
    public static int CompareDateTime(DateTime? xRecord, DateTime? yRecord, bool isNullableFirst = true)
    {
        if (xRecord is null && yRecord is null)
        {
            return 0;
        }

        if (xRecord is not null && yRecord is null)
        {
            // When isNullableFirst is true, a date ranks above null, so an ascending sort puts
            // nulls first.
            return isNullableFirst ? 1 : -1;
        }

        if (xRecord is null && yRecord is not null)
        {
            return isNullableFirst ? -1 : 1;
        }

        return ((DateTime)xRecord).CompareTo(yRecord);
    }

    /// <summary>
    /// Uses the default, so nulls sort first.
    /// </summary>
    public int Compare(DateTime? x, DateTime? y)
        => CompareDateTime(x, y);
}

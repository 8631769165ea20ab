/*
 * Folds the hash codes of a sequence's items into one int whose value depends on item order.
 */
using System.Collections.Generic;

namespace TradeApp.Core.Extensions;

internal static class EnumerableExtension
{
    public static int GetEnumerableHashCode<T>(this IEnumerable<T> enumerable)
    {
        var hash = 19;

        // Null items leave the hash unchanged, so empty or all-null input returns 19. For example,
        // items hashing to 1 then 2 give 19*31+1=590, then 590*31+2=18292.
        foreach (var item in enumerable)
            if (item is not null)
                hash = (hash * 31) + item.GetHashCode();

        return hash;
    }
}

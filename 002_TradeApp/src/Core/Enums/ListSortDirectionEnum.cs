/*
 * Sort direction, with None for unsorted besides ascending and descending.
 */
namespace TradeApp.Core.Enums
{
    internal enum ListSortDirectionEnum
    {
        None,
        Ascending,
        Descending
    }
}

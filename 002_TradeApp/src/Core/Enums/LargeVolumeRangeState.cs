/*
 * Where a volume falls against its minimum, maximum and price range limits.
 */
namespace TradeApp.Core.Enums
{
    internal enum LargeVolumeRangeState
    {
        InRange,
        BelowMinimum,
        AboveMaximum,
        OutsidePriceRange
    }
}

/*
 * Grid prices are off or shown on major or minor lines, each with a Description string.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    internal enum DOMGridPriceMode
    {
        [Description("DisableGridPrice")]
        Disabled,
        [Description("GridPriceOnMajorLines")]
        OnMajorLines,
        [Description("GridPriceOnMinorLines")]
        OnMinorLines
    }
}

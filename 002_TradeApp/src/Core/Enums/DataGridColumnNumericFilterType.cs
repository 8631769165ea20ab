/*
 * Numeric comparison for a column filter; each Description holds its operator symbol.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    public enum DataGridColumnNumericFilterType
    {
        [Description("=")]
        Equal,
        [Description(">=")]
        MoreOrEqual,
        [Description("<=")]
        LessOrEqual
    }
}

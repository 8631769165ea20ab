/*
 * Date range filter choices: today or the week.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    public enum DateFilterType
    {
        [Description("Today")]
        Today,
        [Description("Week")]
        Week
    }
}

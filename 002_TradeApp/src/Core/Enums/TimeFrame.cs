/*
 * Chart timeframes from five seconds to four hours; each Description holds the short label. The
 * values are implicit, so inserting a member renumbers every member after it.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    public enum TimeFrame
    {
        [Description("5s")]
        FiveSeconds,
        [Description("15s")]
        FifteenSeconds,
        [Description("30s")]
        ThirtySeconds,
        [Description("1m")]
        Minute,
        [Description("5m")]
        FiveMinutes,
        [Description("15m")]
        FifteenMinutes,
        [Description("30m")]
        ThirtyMinutes,
        [Description("1H")]
        Hour,
        [Description("4H")]
        FourHours
    }
}

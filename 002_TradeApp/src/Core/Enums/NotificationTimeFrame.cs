/*
 * Notification intervals from five minutes to one day; each Description holds a short label such
 * as 5m or 1D.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    public enum NotificationTimeFrame
    {
        [Description("5m")]
        FiveMinutes,
        [Description("15m")]
        FifteenMinutes,
        [Description("30m")]
        ThirtyMinutes,
        [Description("1H")]
        Hour,
        [Description("4H")]
        FourHours,
        [Description("1D")]
        Day
    }
}

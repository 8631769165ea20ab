/*
 * Defines millisecond and tick lengths of chart periods, a helper that rounds a millisecond value
 * up to the next period boundary, and short localized labels for TimeFrame values. The tick fields
 * are computed once at type initialization from TimeSpan, where one tick is 100 nanoseconds.
 */
using System;
using TradeApp.Core.Enums;

namespace TradeApp.Core.Utils;

internal static class TimeFrameUtility
{
    public const long OneHundredMsInMs = 100;
    public const long OneSecondInMs = 1000;
    public const long OneMinuteInMs = 60000;
    public const long FiveMinutesInMs = 300000;
    public const long FifteenMinutesInMs = 900000;
    public const long ThirtyMinutesInMs = 1800000;
    public const long OneHourInMs = 3600000;
    public const long FourHoursInMs = 14400000;
    public const long OneDayInMs = 86400000;

    internal static readonly long TicksForFiveSeconds = TimeSpan.FromSeconds(5).Ticks;
    internal static readonly long TicksForFifteenSeconds = TimeSpan.FromSeconds(15).Ticks;
    internal static readonly long TicksForThirtySeconds = TimeSpan.FromSeconds(30).Ticks;
    internal static readonly long TicksForOneMinute = TimeSpan.FromMinutes(1).Ticks;
    internal static readonly long TicksForFiveMinutes = TimeSpan.FromMinutes(5).Ticks;
    internal static readonly long TicksForFifteenMinutes = TimeSpan.FromMinutes(15).Ticks;
    internal static readonly long TicksForThirtyMinutes = TimeSpan.FromMinutes(30).Ticks;
    internal static readonly long TicksForOneHour = TimeSpan.FromHours(1).Ticks;
    internal static readonly long TicksForFourHours = TimeSpan.FromHours(4).Ticks;
    internal static readonly long TicksForOneDay = TimeSpan.FromDays(1).Ticks;

    /// <summary>
    /// Returns the next multiple of the period that is strictly greater than the value. With a
    /// one-minute period, 125,000 gives 180,000, and a value already on a boundary, 120,000, also
    /// gives 180,000. A zero period throws DivideByZeroException.
    /// </summary>
    internal static long NextPeriodInMs(long currentValue, long periodInMs)
    {
        return currentValue + periodInMs - currentValue % periodInMs;
    }

    /// <summary>
    /// Each listed TimeFrame maps to one localizer key. Any value without a case throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static string GetShortDescription(this TimeFrame timeFrame)
    {
        return timeFrame switch
        {
            TimeFrame.FiveSeconds => ProgramCore.Localizer["TimeFrameFiveSecondsShort"],
            TimeFrame.FifteenSeconds => ProgramCore.Localizer["TimeFrameFifteenSecondsShort"],
            TimeFrame.ThirtySeconds => ProgramCore.Localizer["TimeFrameThirtySecondsShort"],
            TimeFrame.Minute => ProgramCore.Localizer["TimeFrameMinuteShort"],
            TimeFrame.FiveMinutes => ProgramCore.Localizer["TimeFrameFiveMinutesShort"],
            TimeFrame.FifteenMinutes => ProgramCore.Localizer["TimeFrameFifteenMinutesShort"],
            TimeFrame.ThirtyMinutes => ProgramCore.Localizer["TimeFrameThirtyMinutesShort"],
            TimeFrame.Hour => ProgramCore.Localizer["TimeFrameHourShort"],
            TimeFrame.FourHours => ProgramCore.Localizer["TimeFrameFourHoursShort"],
            _ => throw new ArgumentOutOfRangeException(nameof(timeFrame), timeFrame, null)
        };
    }
}

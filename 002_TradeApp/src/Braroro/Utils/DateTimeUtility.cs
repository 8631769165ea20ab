/*
 * Converts between DateTime and Unix timestamps in seconds, milliseconds, microseconds or
 * nanoseconds, always by adding ticks to or subtracting them from the Unix epoch.
 * ConvertNixDateTime guesses the unit from the size of the number and hands off to the matching
 * ConvertFrom helper. The ConvertTo helpers go the other way and pass null through. TimeFrame
 * values map to tick lengths, which drive bar rounding and label formats. Other helpers filter
 * dates to today or the current week, shift a time by a zone's hour offset, and floor Unix seconds
 * to a day or week boundary.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;

namespace Braroro.Utils;

internal static class DateTimeUtility
{
    public const long TicksPerSecond = TimeSpan.TicksPerSecond;
    public const long TicksPerMicrosecond = TimeSpan.TicksPerMicrosecond;
    /// <summary>
    /// One tick is 100 ns, so a nanosecond is 0.01 ticks, and decimal keeps 0.01 exact.
    /// </summary>
    public static readonly decimal TicksPerNanosecond = 0.01m;
    public static readonly DateTime Epoch = DateTime.UnixEpoch;

    /// <summary>
    /// Floors the value to a multiple of the frame length counted from tick 0: with five minutes,
    /// 10:07:30 becomes 10:05:00. A frame that FrameToTicks maps to 0 makes the division throw
    /// DivideByZeroException.
    /// </summary>
    public static DateTime Round(DateTime value, TimeFrame timeFrame)
    {
        var frameTickValue = FrameToTicks(timeFrame);
        return new DateTime(value.Ticks / frameTickValue * frameTickValue);
    }

    public static string FrameToFormat(TimeFrame frame)
    {
        var frameTickValue = FrameToTicks(frame);

        // TimeSpan.Seconds is the seconds component, not the total, so only the 5, 15 and 30
        // second frames take this branch. One minute has Seconds 0 and Minutes 1, and frames
        // mapped to 0 ticks fall through to "dd.MM".
        if (TimeSpan.FromTicks(frameTickValue).Seconds > 0)
            return "HH:mm:ss";

        if (TimeSpan.FromTicks(frameTickValue).Minutes > 0)
            return "HH:mm";

        if (TimeSpan.FromTicks(frameTickValue).Hours > 0)
            return "HH:mm";

        return "dd.MM";
    }

    public static long FrameToTicks(TimeFrame frame)
    {
        return frame switch
        {
            TimeFrame.FiveSeconds => TimeFrameUtility.TicksForFiveSeconds,
            TimeFrame.FifteenSeconds => TimeFrameUtility.TicksForFifteenSeconds,
            TimeFrame.ThirtySeconds => TimeFrameUtility.TicksForThirtySeconds,
            TimeFrame.Minute => TimeFrameUtility.TicksForOneMinute,
            TimeFrame.FiveMinutes => TimeFrameUtility.TicksForFiveMinutes,
            TimeFrame.FifteenMinutes => TimeFrameUtility.TicksForFifteenMinutes,
            TimeFrame.ThirtyMinutes => TimeFrameUtility.TicksForThirtyMinutes,
            TimeFrame.Hour => TimeFrameUtility.TicksForOneHour,
            TimeFrame.FourHours => TimeFrameUtility.TicksForFourHours,
            _ => 0L
        };
    }

    /// <summary>
    /// The enum's numeric value is added as whole hours, so a member with value 3 turns 12:00 into
    /// 15:00.
    /// </summary>
    public static DateTime ConvertToUTCTimeZone(this DateTime dateTime, TimeZoneType timeZone)
    {
        int intValue = (int)timeZone;
        return dateTime.AddHours(intValue);
    }

    public static bool IsFiltered(DateFilterType filterType, DateTime eventDate)
    {
        var eventDateTicks = eventDate.Date.Ticks;
        var nowDateTicks = DateTime.UtcNow.Date;
        switch (filterType)
        {
            case DateFilterType.Today:
                var todayTicks = nowDateTicks.Ticks;
                return eventDateTicks >= todayTicks;

            case DateFilterType.Week:
                // Makes the week start on Monday. DayOfWeek is 0 for Sunday, so Sunday maps to 6
                // and goes back six days, while Wednesday (3) maps to 2 and goes back to Monday.
                var dayOfWeek = (int)nowDateTicks.DayOfWeek - 1;
                dayOfWeek = dayOfWeek < 0 ? 6 : dayOfWeek;
                var lastWeek = nowDateTicks.AddDays(-dayOfWeek).Ticks;
                return eventDateTicks >= lastWeek;

            default:
                return false;
        }
    }

    /// <summary>
    /// The unit is guessed from magnitude: below 19999999999 is seconds, below 19999999999999
    /// milliseconds, below 19999999999999999 microseconds, and above that nanoseconds. So
    /// 1700000000 reads as seconds and 1700000000000 as milliseconds, while 0 and -1 give
    /// DateTime.MinValue.
    /// </summary>
    public static DateTime ConvertNixDateTime(this long longValue)
    {
        DateTime dateTime;
        if (longValue is >= 19999999999999 and < 19999999999999999)
        {
            dateTime = ConvertFromMicroseconds(longValue);
        }
        else if (longValue is >= 19999999999999999)
        {
            dateTime = ConvertFromNanoseconds(longValue);
        }
        else switch (longValue)
        {
            case >= 19999999999:
                dateTime = ConvertFromMilliseconds(longValue);
                break;
            case -1:
            case 0:
                dateTime = DateTime.MinValue;
                break;
            default:
                dateTime = ConvertFromSeconds(longValue);
                break;
        }

        return dateTime;
    }

    public static DateTime? ConvertNullableNixDateTime(long longValue)
    {
        return longValue is -1 or 0 ? null : ConvertNixDateTime(longValue);
    }

    /// <summary>
    /// Floors to a 604800-second week measured from start: with start 0, 1000000 becomes 604800.
    /// Division truncates toward zero, so a timestamp before start returns start itself.
    /// </summary>
    public static long GetStartOfWeekSeconds(long timestamp, long start)
    {
        timestamp -= start;
        return timestamp / 604800 * 604800 + start;
    }

    public static long GetStartOfDaySeconds(long timestamp, long start)
    {
        timestamp -= start;
        return timestamp / 86400 * 86400 + start;
    }

    /// <summary>
    /// Uses the same thresholds as the long overload but has no 0 or -1 case, so 0 is the epoch.
    /// Only the seconds branch keeps fractions; the other branches truncate the double.
    /// </summary>
    public static DateTime ConvertNixDateTime(double doubleValue)
    {
        DateTime dateTime;
        if (doubleValue < 19999999999)
        {
            dateTime = ConvertFromSeconds(doubleValue);
        }
        else if (doubleValue < 19999999999999)
        {
            dateTime = ConvertFromMilliseconds((long)doubleValue);
        }
        else if (doubleValue < 19999999999999999)
        {
            dateTime = ConvertFromMicroseconds((long)doubleValue);
        }
        else
        {
            dateTime = ConvertFromNanoseconds((long)doubleValue);
        }

        return dateTime;
    }

    /// <summary>
    /// Always returns a value, unlike the long overload, which maps 0 and -1 to null.
    /// </summary>
    public static DateTime? ConvertNullableNixDateTime(double doubleValue)
    {
        return ConvertNixDateTime(doubleValue);
    }

    public static DateTime ConvertFromSeconds(double seconds)
    {
        return Epoch.AddTicks((long)Math.Round(seconds * TicksPerSecond, MidpointRounding.ToEven));
    }

    public static DateTime ConvertFromSeconds(long seconds)
    {
        return Epoch.AddTicks(seconds * TicksPerSecond);
    }

    public static DateTime ConvertFromMilliseconds(double milliseconds)
    {
        return Epoch.AddTicks((long)Math.Round((milliseconds * TimeSpan.TicksPerMillisecond), MidpointRounding.ToEven));
    }

    public static DateTime ConvertFromMilliseconds(long milliseconds)
    {
        return Epoch.AddTicks(milliseconds * TimeSpan.TicksPerMillisecond);
    }

    public static DateTime ConvertFromMicroseconds(long microseconds)
    {
        return Epoch.AddTicks(microseconds * TicksPerMicrosecond);
    }

    public static DateTime ConvertFromNanoseconds(long nanoseconds)
    {
        // Ticks are rounded half to even: 150 ns is 1.5 ticks and becomes 2, and 250 ns is 2.5
        // ticks and also becomes 2.
        return Epoch.AddTicks((long)Math.Round((nanoseconds * TicksPerNanosecond), MidpointRounding.ToEven));
    }

    [return: NotNullIfNotNull("time")]
    public static long? ConvertToSeconds(DateTime? time)
    {
        // Rounds to the nearest whole second with ties to even, so 2.5 s gives 2.
        return time != null
            ? (long)Math.Round((time.Value - Epoch).TotalSeconds, MidpointRounding.ToEven)
            : null;
    }

    [return: NotNullIfNotNull("time")]
    public static long? ConvertToMilliseconds(DateTime? time)
    {
        return time != null
            ? (long)Math.Round((time.Value - Epoch).TotalMilliseconds, MidpointRounding.ToEven)
            : null;
    }

    [return: NotNullIfNotNull("time")]
    public static long? ConvertToMicroseconds(DateTime? time)
    {
        // Integer division drops any remainder below one microsecond, truncating toward zero.
        return time != null ? (time.Value - Epoch).Ticks / TicksPerMicrosecond : null;
    }

    [return: NotNullIfNotNull("time")]
    public static long? ConvertToNanoseconds(DateTime? time)
    {
        return time != null
            ? (long)Math.Round((time.Value - Epoch).Ticks / TicksPerNanosecond, MidpointRounding.ToEven)
            : null;
    }
}

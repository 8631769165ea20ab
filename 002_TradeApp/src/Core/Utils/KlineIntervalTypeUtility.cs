/*
 * Converts Unix-millisecond timestamps to candle slots for a KlineIntervalType. It can floor a
 * time to a slot start, shift a time by whole slots, count the slots between two times, and give a
 * text code for each interval. Fixed intervals take the enum's numeric value as a length in
 * seconds. OneMonth uses UTC calendar months instead.
 */
using System;
using Braroro.Enums;

namespace TradeApp.Core.Utils;

internal static class KlineIntervalTypeUtility
{
    internal static long FloorTime(this KlineIntervalType interval, long time)
    {
        // Months are floored on the UTC calendar, so any time in March maps to midnight UTC on
        // March 1st.
        if (interval == KlineIntervalType.OneMonth)
        {
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(time);
            return new DateTimeOffset(dt.Year, dt.Month, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        }
        
        // Integer division drops the remainder. For an interval whose value is 60, time 125000
        // floors to 120000.
        var intervalTime = (int)interval * 1000L; // milliseconds
        return time / intervalTime * intervalTime;
    }
    
    // Shift time backward or forward by number of candles, respecting month boundaries
    internal static long ShiftTime(this KlineIntervalType interval, long time, long slots)
    {
        if (interval == KlineIntervalType.OneMonth)
        {
            // The month case floors to a month start first, so shifting March 15th by 1 gives
            // April 1st. A slot count outside the int range throws OverflowException.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(interval.FloorTime(time));
            return dt.AddMonths(checked((int)slots)).ToUnixTimeMilliseconds();
        }
        
        // Fixed intervals are not floored here, so a time that is not on a slot boundary stays off
        // it after the shift.
        return time + slots * (int)interval * 1000L;
    }

    internal static long GetSlotDistance(this KlineIntervalType interval, long from, long to)
    {
        if (interval == KlineIntervalType.OneMonth)
        {
            var dtFrom = DateTimeOffset.FromUnixTimeMilliseconds(from);
            var dtTo = DateTimeOffset.FromUnixTimeMilliseconds(to);
            // Only calendar months are counted and the day is ignored, so January 31st to February
            // 1st is 1.
            return (dtTo.Year - dtFrom.Year) * 12L + dtTo.Month - dtFrom.Month;
        }
        // The quotient truncates, so a partial slot is not counted.
        return (to - from) / ((int)interval * 1000L);
    }

    /// <summary>
    /// Any value outside the listed cases throws ArgumentOutOfRangeException.
    /// </summary>
    internal static string GetLK(this KlineIntervalType timeFrame) => timeFrame switch
    {
        KlineIntervalType.OneSecond => "1s",
        KlineIntervalType.FiveSeconds => "5s",
        KlineIntervalType.TenSeconds => "10s",
        KlineIntervalType.FifteenSeconds => "15s",
        KlineIntervalType.ThirtySeconds => "30s",
        KlineIntervalType.OneMinute => "1m",
        KlineIntervalType.FiveMinutes => "5m",
        KlineIntervalType.FifteenMinutes => "15m",
        KlineIntervalType.ThirtyMinutes => "30m",
        KlineIntervalType.OneHour => "1h",
        KlineIntervalType.TwoHours => "2h",
        KlineIntervalType.FourHours => "4h",
        KlineIntervalType.OneDay => "1d",
        KlineIntervalType.OneWeek => "1w",
        KlineIntervalType.OneMonth => "1month",
        _ => throw new ArgumentOutOfRangeException(nameof(timeFrame), timeFrame, null)
    };
}

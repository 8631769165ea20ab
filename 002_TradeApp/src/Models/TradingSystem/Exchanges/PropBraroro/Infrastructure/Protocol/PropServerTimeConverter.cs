/*
 * Converts between server times in the Moscow zone and UTC, and compares Moscow calendar dates to
 * detect a trading-day change.
 */
using System;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;

internal static class PropServerTimeConverter
{
    /// <summary>
    /// Windows and other systems use different ids for the same zone, so the id is chosen by
    /// platform.
    /// </summary>
    private static readonly TimeZoneInfo MoscowTimeZone = TimeZoneInfo.FindSystemTimeZoneById(
        OperatingSystem.IsWindows() ? "Russian Standard Time" : "Europe/Moscow");

    internal static DateTime ToUtc(DateTime serverTime)
    {
        return TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(serverTime, DateTimeKind.Unspecified),
            MoscowTimeZone);
    }

    internal static bool IsNewTradingDay(long previousTime, long time)
    {
        // Only a forward move can start a new day; an equal or earlier time returns false.
        return time > previousTime && FromUnixMilliseconds(previousTime).Date != FromUnixMilliseconds(time).Date;
    }

    internal static DateTime FromUnixMilliseconds(long unixMilliseconds)
    {
        return TimeZoneInfo.ConvertTimeFromUtc(
            DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime,
            MoscowTimeZone);
    }
}

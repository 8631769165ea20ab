/*
 * Converts between the server's Moscow wall-clock time and UTC. The zone is looked up once by its
 * Windows or IANA id, so a missing zone fails at type initialization.
 */
using System;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

internal static class PropServerTimeConverter
{
    private static readonly TimeZoneInfo serverTimeZone = TimeZoneInfo.FindSystemTimeZoneById(
        OperatingSystem.IsWindows() ? "Russian Standard Time" : "Europe/Moscow");

    internal static DateTime ToUtc(DateTime serverTime)
    {
        // Forcing Unspecified stops ConvertTimeToUtc from rejecting a Local or Utc kind that does
        // not match the server zone.
        var local = DateTime.SpecifyKind(serverTime, DateTimeKind.Unspecified);
        return TimeZoneInfo.ConvertTimeToUtc(local, serverTimeZone);
    }

    /// <summary>
    /// Converts Prop Unix milliseconds to naive server time, accounting for historical DST rules.
    /// </summary>
    internal static DateTime FromUnixMilliseconds(long unixMilliseconds)
    {
        var utc = DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).UtcDateTime;
        return TimeZoneInfo.ConvertTimeFromUtc(utc, serverTimeZone);
    }
}

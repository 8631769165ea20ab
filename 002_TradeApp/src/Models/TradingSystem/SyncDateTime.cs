/*
 * Pairs a server clock reading with a local one to produce server-aligned timestamps. Both
 * timestamp methods add Diff (server minus local) to the current UTC time, then subtract a fixed
 * millisecond offset.
 */
using System.Diagnostics.CodeAnalysis;

namespace TradeApp.Models.TradingSystem;

internal readonly struct SyncDateTime
{
    /// <summary>
    /// Subtracted from every timestamp. It is not compared in Equals and not used in GetHashCode.
    /// </summary>
    private readonly int _offsetMs;

    public SyncDateTime(DateTime serverTime, DateTime localTime, int offsetMs = 0)
    {
        ServerTime = serverTime;
        LocalTime = localTime;
        _offsetMs = offsetMs;
    }

    public DateTime ServerTime { get; }
    public DateTime LocalTime { get; }
    public TimeSpan Diff => IsEmpty() ? TimeSpan.Zero : ServerTime - LocalTime;

    public override bool Equals([NotNullWhen(true)] object? obj)
    {
        if (obj is SyncDateTime other)
            return ServerTime == other.ServerTime && LocalTime == other.LocalTime;

        return false;
    }

    public override int GetHashCode() => HashCode.Combine(ServerTime, LocalTime);

    public long GetTimestamp()
    {
        var dateTime = DateTimeOffset.UtcNow;
        // Example: server 10:00:01.500 and local 10:00:00 give a Diff of 1.5 s; with an offset of
        // 100, the result is UtcNow plus 1400 ms.
        dateTime = dateTime.Add(Diff);
        return dateTime.ToUnixTimeMilliseconds() - _offsetMs;
    }

    public DateTime GetTimestampDateTime()
    {
        var dateTime = DateTimeOffset.UtcNow;
        dateTime = dateTime.Add(Diff);
        dateTime = dateTime.AddMilliseconds(-_offsetMs);
        return dateTime.UtcDateTime;
    }

    /// <summary>
    /// A default instance has ServerTime MinValue, so Diff is zero and timestamps follow local UTC.
    /// </summary>
    public bool IsEmpty() => ServerTime == DateTime.MinValue;
}

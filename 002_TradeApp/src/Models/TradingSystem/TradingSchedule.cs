using System.Runtime.CompilerServices;

namespace TradeApp.Models.TradingSystem;

/// <summary>
/// Weekly trading schedule — per-weekday <c>[Start, End)</c> session windows in UTC — used to count
/// how many candles of a given interval overlap a session.
/// </summary>
internal sealed class TradingSchedule
{
    private const long DayMs = 86_400_000L;
    private const long DaysPerWeek = 7L;

    /// <summary>
    /// Normalized sessions per <c>DayOfWeek</c> (Sunday first), as <c>[Start, End)</c> offsets in ms
    /// from the start of that weekday. Sessions are non-overlapping, sorted, within <c>[0, 24h]</c>.
    /// </summary>
    private readonly List<(long Start, long End)>[] _sessions;

    internal TradingSchedule(IEnumerable<(DayOfWeek Day, TimeSpan Start, TimeSpan End)> sessions)
    {
        // Indexed by (int)DayOfWeek, so slot 0 is Sunday.
        _sessions = new List<(long Start, long End)>[7];

        for (var i = 0; i < _sessions.Length; i++)
            _sessions[i] = [];

        foreach (var (day, start, end) in sessions)
        {
            // A session may end exactly at 24:00. A session spanning midnight must be given as two
            // entries, one on each day.
            if ((int) day is < 0 or > 6 || start < TimeSpan.Zero || end > TimeSpan.FromDays(1) || start >= end)
                throw new ArgumentException("Sessions must satisfy 00:00 <= Start < End <= 24:00 UTC.", nameof(sessions));

            _sessions[(int) day].Add(((long) start.TotalMilliseconds, (long) end.TotalMilliseconds));
            HasSessions = true;
        }

        foreach (var day in _sessions)
            Normalize(day);
    }

    /// <summary>False when the schedule carries no session.</summary>
    internal bool HasSessions { get; }

    /// <summary>
    /// Number of candles of <paramref name="interval"/> ms within the <c>[from, to)</c> range (ms since the
    /// Unix epoch) that overlap a trading session.
    /// </summary>
    internal long Count(long from, long to, long interval)
    {
        if (to <= from)
            return 0;

        // Example: 7-minute candles do not divide a day evenly, so candle edges shift from day to
        // day and each candle is probed separately.
        if (interval >= DayMs || DayMs % interval != 0)
        {
            // No clean candle grid inside a day: probe candle by candle.
            long total = 0;
            for (var p = from; p < to; p += interval)
                if (Overlaps(p, p + interval))
                    total++;
            return total;
        }

        long count = 0;
        // The fast path relies on candles being aligned to multiples of interval, which fit evenly
        // inside each day.
        var firstDay = from / DayMs;
        var lastDay = (to - 1) / DayMs;

        // Long ranges: count one week once and multiply it by the number of whole weeks.
        if (lastDay - firstDay > 2 * DaysPerWeek)
        {
            // midEnd is the start of the day after the one containing from. Every span of weekMs
            // starting there covers the same weekdays, so it holds the same number of candles.
            var midEnd = (firstDay + 1) * DayMs;
            const long weekMs = DaysPerWeek * DayMs;
            var full = (to - midEnd) / weekMs;
            return Count(from, midEnd, interval)
                   + (full * Count(midEnd, midEnd + weekMs, interval))
                   + Count(midEnd + (full * weekMs), to, interval);
        }

        // Consecutive sessions can share a candle (a gap shorter than one candle), so count each candle once.
        var cursor = from;
        for (var day = firstDay; day <= lastDay; day++)
        {
            var dayStart = day * DayMs;

            foreach (var (start, end) in SessionsFor(day))
            {
                // Rounds the session start down to its candle and the end up. Example: with hourly
                // candles, 09:30–16:00 covers 09:00–16:00, which is 7 candles.
                var up = Math.Max(from, (dayStart + start) / interval * interval);
                var hi = Math.Min(to, (dayStart + end + interval - 1) / interval * interval);
                // cursor is the end of the last counted candle, so a candle touched by two
                // sessions is counted once.
                up = Math.Max(up, cursor);

                if (hi <= up)
                    continue;

                count += (hi - up) / interval;
                cursor = hi;
            }
        }

        return count;
    }

    private static void Normalize(List<(long Start, long End)> sessions)
    {
        sessions.Sort((a, b) => a.Start.CompareTo(b.Start));

        var i = 0;
        while (i + 1 < sessions.Count)
        {
            // Using >= merges sessions that touch end to start, as well as ones that overlap.
            if (sessions[i].End >= sessions[i + 1].Start)
            {
                // Adjacent (gap = 0) or overlapping sessions are merged into one.
                sessions[i] = (sessions[i].Start, Math.Max(sessions[i].End, sessions[i + 1].End));
                sessions.RemoveAt(i + 1);
            }
            else
            {
                i++;
            }
        }
    }

    /// <summary>
    /// Does some session reach into the candle <c>[a, b)</c>?
    /// </summary>
    private bool Overlaps(long a, long b)
    {
        var firstDay = a / DayMs;
        var lastDay = (b - 1) / DayMs;

        for (var day = firstDay; day <= lastDay; day++)
        {
            var dayStart = day * DayMs;

            foreach (var (start, end) in SessionsFor(day))
                if (dayStart + start < b && dayStart + end > a)
                    return true;
        }

        return false;
    }

    // Day 0 of the Unix epoch is a Thursday.
    private List<(long Start, long End)> SessionsFor(long day) => _sessions[(int) ((day + 4) % 7)];
}

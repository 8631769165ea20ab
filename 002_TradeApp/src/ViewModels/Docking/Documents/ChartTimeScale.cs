/*
 * Maps candle timestamps to integer slot positions on a chart axis and back, so drawing and
 * navigation can count in slots instead of milliseconds. The constructor gives each sorted
 * timestamp a position, widening the step by the number of empty slots between neighbours unless
 * gaps are collapsed; a trading schedule, when kept, counts only in-session slots. GetPosition and
 * GetTimeAtPosition are inverses built on the positions array, extrapolating before, between and
 * after the known candles, and Shift, Distance and GetTimesBefore rest on them. GetLabelTimes and
 * SelectLabels then choose which times get axis labels.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using TradeApp.Core.Utils;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed class ChartTimeScale
{
    /// <summary>
    /// Must be sorted ascending, as every lookup binary-searches it; positions runs parallel to it
    /// and its first entry is always 0.
    /// </summary>
    private readonly long[] timestamps;
    private readonly long[] positions;
    /// <summary>
    /// The interval's enum value read as seconds and converted to milliseconds for schedule
    /// counting.
    /// </summary>
    private readonly long intervalMilliseconds;
    private readonly KlineIntervalType interval;
    private readonly TradingSchedule? schedule;
    private readonly bool continuous;
    /// <summary>
    /// Last GetTimesBefore result, returned as the same array when the same time and count are
    /// asked again.
    /// </summary>
    private long[]? cachedTimesBefore;
    private long cacheTime;

    internal ChartTimeScale(long[] times, KlineIntervalType interval, TradingSchedule? schedule, bool allGaps)
    {
        timestamps = times;
        this.interval = interval;
        intervalMilliseconds = (int)interval * 1000L;
        // The schedule is dropped when gaps are collapsed, for monthly bars, or when it has no
        // sessions, so CountDistance falls back to plain calendar slots.
        this.schedule = !allGaps && interval != KlineIntervalType.OneMonth && schedule?.HasSessions == true ? schedule : null;
        continuous = allGaps;
        positions = new long[times.Length];
        for (int a = 1; a < times.Length; a++)
        {
            // Empty slots from the slot after the previous candle up to this one; e.g. with no
            // schedule, candles at 10:00 and 10:03 on a 1-minute interval give 2 gaps, so the
            // position rises by 3.
            long gaps = continuous ? 0 : CountDistance(KlineIntervalTypeUtility.ShiftTime(this.interval, times[a - 1], 1), times[a]);
            positions[a] = positions[a - 1] + 1 + gaps;
        }
    }

    internal static List<int> SelectLabels(List<long> times, int[] keys, int left, int right, double distance, long step, long offset)
    {
        List<int> indexes = new(times.Count);
        for (int a = 0; a < times.Count; a++)
        {
            if (keys[a] >= left && keys[a] <= right)
            {
                indexes.Add(a);
            }
        }
        // Highest date priority first, then later times, so rounder dates claim space before finer
        // ones.
        indexes.Sort((x, y) =>
        {
            int priority = DateCaretPriority(times[y], step, offset).CompareTo(DateCaretPriority(times[x], step, offset));
            return priority == 0 ? times[y].CompareTo(times[x]) : priority;
        });
        List<int> selected = new(indexes.Count);
        foreach (int index in indexes)
        {
            // Each index is unique, so the search misses and its complement is the insertion point
            // that keeps selected ordered by index.
            int insert = ~selected.BinarySearch(index);
            // A candidate is kept only if its key is at least distance from both neighbours in
            // that order.
            if ((insert == 0 || keys[index] - keys[selected[insert - 1]] >= distance)
                && (insert == selected.Count || keys[selected[insert]] - keys[index] >= distance))
            {
                selected.Insert(insert, index);
            }
        }
        return selected;
    }

    internal bool TryGetPreviousTime(long time, out long previousTime)
    {
        int index = Array.BinarySearch(timestamps, time);
        // Found or not, index - 1 is the last timestamp strictly below time; false means time is
        // at or before the first candle.
        index = index < 0 ? ~index : index;
        previousTime = index > 0 ? timestamps[index - 1] : 0;
        return index > 0;
    }

    internal long Distance(long from, long to)
    {
        return GetPosition(to) - GetPosition(from);
    }

    internal long Shift(long time, long slots)
    {
        return timestamps.Length == 0 || slots == 0
            ? KlineIntervalTypeUtility.ShiftTime(interval, time, slots)
            : GetTimeAtPosition(GetPosition(time) + slots);
    }

    internal long[] GetTimesBefore(long time, int count)
    {
        if (cachedTimesBefore?.Length == count && cacheTime == time)
        {
            return cachedTimesBefore;
        }
        long[] result = new long[count];
        // Results fill positions target - count through target - 1, oldest first, so time itself
        // is excluded.
        long target = GetPosition(time);
        for (int a = 0; a < count; a++)
        {
            result[a] = timestamps.Length == 0
                ? KlineIntervalTypeUtility.ShiftTime(interval, time, a - count)
                : GetTimeAtPosition(target + a - count);
        }
        cacheTime = time;
        return cachedTimesBefore = result;
    }

    internal List<long> GetLabelTimes(long time, int count, long step, long offset)
    {
        long[] times = GetTimesBefore(time, count);
        List<long> result = [];
        // Starting one slot before the first time lets the first time become a label when it opens
        // a new step bucket.
        long previous = times.Length != 0 ? Shift(times[0], -1) : 0;
        foreach (long value in times)
        {
            // A label marks where the step bucket changes; e.g. step 10, offset 0, times 8, 9, 10,
            // 11 with previous 7 yield only 10.
            if ((value + offset) / step != (previous + offset) / step)
            {
                result.Add(value);
            }
            previous = value;
        }
        return result;
    }

    internal long GetTimeAtPosition(long target)
    {
        if (timestamps.Length == 0)
        {
            return KlineIntervalTypeUtility.ShiftTime(interval, 0, target);
        }
        int index = Array.BinarySearch(positions, target);
        if (index >= 0)
        {
            return timestamps[index];
        }
        index = ~index;
        long previous = index == 0 ? timestamps[0] : timestamps[index - 1];
        long left = index == 0 ? 0 : positions[index - 1];
        // With a schedule, slot counts are not linear in time, so the time is found by search;
        // otherwise a calendar shift from the previous candle is enough.
        return schedule != null
            ? ScanTime(previous, left, target, index < timestamps.Length ? timestamps[index] : null)
            : KlineIntervalTypeUtility.ShiftTime(interval, previous, target - left);
    }

    internal long GetPosition(long time)
    {
        if (interval == KlineIntervalType.OneMonth)
        {
            // Monthly slots vary in length, so times are floored to their month before lookup.
            time = KlineIntervalTypeUtility.FloorTime(interval, time);
        }
        if (timestamps.Length == 0)
        {
            return KlineIntervalTypeUtility.GetSlotDistance(interval, 0, time);
        }
        int index = Array.BinarySearch(timestamps, time);
        if (index >= 0)
        {
            return positions[index];
        }
        index = ~index;
        if (index == 0)
        {
            return -CountDistance(time, timestamps[0]);
        }
        if (index == timestamps.Length)
        {
            return positions[^1] + 1 + CountDistance(KlineIntervalTypeUtility.ShiftTime(interval, timestamps[^1], 1), time);
        }
        long distance = 1 + CountDistance(KlineIntervalTypeUtility.ShiftTime(interval, timestamps[index - 1], 1), time);
        // Times inside a gap land on a gap slot but stay below the next candle's position; e.g.
        // previous at 5, next at 8, two slots past the previous gives 5 + min(2, 2) = 7. With gaps
        // collapsed they snap to the previous candle.
        return positions[index - 1] + (continuous ? 0 : Math.Min(positions[index] - positions[index - 1] - 1, distance));
    }

    private static int DateCaretPriority(long time, long step, long offset)
    {
        long slot = (time + offset) / step;
        // More trailing zero bits means a rounder slot number: slot 8 gives 3, slot 12 gives 2,
        // slot 7 gives 0, and slot 0 ranks highest.
        return slot != 0 ? BitOperations.TrailingZeroCount(slot) : 64;
    }

    private long ScanTime(long time, long left, long target, long? right)
    {
        long sign = target < left ? -1 : 0;
        long high = right != null ? KlineIntervalTypeUtility.GetSlotDistance(interval, time, right.Value) : 1;
        // The lower bound doubles backwards until its position is at or below target, then the
        // upper bound doubles until it passes target; bisection leaves sign as the largest slot
        // count whose position is not above target.
        for (; Position(time, left, sign) > target; sign *= 2) { }
        for (; Position(time, left, high) <= target; high *= 2) { }
        while (high - sign > 1)
        {
            long mid = sign + (high - sign) / 2;
            if (Position(time, left, mid) <= target)
            {
                sign = mid;
            }
            else
            {
                high = mid;
            }
        }
        return KlineIntervalTypeUtility.ShiftTime(interval, time, sign);
    }

    private long Position(long time, long position, long slots)
    {
        // Mirrors GetPosition: moving forward adds one slot plus the skipped slots, moving back
        // subtracts only the skipped slots.
        long result = KlineIntervalTypeUtility.ShiftTime(interval, time, slots);
        return slots switch
        {
            < 0 => position - CountDistance(result, time),
            0 => position,
            _ => position + 1 + CountDistance(KlineIntervalTypeUtility.ShiftTime(interval, time, 1), result)
        };
    }

    private long CountDistance(long from, long to)
    {
        return to <= from ? 0 : schedule != null ? schedule.Count(from, to, intervalMilliseconds) : KlineIntervalTypeUtility.GetSlotDistance(interval, from, to);
    }
}

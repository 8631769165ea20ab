using System;
using System.Diagnostics;
using System.Threading;
using TradeApp.Core;
using TradeApp.Models.Notification;

namespace TradeApp.Controls.Render;

/// <summary>
/// Maps the compositor's native display interval onto a frame period in milliseconds.
/// </summary>
internal static class CompositorRate
{
    /// <summary>Cadences are served within this factor (native/framePeriod).</summary>
    private const double RateTolerance = 1.1;

    /// <summary>Consecutive stalls tolerated before one of this length becomes the cadence.</summary>
    private const int ConfirmStalls = 120;

    /// <summary>
    /// Starting at MinValue/2 keeps now - StableAt from overflowing and lets the first change pass
    /// the one-second gate.
    /// </summary>
    private static long StableAt = long.MinValue / 2;

    /// <summary>
    /// Default native period is one 60 Hz frame, about 16.67 ms, stored as bits so it can be read
    /// and written atomically.
    /// </summary>
    private static long PeriodBits = BitConverter.DoubleToInt64Bits(1000.0 / 60);

    private static int SlowFrames;

    /// <summary>
    /// Starts at the 10 ms ceiling of the 4-10 ms range.
    /// </summary>
    private static int CurrentFramePeriodMs = 10;

    /// <summary>Minimum frame length the vsynced loop sustains.</summary>
    internal static int FramePeriodMs => Volatile.Read(ref CompositorRate.CurrentFramePeriodMs);

    internal static double PeriodMs
        => BitConverter.Int64BitsToDouble(Volatile.Read(ref CompositorRate.PeriodBits));

    internal static void Record(long intervalTicks)
    {
        // Converts stopwatch ticks to milliseconds.
        var interval = intervalTicks * 1000.0 / Stopwatch.Frequency;
        var slow = Volatile.Read(ref CompositorRate.SlowFrames);
        var period = Estimate(
            BitConverter.Int64BitsToDouble(Volatile.Read(ref CompositorRate.PeriodBits)), interval, ref slow);
        Volatile.Write(ref CompositorRate.SlowFrames, slow);

        if (double.IsNaN(period))
        {
            return;
        }

        Volatile.Write(ref CompositorRate.PeriodBits, BitConverter.DoubleToInt64Bits(period));

        var current = Volatile.Read(ref CompositorRate.CurrentFramePeriodMs);
        var framePeriod = GetFramePeriod(period, current);

        if (framePeriod == current)
        {
            return;
        }

        // Apply at most one change per second and log each applied change once.
        var now = Stopwatch.GetTimestamp();

        // Multiplying both sides by 1000 compares elapsed ticks against one second without
        // dividing.
        if ((now - Volatile.Read(ref CompositorRate.StableAt)) * 1000L
                < 1000L * Stopwatch.Frequency)
        {
            return;
        }

        Volatile.Write(ref CompositorRate.StableAt, now);

        // Exchange returns the old value, so concurrent callers setting the same period log it
        // only once.
        if (Interlocked.Exchange(ref CompositorRate.CurrentFramePeriodMs, framePeriod) != framePeriod)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.RenderFramePeriod,
                [framePeriod, Math.Round(period, 2, MidpointRounding.AwayFromZero)]);
        }
    }

    /// <summary>
    /// The cadence a native interval reports, or NaN when the sample is unusable. A vanishing
    /// interval is a spurious wakeup; oversleep beyond a frame is scheduler noise, except when it
    /// repeats for a run of frames - that is a lower display cadence taking effect.
    /// </summary>
    internal static double Estimate(double period, double interval, ref int slowFrames)
    {
        // Below 2 ms the tick is treated as spurious and leaves the estimate unchanged.
        if (interval < 2)
        {
            return double.NaN;
        }

        // 1.5 times the period tolerates jitter; 120 straight longer intervals adopt the new
        // interval outright, e.g. 33 ms after 120 stalls at 60 Hz.
        if (interval > period * 1.5)
        {
            if (++slowFrames < ConfirmStalls)
            {
                return double.NaN;
            }

            slowFrames = 0;

            return interval;
        }

        slowFrames = 0;

        // Exponential smoothing with weight 1/32: period 16.67 and interval 17.67 give about
        // 16.70.
        return period + (interval - period) * 0.03125;
    }

    /// <summary>
    /// The frame period a native cadence can serve, derived with <see cref="RateTolerance"/> and
    /// clamped to 4-10 ms.
    /// </summary>
    internal static int GetFramePeriod(double period, int current)
    {
        /*
         * The estimate wobbles within a millisecond, so a value close to the current step keeps
         * it instead of flapping around the boundary.
         */
        var exact = period / RateTolerance;

        // Hysteresis: with current 10, exact in [9.5, 11.5) keeps 10.
        if (exact >= current - 0.5 && exact < current + 1 + 0.5)
        {
            return current;
        }

        // Truncates, so 16.67/1.1 = 15.15 becomes 15 and is then clamped to 10.
        return Math.Clamp((int)exact, 4, 10);
    }
}

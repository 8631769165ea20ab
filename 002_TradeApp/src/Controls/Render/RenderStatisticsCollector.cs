/*
 * Accumulates render-thread counters and per-stage timing histograms under one lock, then turns
 * them into per-second rates and percentiles once at least one second has passed. Callers report
 * events through the recording methods, and each of these returns at once when the collector is
 * disabled. The one exception is compositor time: it still goes into a lock-free total, which
 * TakeCompositorTicks drains. TryComplete is the only reader of the windowed data. It snapshots
 * every stage's TimingCollector, resets them and all counters, and restarts the window at the
 * timestamp and allocation total it was given. Timestamps must be Stopwatch ticks, since window
 * length is measured against Stopwatch.Frequency.
 */
using System;
using System.Diagnostics;
using System.Threading;
using TradeApp.Controls.Render.Commands;

namespace TradeApp.Controls.Render
{
    /// <summary>
    /// Collects render statistics.
    /// </summary>
    internal sealed class RenderStatisticsCollector
    {
        /// <summary>
        /// Collects operation timings.
        /// </summary>
        private sealed class TimingCollector
        {
            // 192 histogram buckets have 8 buckets per power of two. The
            // supported range is 10 us through roughly 168 s.
            private static readonly long[] HistogramUpperBoundTicks = HistogramUpperBounds();

            /// <summary>
            /// Holds one count per bucket, matching the bounds table. Bucket i holds samples above
            /// bound i-1 and at most bound i. Bucket 0 also holds zero, and the last bucket also
            /// takes every sample beyond the final bound.
            /// </summary>
            private readonly int[] _histogram = new int[HistogramUpperBoundTicks.Length];

            /// <summary>
            /// The count, tick sum and maximum feed the mean and max in Complete. The maximum also
            /// caps percentile results.
            /// </summary>
            private int _count;
            private long _totalTicks;
            private long _maxTicks;

            /// <summary>
            /// Records the specified elapsed ticks.
            /// </summary>
            /// <param name="ticks"></param>
            internal void Add(long ticks)
            {
                // Negative elapsed values are counted as zero, so they land in bucket 0 and cannot
                // lower the tick sum.
                ticks = Math.Max(0L, ticks);
                var bucket = Array.BinarySearch(HistogramUpperBoundTicks, ticks);

                // An exact hit on a bound returns that index. Otherwise the complement is the
                // first bound larger than ticks, or the array length when ticks exceed every
                // bound. Example with Frequency 10,000,000: the bounds near 150 are 142 (index 4)
                // and 155 (index 5), so 150 ticks lands in bucket 5.
                if (bucket < 0)
                {
                    bucket = ~bucket;
                }

                // Clamps the past-the-end index from an overflowing sample into the last bucket.
                _histogram[Math.Min(bucket, _histogram.Length - 1)]++;
                _count++;
                _totalTicks += ticks;
                _maxTicks = Math.Max(_maxTicks, ticks);
            }

            /// <summary>
            /// Completes and returns the rolling render statistics.
            /// </summary>
            internal RenderTimingStatistics Complete()
            {
                // Converts ticks to milliseconds. With Frequency 10,000,000, a total of 25,000,000
                // ticks gives 2,500 ms.
                var totalMs = 1000d * _totalTicks / Stopwatch.Frequency;

                // An empty interval yields a mean of zero rather than dividing by zero, and
                // Percentile also returns zero for it.
                return new RenderTimingStatistics(
                    _count,
                    totalMs,
                    _count == 0 ? 0 : totalMs / _count,
                    Percentile(50),
                    Percentile(95),
                    Percentile(99),
                    1000d * _maxTicks / Stopwatch.Frequency);
            }

            /// <summary>
            /// Starts a new statistics interval.
            /// </summary>
            internal void Reset()
            {
                // Only per-interval state is cleared; the static bounds table is shared by all
                // collectors and never changes.
                Array.Clear(_histogram);
                _count = 0;
                _totalTicks = _maxTicks = 0;
            }

            /// <summary>
            /// Each bound is the 10 us base (Frequency / 100000 ticks) times 2^(index/8), rounded
            /// up to whole ticks. At Frequency 10,000,000, index 0 is 100, index 1 is ceil(109.05)
            /// = 110, and index 8 is 200 (20 us). The result is non-decreasing, as BinarySearch
            /// needs.
            /// </summary>
            private static long[] HistogramUpperBounds()
            {
                const int bucketsPerOctave = 8;
                var bounds = new long[192];

                for (var index = 0; index < bounds.Length; index++)
                {
                    bounds[index] = (long)Math.Ceiling(
                        Stopwatch.Frequency / 100000d *
                        Math.Pow(2d, index / (double)bucketsPerOctave));
                }

                return bounds;
            }

            private double Percentile(int percentile)
            {
                if (_count == 0)
                {
                    return 0;
                }

                // Computes ceil(count * p / 100) in integer arithmetic, using long so the product
                // cannot overflow int. For 10 samples, p50 gives 5 and p95 gives (950 + 99) / 100
                // = 10, so p95 of ten samples is the largest one. For 200 samples, p99 gives 198.
                var target = ((long)_count * percentile + 99) / 100;
                var cumulative = 0;

                for (var index = 0; index < _histogram.Length; index++)
                {
                    cumulative += _histogram[index];

                    // Walks buckets in ascending order until the running count first reaches the
                    // target rank.
                    if (cumulative < target)
                    {
                        continue;
                    }

                    // Reports the bucket's upper bound, not the exact sample. The result is
                    // therefore at most one bucket step (a factor of about 1.09) above the true
                    // value, and it is capped at the observed maximum. The last bucket uses the
                    // maximum outright, because its samples may lie past its bound.
                    var upperBound = index == _histogram.Length - 1
                        ? _maxTicks
                        : Math.Min(_maxTicks, HistogramUpperBoundTicks[index]);

                    return 1000d * upperBound / Stopwatch.Frequency;
                }

                // When samples exist and percentile is at most 100, the running count reaches
                // _count, which is at least the target, so the loop returns before this line.
                return 0;
            }
        }

        /// <summary>
        /// Guards every counter and timing collector below. _compositorTicks is the exception,
        /// since it is updated only through Interlocked.
        /// </summary>
        private readonly Lock _lock = new();
        private readonly bool _enabled;

        /// <summary>
        /// Holds one TimingCollector per RenderTimingStage value, indexed by casting the stage to
        /// int. The stage values must therefore run from zero upward without gaps.
        /// </summary>
        private readonly TimingCollector[] _operations;

        /// <summary>
        /// Marks the start of the current window. TryComplete measures elapsed time and allocation
        /// growth from these two values.
        /// </summary>
        private long _startTimestampTicks;
        private long _startAllocatedBytes;

        private int _iterations;
        private int _builds;
        private int _pendingFrameSkips;
        private int _frameRateSkips;
        private int _publications;
        private int _copySuccesses;
        private int _copyFailures;
        private int _reusedFrames;
        private int _requestWakes;
        private int _timerWakes;
        private int _safetyWakes;
        private int _minIntervalDelays;
        private int _frameRateLimitDelays;
        private int _drawingDelays;
        private int _compositorWakes;
        /// <summary>
        /// Lives outside the window: TryComplete never resets it, and only TakeCompositorTicks
        /// drains it.
        /// </summary>
        private long _compositorTicks;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        internal RenderStatisticsCollector(long timestamp, long allocatedBytes, bool enabled = true)
        {
            _operations = CreateOperations();
            _startTimestampTicks = timestamp;
            _startAllocatedBytes = allocatedBytes;
            _enabled = enabled;
        }

        /// <summary>
        /// Records the specified elapsed ticks.
        /// </summary>
        /// <param name="stage"></param>
        /// <param name="elapsedTicks"></param>
        internal void Record(RenderTimingStage stage, long elapsedTicks)
        {
            // Compositor ticks are accumulated without the statistics lock,
            // even when statistics are disabled.
            if (stage == RenderTimingStage.Compositor)
            {
                // Uses Interlocked so compositor work can be added without the lock. When
                // statistics are enabled, the same sample also goes into the Compositor histogram
                // below.
                Interlocked.Add(ref _compositorTicks, elapsedTicks);
            }

            if (!_enabled)
            {
                return;
            }

            using var scope = _lock.EnterScope();
            // Adding to a collector is not thread-safe on its own, so this and every other
            // collector update happen under _lock.
            _operations[(int)stage].Add(elapsedTicks);
        }

        /// <summary>
        /// Consumes the compositor accumulated work time, returning the total
        /// and resetting the counter for the next sample window.
        /// </summary>
        internal long TakeCompositorTicks() => Interlocked.Exchange(ref _compositorTicks, 0);

        /// <summary>
        /// Records the specified elapsed ticks.
        /// </summary>
        /// <param name="elapsedTicks"></param>
        internal void Iteration(long elapsedTicks)
        {
            if (!_enabled)
            {
                return;
            }

            using var scope = _lock.EnterScope();
            _iterations++;
            // The counter drives iterations per second. The timing total drives the busy
            // percentage computed in TryComplete.
            _operations[(int)RenderTimingStage.Iteration].Add(elapsedTicks);
        }

        /// <summary>
        /// Records the count of builds.
        /// </summary>
        internal void Built()
        {
            if (!_enabled)
            {
                return;
            }

            using var scope = _lock.EnterScope();
            _builds++;
        }

        /// <summary>
        /// Records that the specified skipped.
        /// </summary>
        /// <param name="pendingFrame"></param>
        internal void Skipped(bool pendingFrame)
        {
            if (!_enabled)
            {
                return;
            }

            using var scope = _lock.EnterScope();

            // Both kinds of skip are summed into the combined skip rate and are also reported
            // separately.
            if (pendingFrame)
            {
                _pendingFrameSkips++;
            }
            else
            {
                _frameRateSkips++;
            }
        }

        /// <summary>
        /// Records that the specified published.
        /// </summary>
        internal void Published()
        {
            if (!_enabled)
            {
                return;
            }

            using var scope = _lock.EnterScope();
            _publications++;
        }

        /// <summary>
        /// Performs the copied operation.
        /// </summary>
        /// <param name="success"></param>
        /// <param name="elapsedTicks"></param>
        /// <param name="publicationLatencyTicks"></param>
        internal void Copied(bool success, long elapsedTicks, long? publicationLatencyTicks)
        {
            if (!_enabled)
            {
                return;
            }

            using var scope = _lock.EnterScope();
            // Copy time is recorded even for failed copies. Publication-to-copy latency is
            // recorded only for successful copies that supply it.
            _operations[(int)RenderTimingStage.Copy].Add(elapsedTicks);

            if (success)
            {
                _copySuccesses++;

                if (publicationLatencyTicks.HasValue)
                {
                    _operations[(int)RenderTimingStage.PublicationToCopy]
                        .Add(publicationLatencyTicks.Value);
                }
            }
            else
            {
                _copyFailures++;
            }
        }

        /// <summary>
        /// Records the given event.
        /// </summary>
        /// <param name="reason"></param>
        internal void Woken(RenderWakeReason reason)
        {
            if (!_enabled)
            {
                return;
            }

            using var scope = _lock.EnterScope();

            switch (reason)
            {
                case RenderWakeReason.Request:
                    _requestWakes++;
                    break;
                case RenderWakeReason.Timer:
                    _timerWakes++;
                    break;
                // Any reason other than Request or Timer is counted as a safety wake.
                default:
                    _safetyWakes++;
                    break;
            }
        }

        /// <summary>
        /// Records that the specified delayed compositor.
        /// </summary>
        /// <param name="reason"></param>
        internal void CompositorDelayed(CompositorDelayReason reason)
        {
            if (!_enabled)
            {
                return;
            }

            using var scope = _lock.EnterScope();

            switch (reason)
            {
                case CompositorDelayReason.MinInterval:
                    _minIntervalDelays++;
                    break;
                case CompositorDelayReason.FrameRateLimit:
                    _frameRateLimitDelays++;
                    break;
                // Any reason other than MinInterval or FrameRateLimit is counted as a drawing
                // delay.
                default:
                    _drawingDelays++;
                    break;
            }
        }

        /// <summary>
        /// Records that the specified compositor.
        /// </summary>
        internal void CompositorWoken()
        {
            if (!_enabled)
            {
                return;
            }

            using var scope = _lock.EnterScope();
            _compositorWakes++;
        }

        /// <summary>
        /// Records that the specified reused frame.
        /// </summary>
        internal void ReusedFrame()
        {
            if (!_enabled)
            {
                return;
            }

            using var scope = _lock.EnterScope();
            _reusedFrames++;
        }

        /// <summary>
        /// Returns whether it complete is available.
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="allocatedBytes"></param>
        internal RenderThreadStatistics? TryComplete(long timestamp, long allocatedBytes)
        {
            if (!_enabled)
            {
                return null;
            }

            using var scope = _lock.EnterScope();
            var windowTicks = timestamp - _startTimestampTicks;

            // A window shorter than one second returns null and leaves all counters running, so
            // the next call covers a longer window.
            if (windowTicks < Stopwatch.Frequency)
            {
                return null;
            }

            var windowSeconds = windowTicks / (double)Stopwatch.Frequency;
            var timings = new RenderTimingStatistics[_operations.Length];

            for (var index = 0; index < _operations.Length; index++)
            {
                // Snapshots and resets each collector inside the same lock, so no sample is lost
                // or counted in two windows.
                timings[index] = _operations[index].Complete();
                _operations[index].Reset();
            }

            var pendingFrameSkipsPerSecond = _pendingFrameSkips / windowSeconds;
            var frameRateSkipsPerSecond = _frameRateSkips / windowSeconds;

            // The first argument is the iteration busy percentage: 250 ms of iteration time over a
            // 2 s window gives 100 * 250 / 2000 = 12. The integer casts truncate, so 119
            // iterations in 2 s reports 59. Allocation growth is clamped at zero and converted to
            // KB per second: 3,145,728 bytes over 2 s gives 1,536.
            var statistics =
                new RenderThreadStatistics(
                    (int)(100 * timings[(int)RenderTimingStage.Iteration].TotalMs / (windowSeconds * 1000)),
                    (int)(_iterations / windowSeconds),
                    (int)(_builds / windowSeconds),
                    (int)(pendingFrameSkipsPerSecond + frameRateSkipsPerSecond),
                    (long)(Math.Max(0L, allocatedBytes - _startAllocatedBytes) / 1024 / windowSeconds))
                {
                    // Unlike the truncated integer arguments above, these rates keep their
                    // fractions as doubles.
                    WindowSeconds = windowSeconds,
                    PendingFrameSkipsPerSecond = pendingFrameSkipsPerSecond,
                    FrameRateSkipsPerSecond = frameRateSkipsPerSecond,
                    PublicationsPerSecond = _publications / windowSeconds,
                    CopiesPerSecond = _copySuccesses / windowSeconds,
                    CopyFailuresPerSecond = _copyFailures / windowSeconds,
                    ReusedFramesPerSecond = _reusedFrames / windowSeconds,
                    RequestWakesPerSecond = _requestWakes / windowSeconds,
                    TimerWakesPerSecond = _timerWakes / windowSeconds,
                    SafetyWakesPerSecond = _safetyWakes / windowSeconds,
                    MinIntervalDelaysPerSecond = _minIntervalDelays / windowSeconds,
                    FrameRateLimitDelaysPerSecond = _frameRateLimitDelays / windowSeconds,
                    DrawingDelaysPerSecond = _drawingDelays / windowSeconds,
                    CompositorWakesPerSecond = _compositorWakes / windowSeconds,
                    Timings = timings,
                    Text = TextBlobCache.TakeStatistics(),
                    Layouts = DrawTextExtraGlyphCommand.TakeStatistics()
                };

            // The next window starts exactly where this one ended, so consecutive windows neither
            // overlap nor leave gaps.
            _startTimestampTicks = timestamp;
            _startAllocatedBytes = allocatedBytes;
            _iterations = _builds = _pendingFrameSkips = _frameRateSkips = 0;
            _publications = _copySuccesses = _copyFailures = _reusedFrames = 0;
            _requestWakes = _timerWakes = _safetyWakes = 0;
            _minIntervalDelays = _frameRateLimitDelays = _drawingDelays = _compositorWakes = 0;

            return statistics;
        }

        private static TimingCollector[] CreateOperations()
        {
            // Sizes the array by the number of RenderTimingStage values, so every stage index has
            // its own collector.
            var operations =
                new TimingCollector[Enum.GetValues<RenderTimingStage>().Length];

            for (var index = 0; index < operations.Length; index++)
            {
                operations[index] = new TimingCollector();
            }

            return operations;
        }
    }
}

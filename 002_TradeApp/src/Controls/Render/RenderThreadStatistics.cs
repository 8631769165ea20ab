/*
 * Holds one snapshot of render-thread counters, per-second rates, text and layout cache figures
 * and per-stage timings, and turns it into one-line diagnostic text. ToString gives a short
 * summary. ToDetailedString starts from that summary, then adds publication, copy, wake and
 * compositor-delay rates, both caches through AppendCache, and one segment for each timing stage.
 * All numbers use the invariant culture, so the output is the same in every locale. Cache counts
 * are converted to per-second rates with WindowSeconds.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using TradeApp.Controls.Render.Commands;

namespace TradeApp.Controls.Render;

internal sealed record RenderThreadStatistics(
    int BusyPercent,
    int IterationsPerSecond,
    int BuildsPerSecond,
    int SkippedPerSecond,
    long AllocatedKbPerSecond)
{
    internal required double WindowSeconds { get; init; }
    internal required double PendingFrameSkipsPerSecond { get; init; }
    internal required double FrameRateSkipsPerSecond { get; init; }
    internal required double PublicationsPerSecond { get; init; }
    internal required double CopiesPerSecond { get; init; }
    internal required double CopyFailuresPerSecond { get; init; }
    internal required double ReusedFramesPerSecond { get; init; }
    internal required double RequestWakesPerSecond { get; init; }
    internal required double TimerWakesPerSecond { get; init; }
    internal required double SafetyWakesPerSecond { get; init; }
    internal required double MinIntervalDelaysPerSecond { get; init; }
    internal required double FrameRateLimitDelaysPerSecond { get; init; }
    internal required double DrawingDelaysPerSecond { get; init; }
    internal required double CompositorWakesPerSecond { get; init; }
    /// <summary>
    /// Position i must hold the timing for stage (RenderTimingStage)i, because both GetTiming and
    /// ToDetailedString map stages to list positions this way.
    /// </summary>
    internal required IReadOnlyList<RenderTimingStatistics> Timings { get; init; } = [];
    internal required TextCacheStatistics Text { get; init; }
    internal required TextCacheStatistics Layouts { get; init; }

    public override string ToString()
    {
        IFormatProvider culture = CultureInfo.InvariantCulture;
        // The skip field shows the total skips, followed in parentheses by the pending-frame and
        // frame-rate skip rates. The wake field shows request, timer and safety rates with no
        // decimals. The ev field turns the text cache eviction count into a rate.
        return string.Create(culture, $"RT busy {BusyPercent}% it {IterationsPerSecond} bld {BuildsPerSecond} skip {SkippedPerSecond}({PendingFrameSkipsPerSecond:F1}/{FrameRateSkipsPerSecond:F1}) wake {RequestWakesPerSecond:F0}/{TimerWakesPerSecond:F0}/{SafetyWakesPerSecond:F0} alloc {AllocatedKbPerSecond}KB txt {Text.HitPercent:F1}% ev {Rate(Text.Evictions):F0}");
    }

    internal RenderTimingStatistics GetTiming(RenderTimingStage stage)
    {
        int index = (int)stage;
        // Casting to uint turns a negative index into a very large value, so one comparison
        // rejects both negative and too-large indices. For example, -1 becomes 4294967295 and
        // fails the check. Any stage with no entry returns an all-zero struct rather than
        // throwing.
        return (uint)index < (uint)Timings.Count ? Timings[index] : default;
    }

    internal string ToDetailedString()
    {
        // The detailed text begins with the short summary, so the request, timer and safety wake
        // rates appear twice, once with no decimals and once with two.
        StringBuilder builder = new(ToString());
        builder.Append(CultureInfo.InvariantCulture,
            $" pub {PublicationsPerSecond:F2}/s copy {CopiesPerSecond:F2}/s fail {CopyFailuresPerSecond:F2}/s reuse {ReusedFramesPerSecond:F2}/s wake request {RequestWakesPerSecond:F2}/s timer {TimerWakesPerSecond:F2}/s safety {SafetyWakesPerSecond:F2}/s window {WindowSeconds:F3}s");
        builder.Append(CultureInfo.InvariantCulture,
            $" compositor delay interval {MinIntervalDelaysPerSecond:F2}/s limit {FrameRateLimitDelaysPerSecond:F2}/s drawing {DrawingDelaysPerSecond:F2}/s wake {CompositorWakesPerSecond:F2}/s");
        AppendCache(builder, "text", Text);
        AppendCache(builder, "layouts", Layouts);

        for (int i = 0; i < Timings.Count; i++)
        {
            RenderTimingStatistics timing = Timings[i];
            // The label is the enum name for i, or just the number when i has no named stage.
            builder.Append(CultureInfo.InvariantCulture,
                $" | {(RenderTimingStage)i}: n {timing.Samples} total {timing.TotalMs:F3}ms avg {timing.AverageMs:F3}ms p50 {timing.P50Ms:F3}ms p95 {timing.P95Ms:F3}ms p99 {timing.P99Ms:F3}ms max {timing.MaxMs:F3}ms");
        }

        return builder.ToString();
    }

    /// <summary>
    /// A zero or negative window gives 0 instead of an infinite or undefined rate. For example, 30
    /// evictions over a 1.5 s window give 20/s.
    /// </summary>
    private double Rate(long count) => WindowSeconds > 0d ? count / WindowSeconds : 0d;

    private void AppendCache(StringBuilder builder, string name, TextCacheStatistics cache)
    {
        // Misses, evictions and uncached entries are counts converted to per-second rates. Hit
        // percent, eviction time and entry count are printed as given, and the byte total is shown
        // divided by 1024.
        builder.Append(CultureInfo.InvariantCulture, $" {name} hit {cache.HitPercent:F2}% miss {Rate(cache.Misses):F2}/s evict {Rate(cache.Evictions):F2}/s {cache.EvictionMs:F3}ms long {Rate(cache.Uncached):F2}/s n {cache.Count} {cache.Bytes / 1024}KB");
    }
}

/// <summary>
/// Lightweight timing summary exposed by the render pipeline.
/// </summary>
/// <param name="Samples">The number of measured samples.</param>
/// <param name="TotalMs">The summed execution time in milliseconds.</param>
/// <param name="AverageMs">The average execution time in milliseconds.</param>
/// <param name="P50Ms">The median execution time in milliseconds.</param>
/// <param name="P95Ms">The 95th percentile execution time in milliseconds.</param>
/// <param name="P99Ms">The 99th percentile execution time in milliseconds.</param>
/// <param name="MaxMs">The maximum execution time in milliseconds.</param>
[StructLayout(LayoutKind.Auto)]
internal readonly record struct RenderTimingStatistics(
    int Samples,
    double TotalMs,
    double AverageMs,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double MaxMs);

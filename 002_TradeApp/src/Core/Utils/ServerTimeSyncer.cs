/*
 * Estimates the offset between the local and server clocks from samples of round-trip time and raw
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TradeApp.Core.Utils;

internal sealed class ServerTimeSyncer
{
    private const int WindowSize = 9;
    private const long JumpThresholdMs = 100;
    private const long MaxStep = 5;

    private readonly Queue<(long Rtt, long RawOffset)> _samples = new();
    public bool IsSynced { get; private set; }
    public long OffsetMs { get; private set; }
    
    public void AddSample(long rtt, long rawOffset)
    {
        if (rtt < 0) return;
        
        _samples.Enqueue((rtt, rawOffset));
        if (_samples.Count > WindowSize) _samples.Dequeue();

        // Of the last 9 samples, the half with the lowest round trip (at least one sample) is
        // kept, and the median of their offsets is taken.
        var best = _samples.OrderBy(s => s.Rtt).Take(Math.Max(1, _samples.Count / 2)).Select(s => s.RawOffset)
            .OrderBy(x => x).ToArray();
        
        var median = best[best.Length / 2];
        
        if (!IsSynced)
        {
            OffsetMs = median;
            IsSynced = true;
            return;
        }

        var diff = median - OffsetMs;
        // After the first sample, a change over 100 ms is applied at once. Smaller changes move at
        // most 5 ms per sample, so an offset of 1000 with a median of 1020 becomes 1005.
        OffsetMs += Math.Abs(diff) > JumpThresholdMs ? diff : Math.Clamp(diff, -MaxStep, MaxStep);
    }
}

/*
 * Smooths latency samples with a running median over the last 15 values, kept in a ring buffer.
 */
using System;

namespace TradeApp.Core.Utils;

internal sealed class PingWindow
{
    private const int WindowSize = 15;

    private readonly long[] _ringBuffer = new long[WindowSize];
    private readonly long[] _sorted = new long[WindowSize];
    private int _count;
    private int _ptr;

    public long Median { get; private set; }
    
    public long Add(long ms)
    {
        _ringBuffer[_ptr] = ms;
        _ptr = (_ptr + 1) % WindowSize;
        if (_count < WindowSize) _count++;

        Array.Copy(_ringBuffer, _sorted, _count);
        Array.Sort(_sorted, 0, _count);

        // Before the window fills, an even count takes the upper middle value: samples 10 and 30
        // give 30.
        Median = _sorted[_count / 2];
        return Median;
    }
}

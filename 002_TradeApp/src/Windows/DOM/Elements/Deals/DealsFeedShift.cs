/*
 * Keeps a decaying horizontal offset for the deals feed. Each Add stacks width onto what remains,
 * capped at maxWidth, and Get eases it to zero over the stored duration with a quadratic fall-off.
 * Times are Stopwatch ticks supplied by the caller, and Reset clears everything. While the static
 * IsEnabled is off, Add leaves no offset.
 */
namespace TradeApp.Windows.DOM.Elements.Deals;

using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

internal sealed class DealsFeedShift
{
    internal const int DurationMs = 150;

    private float _width = 0f;
    private long _startedTicks = 0L;
    private long _durationTicks = 0L;
    private bool _hasStartedTicks = false;

    internal static bool IsEnabled { get; set; }
    internal bool IsActive => _width > 0f;

    internal void Add(float width, float maxWidth, long nowTicks)
    {
        if (width <= 0f) return;

        // 150 ms expressed in Stopwatch ticks; with a 10,000,000 Hz frequency this is 1,500,000.
        long durationTicks = DurationMs * Stopwatch.Frequency / 1000;
        float previousWidth = Get(nowTicks);
        float widthSum = Math.Min(previousWidth + width, maxWidth);
        // After the first Add, the duration becomes the time since the previous Add, capped at 150
        // ms, so rapid additions decay faster. A zero gap yields no offset.
        _durationTicks = _hasStartedTicks ?
            Math.Clamp(nowTicks - _startedTicks, 0L, durationTicks) : durationTicks;
        _startedTicks = nowTicks;
        _hasStartedTicks = true;
        _width = IsEnabled && _durationTicks > 0L ? Math.Max(0f, widthSum) : 0f;
    }

    internal float Get(long nowTicks)
    {
        if (_width <= 0f) return 0f;

        // There is no division by zero here, because a positive width is only kept when
        // _durationTicks is above zero.
        double progress = (double)(nowTicks - _startedTicks) / _durationTicks;
        if (progress >= 1d)
        {
            _width = 0f;
            return 0f;
        }

        double remaining = 1d - Math.Max(0d, progress);
        // The remaining share is squared: at progress 0.5, a width of 40 gives 40 * 0.25 = 10.
        return (float)(_width * remaining * remaining);
    }

    internal void Reset()
    {
        _width = 0f;
        _hasStartedTicks = false;
    }
}

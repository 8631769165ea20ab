/*
 * Estimates frames per second as the mean of the last 30 intervals between Update calls, timed by
 * a Stopwatch started in the constructor.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace TradeApp.Controls.Render;

internal sealed class SmoothedFpsCounter
{
    private readonly Queue<double> _frameTimes;
    private readonly Stopwatch _stopwatch;
    private double _lastTime;
    private double _totalTime;

    public SmoothedFpsCounter()
    {
        _frameTimes = [];
        _stopwatch = new();
        _stopwatch.Start();
        _lastTime = _stopwatch.Elapsed.TotalMilliseconds;
    }

    public void Update()
    {
        var currentTime = _stopwatch.Elapsed.TotalMilliseconds;
        var frameTime = (currentTime - _lastTime) / 1000;

        _lastTime = currentTime;
        _totalTime += frameTime;

        _frameTimes.Enqueue(frameTime);
        // Keeps a 30-entry window, subtracting each dropped interval from the running total. For
        // example, 30 frames of 16 ms total 0.48 s and give 62 fps after truncation.
        if (_frameTimes.Count > 30)
        {
            _totalTime -= _frameTimes.Dequeue();
        }
    }

    public int GetSmoothedFps()
    {
        var avg = _frameTimes.Count / _totalTime;
        return (int) avg;
    }
}

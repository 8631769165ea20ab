/*
 * Tracks whether a compositor frame loop is asleep. Each idle frame adds to a counter that OnWork
 * and Resume clear. After 30 idle frames, unless kept active, the loop marks itself asleep and
 * checks for work again, so that work arriving at that moment resumes it. TryBeginWake lets only
 * one wake through until EndWake.
 */
using System;
using System.Threading;

namespace TradeApp.Controls.Render;

internal sealed class CompositorSleepState
{
    internal const int IdleFramesBeforeSleep = 30;

    private int IdleFrames;
    private int Sleeping;
    private int WakePending;

    internal bool IsSleeping => Volatile.Read(ref Sleeping) == 1;

    internal void OnWork() => IdleFrames = 0;

    internal bool OnIdleFrame(bool keepActive, Func<bool> hasWork)
    {
        if (++IdleFrames < IdleFramesBeforeSleep || keepActive)
        {
            return true;
        }

        // The flag is set before hasWork runs, so a producer that misses this check still sees
        // Sleeping and wakes the loop.
        Interlocked.Exchange(ref Sleeping, 1);

        if (hasWork())
        {
            Resume();

            return true;
        }

        return false;
    }

    internal void Resume()
    {
        Volatile.Write(ref Sleeping, 0);
        IdleFrames = 0;
    }

    internal void Stop() => Volatile.Write(ref Sleeping, 0);

    internal bool TryBeginWake()
    {
        // Full fence so the wake decision observes the latest render-state writes.
        Interlocked.MemoryBarrier();

        // The exchange lets just one caller start a wake while one is pending.
        return Volatile.Read(ref Sleeping) == 1
               && Interlocked.Exchange(ref WakePending, 1) == 0;
    }

    internal void EndWake() => Volatile.Write(ref WakePending, 0);
}

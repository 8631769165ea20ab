namespace TradeApp.Controls.Render;

/// <summary>
/// Picks which object of the busiest render thread to move to the idlest one.
/// </summary>
internal static class RenderLoadBalancer
{
    /// <summary>
    /// Returns the index of the movable object whose move leaves the two threads' costs closest,
    /// or -1 when no move narrows their gap by more than the threshold.
    /// </summary>
    internal static int SelectObjectToMove(long[] times, bool[] movable, long busiestTotal, long idlestTotal, long threshold)
    {
        long gap = busiestTotal - idlestTotal;
        long bestGap = gap;
        int best = -1;
        for (int i = 0; i < times.Length; ++i)
        {
            if (!movable[i] || times[i] <= 0)
                continue;
            long newGap = Math.Abs(gap - 2 * times[i]);
            if (newGap < bestGap)
            {
                bestGap = newGap;
                best = i;
            }
        }

        return best >= 0 && gap - bestGap > threshold ? best : -1;
    }
}

using TradeApp.Controls.Render;

namespace TradeApp.Tests.Controls;

/// <summary>
/// The render pool moves one object from its busiest thread to its idlest: the one whose move
/// leaves the two closest, never one that cannot move, and none when the gain is within the threshold.
/// </summary>
public class RenderLoadBalancerTests
{
    [Fact]
    public void MovesTheMovableObjectThatBestEvensTheThreads()
    {
        // Busiest 100, idlest 20: moving 40 leaves 60/60; 80 is not movable.
        long[] times = [10, 40, 80, 0];
        bool[] movable = [true, true, false, true];

        Assert.Equal(1, RenderLoadBalancer.SelectObjectToMove(times, movable, 100, 20, 5));
    }

    [Fact]
    public void NothingMovesWhenTheGainIsWithinTheThreshold()
    {
        // Moving 10 narrows a gap of 12 to 8: a gain of 4, under the threshold of 5.
        Assert.Equal(-1, RenderLoadBalancer.SelectObjectToMove([10], [true], 22, 10, 5));
    }
}

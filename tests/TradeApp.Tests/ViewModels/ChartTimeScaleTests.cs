using Braroro.Enums;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// The own chart's time axis (job 8): where candles stand when the exchange skipped a candle.
/// </summary>
public sealed class ChartTimeScaleTests
{
    private const long Minute = 60_000;

    [Fact]
    public void AMissingCandleKeepsItsSlotUnlessGapsAreCollapsed()
    {
        // The candle at 2 minutes is missing.
        long[] times = [0, Minute, 3 * Minute];

        var withGaps = new ChartTimeScale(times, KlineIntervalType.OneMinute, null, allGaps: false);
        // With gaps kept, the slot is the time in minutes: 3 min is slot 3, and empty slot 2 still
        // maps to 2 min.
        Assert.Equal(3, withGaps.GetPosition(3 * Minute));
        Assert.Equal(2 * Minute, withGaps.GetTimeAtPosition(2));
        Assert.Equal(3 * Minute, withGaps.Shift(Minute, 2));

        var collapsed = new ChartTimeScale(times, KlineIntervalType.OneMinute, null, allGaps: true);
        // With gaps collapsed, 3 min follows 1 min directly at slot 2, and one step from 1 min
        // lands on 3 min.
        Assert.Equal(2, collapsed.GetPosition(3 * Minute));
        Assert.Equal(3 * Minute, collapsed.Shift(Minute, 1));
    }

    [Fact]
    public void TimesOutsideTheCandlesContinueOnTheInterval()
    {
        var scale = new ChartTimeScale([Minute, 2 * Minute], KlineIntervalType.OneMinute, null, allGaps: false);

        // Times outside go on by the interval. 0 is one minute before slot 0, giving -1. 4 min is
        // two minutes after slot 1, giving 3.
        Assert.Equal(-1, scale.GetPosition(0));
        Assert.Equal(3, scale.GetPosition(4 * Minute));
    }
}

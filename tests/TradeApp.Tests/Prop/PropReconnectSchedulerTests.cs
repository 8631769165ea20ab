using TradeApp.TradingSystem.Exchanges.PropBraroro;

namespace TradeApp.Tests.Prop;

// A dropped prop link is brought back by one retry loop: a failed or throwing attempt is tried
// again after the delay until one succeeds; scheduling again while the loop runs starts no
// second loop, and a cancel stops it.
public class PropReconnectSchedulerTests
{
    [Fact]
    public async Task Schedule_RetriesUntilAnAttemptSucceeds_OneLoopAtATime()
    {
        using var scheduler = new PropBraroroReconnectScheduler(TimeSpan.FromMilliseconds(5));
        var calls = 0;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        scheduler.Schedule(_ =>
        {
            if (++calls == 2)
                throw new IOException("refused");
            if (calls < 3)
                return Task.FromResult(false);
            done.SetResult();
            return Task.FromResult(true);
        });
        var secondLoop = false;
        scheduler.Schedule(_ => { secondLoop = true; return Task.FromResult(true); });

        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(3, calls);
        Assert.False(secondLoop);
    }

    [Fact]
    public async Task Cancel_StopsTheLoopBeforeItsNextAttempt()
    {
        using var scheduler = new PropBraroroReconnectScheduler(TimeSpan.FromMilliseconds(200));
        var calls = 0;

        scheduler.Schedule(_ => Task.FromResult(++calls < 0));
        scheduler.Cancel();
        await Task.Delay(400);

        Assert.Equal(0, calls);
    }
}

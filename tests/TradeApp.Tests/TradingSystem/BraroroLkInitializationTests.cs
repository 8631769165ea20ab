using TradeApp.TradingSystem.Braroro;

namespace TradeApp.Tests.TradingSystem;

// The account service starts in order: the connection first (retried until it holds), then the
// cloud config and teams side by side; the start succeeds only when both of those do.
public class BraroroLkInitializationTests
{
    [Fact]
    public async Task RunAsync_RetriesTheConnectionThenStartsCloudAndTeams()
    {
        int connectionCalls = 0, cloudCalls = 0, teamsCalls = 0;
        var retried = new List<string>();
        var initialization = new BraroroLkInitialization(
            _ => Task.FromResult(++connectionCalls > 1),
            _ => { cloudCalls++; return Task.FromResult(true); },
            _ => { teamsCalls++; return Task.FromResult(true); },
            (service, _, _) => retried.Add(service),
            TimeSpan.FromMilliseconds(1));

        Assert.True(await initialization.RunAsync(TestContext.Current.CancellationToken));
        Assert.Equal(2, connectionCalls);
        // The retry callback names "connection" once, for its single failed attempt.
        Assert.Equal(["connection"], retried);
        Assert.Equal(1, cloudCalls);
        Assert.Equal(1, teamsCalls);
    }

    [Fact]
    public async Task RunAsync_NeverStartsCloudOrTeamsWhileTheConnectionFails()
    {
        var started = false;
        // The connection never succeeds, so RunAsync can end only through this 100 ms
        // cancellation.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        var initialization = new BraroroLkInitialization(
            _ => Task.FromResult(false),
            _ => { started = true; return Task.FromResult(true); },
            _ => { started = true; return Task.FromResult(true); },
            retryDelay: TimeSpan.FromMilliseconds(1));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => initialization.RunAsync(cancellation.Token));
        Assert.False(started);
    }

    [Fact]
    public async Task RunAsync_FailsWhenTheCloudRefusesARetry_AfterTeamsFinish()
    {
        var teamsFinished = false;
        var initialization = new BraroroLkInitialization(
            _ => Task.FromResult(true),
            _ => Task.FromResult(false),
            async _ => { await Task.Delay(20); teamsFinished = true; return true; },
            retryDelay: TimeSpan.FromMilliseconds(1),
            canRetryCloudInitialization: () => false);

        Assert.False(await initialization.RunAsync(TestContext.Current.CancellationToken));
        Assert.True(teamsFinished);
    }
}

/*
 * Runs the supplied update delegate every 30 seconds, plus debounced extra runs on request, and
 * passes failures other than shutdown cancellation to the error callback. Each Start creates a
 * session with its own cancellation source. The session's loops first wait for the previous
 * session's stop to finish. StopAsync detaches the session under the lock, then cancels and awaits
 * its loops outside it.
 */
using System.Runtime.CompilerServices;

namespace TradeApp.TradingSystem.Exchanges.Aster.Trading;

internal sealed class AsterAdlRiskPolling
{
	private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);
	private static readonly TimeSpan RequestDebounceInterval = TimeSpan.FromMilliseconds(500);
	private readonly Lock sessionLock = new();
	private readonly Func<CancellationToken, Task> update;
	private readonly Action<Exception> reportError;
	private readonly TimeProvider timeProvider;
	private PollingSession? session;
	private Task stopTask = Task.CompletedTask;

	internal AsterAdlRiskPolling(
		Func<CancellationToken, Task> update,
		Action<Exception> reportError,
		TimeProvider? timeProvider = null)
	{
		this.update = update;
		this.reportError = reportError;
		this.timeProvider = timeProvider ?? TimeProvider.System;
	}

	internal void Start()
	{
		using var scope = sessionLock.EnterScope();
		if (session is not null) return;

		// Passing the last stop task keeps this session's updates from overlapping a stopping
		// session's.
		var activeSession = new PollingSession(stopTask);
		session = activeSession;
		activeSession.Scheduler = Task.Run(() => RunScheduler(activeSession));
	}

	internal Task StopAsync()
	{
		Task stop;
		TaskCompletionSource release;
		using (sessionLock.EnterScope())
		{
			var activeSession = session;
			// With no session, callers still get the most recent shutdown to await.
			if (activeSession is null) return stopTask;

			session = null;
			// StopSessionAsync waits on this gate, so cancellation and waiting start only after
			// the lock is released; asynchronous continuations keep SetResult from running that
			// work inline.
			release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			stop = StopSessionAsync(activeSession, release.Task);
			stopTask = stop;
		}
		release.SetResult();
		return stop;
	}

	internal void RequestUpdate()
	{
		using var scope = sessionLock.EnterScope();
		var activeSession = session;
		if (activeSession is null) return;
		// The flag is set even while a loop runs, so a request during a pass causes one more pass;
		// three requests during one debounce still yield a single extra update.
		activeSession.FastRequested = true;
		if (activeSession.RefreshInProgress) return;

		activeSession.RefreshInProgress = true;
		// Chaining on the previous refresh task keeps a session's fast loops from overlapping.
		var previous = activeSession.NextRefresh;
		activeSession.NextRefresh = Task.Run(() => RunFastRefresh(activeSession, previous));
	}

	internal bool TryApply(Action apply, CancellationToken token)
	{
		using var scope = sessionLock.EnterScope();
		// Comparing tokens drops results from an update begun under a session that has since
		// stopped or been replaced.
		if (session is null || session.Source.Token != token || token.IsCancellationRequested) return false;
		apply();
		return true;
	}

	private async Task RunScheduler(PollingSession session)
	{
		await session.PreviousStop.ConfigureAwait(false);
		while (!session.Source.IsCancellationRequested)
		{
			try
			{
				await Task.Delay(RefreshInterval, timeProvider, session.Source.Token).ConfigureAwait(false);
				session.Source.Token.ThrowIfCancellationRequested();
				await update(session.Source.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (session.Source.IsCancellationRequested)
			{
				return;
			}
			catch (Exception exception)
			{
				reportError(exception);
			}
		}
	}

	private async Task RunFastRefresh(PollingSession session, Task previous)
	{
		await session.PreviousStop.ConfigureAwait(false);
		await previous.ConfigureAwait(false);
		while (!session.Source.IsCancellationRequested)
		{
			// Clearing the flag before the delay lets later requests trigger another pass;
			// resetting RefreshInProgress in the same lock lets RequestUpdate start a new loop
			// afterwards.
			lock (sessionLock)
				if (!ReferenceEquals(this.session, session) || !session.FastRequested)
				{
					session.RefreshInProgress = false;
					break;
				}
				else
					session.FastRequested = false;
			try
			{
				await Task.Delay(RequestDebounceInterval, timeProvider, session.Source.Token).ConfigureAwait(false);
				session.Source.Token.ThrowIfCancellationRequested();
				await update(session.Source.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (session.Source.IsCancellationRequested)
			{
				return;
			}
			catch (Exception exception)
			{
				reportError(exception);
			}
		}
	}

	private async Task StopSessionAsync(PollingSession session, Task release)
	{
		await release.ConfigureAwait(false);
		try
		{
			try
			{
				await session.Source.CancelAsync().ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				reportError(exception);
			}
			// Both loops must finish before the source is disposed below, since they still use its
			// token.
			await Task.WhenAll(session.Scheduler, session.NextRefresh)
				.ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (session.Source.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			reportError(exception);
		}
		finally
		{
			session.Source.Dispose();
		}
	}

	private sealed class PollingSession(Task previousStop)
	{
		internal CancellationTokenSource Source { get; } = new();
		internal Task PreviousStop { get; } = previousStop;
		internal Task Scheduler { get; set; } = Task.CompletedTask;
		internal Task NextRefresh { get; set; } = Task.CompletedTask;
		internal bool RefreshInProgress;
		internal bool FastRequested;
	}
}

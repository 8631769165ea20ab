/*
 * Debounces an action: each Execute call restarts a delay of Delay milliseconds, so only the last
 * action of a burst runs, on a thread-pool thread. Every scheduled run is chained into
 * backgroundTask, which lets PauseAndWaitAsync block new calls, cancel the pending delay and wait
 * for running work. Resume reopens the executor. Locker guards the shared fields in Execute,
 * PauseAndWaitAsync and Resume.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;

namespace TradeApp.Core.Utils
{
	internal sealed class DeferredExecutor : IDisposable
	{
		private readonly int Delay;

		private readonly Lock Locker = new();

		private CancellationTokenSource? cancellationTokenSource;

		private Task backgroundTask = Task.CompletedTask;

		private Exception? backgroundException;
		private bool isPaused;

		public DeferredExecutor(int delay)
		{
			this.Delay = delay;
		}

		public void Execute(Action action)
		{
			using var _ = this.Locker.EnterScope();

			if(this.isPaused)
				return;

			// Cancelling the previous token ends its pending delay. With Delay 500, calls at 0 ms
			// and 200 ms leave only the second action, which runs at about 700 ms; an action
			// already past its delay still finishes.
			if(this.cancellationTokenSource is not null)
			{
				this.cancellationTokenSource.Cancel();
				this.cancellationTokenSource.Dispose();
				this.cancellationTokenSource = null;
			}

			this.cancellationTokenSource = new();
			var cancellationToken = this.cancellationTokenSource.Token;

			var newBackgroundTask = DisposeBackgroundTaskAsync(Task.Run(async () =>
			{
				try
				{
					await Task.Delay(this.Delay, cancellationToken)
							  .ConfigureAwait(false);

					action();
				}
				catch(OperationCanceledException) { }
				catch(Exception ex)
				{
					using(var __ = this.Locker.EnterScope())
						this.backgroundException = ex;

					LogManager.Logging(AppNotification.UnhandledException, ex);
				}
			}, cancellationToken));

			// Chaining keeps every unfinished run inside the awaited task, and a chain that has
			// completed successfully is dropped.
			this.backgroundTask = this.backgroundTask.IsCompletedSuccessfully
				? newBackgroundTask
				: Task.WhenAll(this.backgroundTask, newBackgroundTask);
		}

		public void Dispose()
		{
			if(this.cancellationTokenSource is null)
				return;

			this.cancellationTokenSource.Cancel();
			this.cancellationTokenSource.Dispose();
			this.cancellationTokenSource = null;
		}

		internal async Task PauseAndWaitAsync()
		{
			Task backgroundTask;

			using(this.Locker.EnterScope())
			{
				this.isPaused = true;
				this.cancellationTokenSource?.Cancel();
				backgroundTask = this.backgroundTask;
			}

			// The await happens outside the lock because a failing run takes Locker to store its
			// exception.
			await backgroundTask.ConfigureAwait(false);

			using(this.Locker.EnterScope())
			{
				if(this.backgroundException is not null)
					throw new InvalidOperationException("An earlier deferred save failed.", this.backgroundException);
			}
		}

		internal void Resume()
		{
			using(this.Locker.EnterScope())
			{
				this.isPaused = false;
				this.backgroundException = null;
			}
		}

		private static async Task DisposeBackgroundTaskAsync(Task task)
		{
			try
			{
				await task.ConfigureAwait(false);
			}
			catch(OperationCanceledException) { }
		}
	}
}

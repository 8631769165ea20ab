/*
 * Waits up to five seconds for a background task, logging a timeout or any failure other than
 * cancellation instead of throwing. It disposes the task only once it has completed, since
 * Task.Dispose throws on an unfinished task.
 */
using System;
using System.Threading.Tasks;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;

namespace TradeApp.Core.Utils
{
	internal static class DisposeUtility
	{
		internal static async Task DisposeBackgroundTaskAsync(Task? backgroundTask)
		{
			const int DisposeTimeoutMs = 5000;

			if(backgroundTask is null)
				return;

			try
			{
				var completedTask = await Task.WhenAny(backgroundTask, Task.Delay(TimeSpan.FromMilliseconds(DisposeTimeoutMs)))
											  .ConfigureAwait(false);

				if(completedTask == backgroundTask)
					await backgroundTask.ConfigureAwait(false);
				else
					LogManager.Logging(AppNotification.DisposeTimeoutException, null);
			}
			catch(OperationCanceledException) { }
			catch(Exception ex)
			{
				LogManager.Logging(AppNotification.DisposeException, ex);
			}

			if(backgroundTask.IsCompleted)
				backgroundTask.Dispose();
		}
	}
}

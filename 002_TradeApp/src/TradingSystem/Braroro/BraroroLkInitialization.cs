/*
 * Brings up three services in a fixed order, retrying each until it succeeds. The connection is
 * initialized first; only if it reports success are the cloud and teams initializers started
 * together, and the overall result is true only when both of them succeed. Each step runs through
 * its own Polly retry pipeline, which treats an exception or a false result as grounds to retry.
 * An optional predicate can stop retries for one step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;

namespace TradeApp.TradingSystem.Braroro;

internal sealed class BraroroLkInitialization(
	Func<CancellationToken, Task<bool>> initializeConnection,
	Func<CancellationToken, Task<bool>> initializeCloud,
	Func<CancellationToken, Task<bool>> initializeTeams,
	Action<string, Exception?, TimeSpan>? onRetry = null,
	TimeSpan? retryDelay = null,
	Func<bool>? canRetryCloudInitialization = null)
{
	private readonly Func<CancellationToken, Task<bool>> _initializeConnection = initializeConnection;
	private readonly Func<CancellationToken, Task<bool>> _initializeCloud = initializeCloud;
	private readonly Func<CancellationToken, Task<bool>> _initializeTeams = initializeTeams;
	private readonly Action<string, Exception?, TimeSpan>? _onRetry = onRetry;
	/// <summary>
	/// With the default 2 s base, exponential backoff gives waits of about 2, 4, 8, 16 and 32 s,
	/// varied by jitter and capped at 60 s.
	/// </summary>
	private readonly TimeSpan _retryDelay = retryDelay ?? TimeSpan.FromSeconds(2);
	private readonly Func<bool>? _canRetryCloudInitialization = canRetryCloudInitialization;

	internal async Task<bool> RunAsync(CancellationToken cancellationToken)
	{
		var connectionOk = await InitializeWithRetryAsync(
			service: "connection",
			initialize: _initializeConnection,
			cancellationToken: cancellationToken).ConfigureAwait(false);

		// The connection step has no retry predicate, so a false result is retried rather than
		// returned here.
		if (!connectionOk)
		{
			return false;
		}

		// Both tasks are created before either is awaited, so cloud and teams initialize
		// concurrently.
		var cloudTask = InitializeWithRetryAsync(
			service: "cloud",
			initialize: _initializeCloud,
			cancellationToken: cancellationToken,
			canRetry: _canRetryCloudInitialization);

		var teamsTask = InitializeWithRetryAsync(
			service: "teams",
			initialize: _initializeTeams,
			cancellationToken: cancellationToken);

		var results = await Task.WhenAll(cloudTask, teamsTask).ConfigureAwait(false);
		return results[0] && results[1];
	}

	private async Task<bool> InitializeWithRetryAsync(
		string service,
		Func<CancellationToken, Task<bool>> initialize,
		CancellationToken cancellationToken,
		Func<bool>? canRetry = null)
	{
		var pipeline = new ResiliencePipelineBuilder<bool>()
			.AddRetry(new RetryStrategyOptions<bool>
			{
				ShouldHandle = new PredicateBuilder<bool>()
					.Handle<Exception>(_ => canRetry?.Invoke() != false)
					.HandleResult(result => !result && canRetry?.Invoke() != false),
				BackoffType = DelayBackoffType.Exponential,
				UseJitter = true,
				Delay = _retryDelay,
				MaxDelay = TimeSpan.FromSeconds(60),
				MaxRetryAttempts = int.MaxValue,
				OnRetry = args =>
				{
					_onRetry?.Invoke(service, args.Outcome.Exception, args.RetryDelay);
					// Returns a completed ValueTask, because the callback does no asynchronous
					// work.
					return default;
				},
			})
			.Build();

		return await pipeline.ExecuteAsync(async token =>
		{
			token.ThrowIfCancellationRequested();
			var result = await initialize(token).ConfigureAwait(false);
			// Checks again after the initializer returns, so a cancellation that arrives during
			// the call surfaces as an OperationCanceledException and its result is discarded.
			token.ThrowIfCancellationRequested();
			return result;
		}, cancellationToken).ConfigureAwait(false);
	}
}

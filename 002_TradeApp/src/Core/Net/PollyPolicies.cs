using System;
using System.Globalization;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;

namespace TradeApp.Core.Net;

/// <summary>
/// Сетевые retry-политики на Polly v8.
/// Использование:
///   await PollyPolicies.SocketConnectionPipeline.ExecuteAsync(
///       static async (state, token) => [code],
///       state);
/// </summary>
internal static class PollyPolicies
{
    /// <summary>
    /// Пайплайн для переподключения WebSocket-соединения.
    /// Retry-условия: неограниченное количество попыток с экспоненциальным backoff (2s → 60s)
    /// и jitter для предотвращения синхронизации reconnect-потоков.
    /// <see cref="OperationCanceledException"/> пропускается без retry (выход из shutdown).
    /// </summary>
    internal static readonly ResiliencePipeline<bool> SocketConnectionPipeline = new ResiliencePipelineBuilder<bool>()
        .AddRetry(new RetryStrategyOptions<bool>
        {
            ShouldHandle = new PredicateBuilder<bool>()
                .Handle<Exception>(static ex => ex is not OperationCanceledException),
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            Delay = TimeSpan.FromSeconds(2),
            MaxDelay = TimeSpan.FromSeconds(60),
            MaxRetryAttempts = int.MaxValue,
            OnRetry = static _ => ValueTask.CompletedTask
        })
        .Build();

    /// <summary>
    /// Пайплайн для переподключения WebSocket аккаунта.
    /// Retry-условия: неограниченное количество попыток с экспоненциальным backoff (1s → 30s).
    /// Retry при исключении или false.
    /// <see cref="OperationCanceledException"/> пропускается без retry.
    /// </summary>
    internal static readonly ResiliencePipeline<bool> ReInitializeAccountPipeline = new ResiliencePipelineBuilder<bool>()
        .AddRetry(new RetryStrategyOptions<bool>
        {
            ShouldHandle = new PredicateBuilder<bool>()
                .Handle<Exception>(static ex => ex is not OperationCanceledException)
                .HandleResult(static result => !result),
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            Delay = TimeSpan.FromSeconds(1),
            MaxDelay = TimeSpan.FromSeconds(30),
            MaxRetryAttempts = int.MaxValue,
            OnRetry = static _ => ValueTask.CompletedTask
        })
        .Build();

    /// <summary>
    /// Пайплайн для запросов исторических данных.
    /// Retry-условия: максимум 5 попыток (1 первичная + 4 retry) с экспоненциальным backoff (2s → 30s).
    /// Retry при false или исключении.
    /// <see cref="OperationCanceledException"/> пропускается без retry.
    /// </summary>
    internal static readonly ResiliencePipeline<bool> RequestHistoryPipeline = new ResiliencePipelineBuilder<bool>()
        .AddRetry(new RetryStrategyOptions<bool>
        {
            ShouldHandle = new PredicateBuilder<bool>()
                .Handle<Exception>(static ex => ex is not OperationCanceledException)
                .HandleResult(static result => !result),
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            Delay = TimeSpan.FromSeconds(2),
            MaxDelay = TimeSpan.FromSeconds(30),
            MaxRetryAttempts = 4,
            OnRetry = static args =>
            {
                // AttemptNumber is zero-based in Polly v8, so the first retry logs 0. The delay is
                // formatted with the invariant culture so it always uses a dot as the decimal
                // separator. The exception is null when the retry was caused by a false result
                // rather than a throw.
                LogManager.Logging(
                    AppNotification.HistoryServiceError,
                    [args.AttemptNumber, args.RetryDelay.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture)],
                    args.Outcome.Exception);
                return ValueTask.CompletedTask;
            }
        })
        .Build();

    /// <summary>
    /// Пайплайн fallback REST-чтения cloud config.
    /// Retry-условия: до 9 retry с экспоненциальным backoff (1s → 30s).
    /// Retry при false или исключении.
    /// <see cref="OperationCanceledException"/> пропускается без retry.
    /// </summary>
    internal static readonly ResiliencePipeline<bool> CloudConfigRestFallbackPipeline = new ResiliencePipelineBuilder<bool>()
        .AddRetry(new RetryStrategyOptions<bool>
        {
            ShouldHandle = new PredicateBuilder<bool>()
                .Handle<Exception>(static ex => ex is not OperationCanceledException)
                .HandleResult(static result => !result),
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            Delay = TimeSpan.FromSeconds(1),
            MaxDelay = TimeSpan.FromSeconds(30),
            MaxRetryAttempts = 9,
            OnRetry = static _ => ValueTask.CompletedTask
        })
        .Build();

    /// <summary>
    /// Short retry for cloud config reads: up to 4 retries after the first try. Without jitter the
    /// waits would be 0.3, 0.6, 1.2 and 2.4 s. Jitter varies them, and MaxDelay caps any single
    /// wait at 3 s. This pipeline is not typed, so only exceptions trigger a retry, never a
    /// returned value. Cancellation is rethrown at once.
    /// </summary>
    internal static readonly ResiliencePipeline CloudConfigReadPipeline = new ResiliencePipelineBuilder()
        .AddRetry(new RetryStrategyOptions
        {
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            Delay = TimeSpan.FromMilliseconds(300),
            MaxDelay = TimeSpan.FromSeconds(3),
            MaxRetryAttempts = 4,
            ShouldHandle = new PredicateBuilder()
                .Handle<Exception>(static ex => ex is not OperationCanceledException),
            OnRetry = static _ => ValueTask.CompletedTask
        })
        .Build();
}

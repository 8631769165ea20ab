using System.Net.Http;
using System.Net.Sockets;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Exchanges.OKX.MarketData;

/// <summary>
/// Coordinates explicit OKX REST region discovery for one exchange client instance.
/// </summary>
/// <remarks>
/// OKX access-zone routing is service-wide: if a named REST host can authenticate a request and also serves
/// the endpoint required by a capability, the client must bind its full REST surface to that same host. Public
/// probes therefore can discover the serving zone, but they are not exhaustive for every authenticated or
/// account-specific route.
/// </remarks>
internal sealed class OKXRegionProbe
{
    private static readonly TimeSpan FailureLogInterval = TimeSpan.FromMinutes(1);

    private readonly Func<OKXLocationZone, Task> _probeAsync;
    private readonly ILogger _logger;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _syncRoot = new();
    private long _suppressionStartedAt;
    private long _lastFailureLoggedAt;
    private int _suppressedFailures;

    internal OKXRegionProbe(
        Func<OKXLocationZone, Task> probeAsync,
        ILogger logger,
        TimeProvider? timeProvider = null)
    {
        _probeAsync = probeAsync;
        _logger = logger;
        // Timestamps come from the injected provider so the one-minute log interval can be driven
        // by a test clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Probes OKX REST zones in stable enum order until one confirms the required serving zone.
    /// </summary>
    /// <param name="symbolType">Symbol type that requires confirmed OKX REST zone information.</param>
    /// <param name="proxyMode">Configured proxy mode for discovery.</param>
    /// <param name="useProxy">Indicates whether proxy-aware discovery is enabled.</param>
    /// <returns>
    /// The first zone that confirms approved serving by the required zone. The result is null when no zone succeeds;
    /// proxy failures are represented inside probe attempts and must remain non-fatal for discovery.
    /// </returns>
    internal async Task<OKXLocationZone?> FindZoneAsync(
        SymbolType symbolType,
        ProxyType proxyMode,
        bool useProxy)
    {
        long discoveryStartedAt = _timeProvider.GetTimestamp();
        // Attempts are collected only from failed zones, so the selected and failed logs show
        // every miss that came before the outcome.
        List<object> probeAttempts = [];
        string proxyMode2 = useProxy ? "Proxy" : "Direct";
        // Zones are tried in the enum's stable order, so the earliest declared reachable zone
        // always wins over later ones.
        foreach (OKXLocationZone zone in EnumsNET.Enums.GetValues<OKXLocationZone>())
        {
            long startedAt = _timeProvider.GetTimestamp();
            try
            {
                await _probeAsync(zone).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                probeAttempts.Add(CreateProbeAttempt(zone,
                    _timeProvider.GetElapsedTime(startedAt).TotalMilliseconds, ex));
                // Any exception, including cancellation, only moves on to the next zone; discovery
                // itself never throws from a probe failure.
                continue;
            }

            // The selection is logged on every success, even without earlier failures, and runs
            // outside the lock.
            _logger.Logging(AppNotification.OKXRegionProbeSelected,
            [
                ExchangeType.OKX, symbolType, zone, proxyMode, proxyMode2, probeAttempts
            ], null);
            using (_syncRoot.EnterScope())
            {
                // A recovery is logged only after a failure streak, and resetting the count makes
                // the next failure log immediately again.
                if (_suppressedFailures > 0)
                {
                    _logger.Logging(AppNotification.OKXRegionProbeRecovered,
                    [
                        ExchangeType.OKX, symbolType, zone, proxyMode, proxyMode2, _suppressedFailures,
                        _timeProvider.GetElapsedTime(_suppressionStartedAt).TotalMilliseconds
                    ], null);
                    _suppressedFailures = 0;
                }
            }
            return zone;
        }

        // The lock guards the streak counters because concurrent discoveries on one instance can
        // fail or recover together.
        using (_syncRoot.EnterScope())
        {
            long now = _timeProvider.GetTimestamp();
            if (_suppressedFailures == 0)
            {
                // The streak duration is measured from the start of the first failed discovery,
                // not from when its last zone failed.
                _suppressionStartedAt = discoveryStartedAt;
            }

            _suppressedFailures++;
            // The first failure of a streak always logs; later failures log only when a minute has
            // passed since the last logged one, e.g. failures at 0s, 20s and 70s log at 0s and
            // 70s, with counts 1 and 3.
            if (_suppressedFailures == 1 ||
                _timeProvider.GetElapsedTime(_lastFailureLoggedAt, now) >= FailureLogInterval)
            {
                _lastFailureLoggedAt = now;
                _logger.Logging(AppNotification.OKXRegionProbeFailed,
                [
                    ExchangeType.OKX, symbolType, proxyMode, proxyMode2, _suppressedFailures,
                    _timeProvider.GetElapsedTime(_suppressionStartedAt, now).TotalMilliseconds,
                    probeAttempts
                ], null);
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a diagnostic object for one REST probe attempt without logging response contents.
    /// </summary>
    /// <remarks>
    /// Attempts caused by <see cref="System.Net.Http.HttpRequestException"/> keep their socket
    /// diagnostics while classifying transport and status failures as <c>TransportError</c>.
    /// </remarks>
    private static object CreateProbeAttempt(
        OKXLocationZone zone,
        double elapsedMs,
        Exception exception)
    {
        List<string> exceptionTypes = [];
        SocketError? exceptionSocketError = null;
        // The whole inner-exception chain is walked; if several socket exceptions are nested, the
        // innermost one's error code is kept.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            exceptionTypes.Add(current.GetType().FullName ?? current.GetType().Name);
            if (current is System.Net.Sockets.SocketException socketException)
            {
                exceptionSocketError = socketException.SocketErrorCode;
            }
        }

        DefaultRestException? restException = exception as DefaultRestException;
        HttpRequestException? httpException = exception as HttpRequestException;
        return new
        {
            Zone = zone,
            Endpoint = OKXConsts.GetRestUrl(zone) + "/api/v5/public/time",
            ElapsedMs = elapsedMs,
            Failure = exception switch
            {
                OperationCanceledException => "Timeout",
                DefaultRestException when exception.InnerException is null => "HttpError",
                DefaultRestException => "InvalidResponse",
                HttpRequestException => "TransportError",
                _ => "UnexpectedError"
            },
            StatusCode = restException?.StatusCode ?? (int?)httpException?.StatusCode,
            OkxCode = restException?.ApiException?.Code,
            ExceptionTypes = exceptionTypes,
            ExceptionSocketError = exceptionSocketError,
            StackTrace = exception.StackTrace
        };
    }
}

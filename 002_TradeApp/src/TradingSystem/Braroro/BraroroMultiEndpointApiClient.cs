/*
 * Sends HTTP requests to a cloud API that runs on several interchangeable hosts and moves to the
 * next host whenever one fails. SendSignedAsync builds and signs a request with a relative or full
 * URL. SendAsync copies that request once per host, trying the remembered working host first and
 * then the rest of KnownHosts. SendAttemptAsync makes a single attempt with its own timeout and
 * decides whether a response ends the search or counts as a host failure. The host that works is
 * remembered per instance for authorized clients, or in a shared static that is also saved to
 * global settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using static TradeApp.TradingSystem.TradingCore;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Braroro;

/// <summary>
/// A basic and dirty API client for working with the cloud.
/// Automatically finds the server for requests.
/// </summary>
internal sealed class BraroroMultiEndpointApiClient : IDisposable
{
    /// <summary>
    /// Error statuses that count as a real answer from a working server and are returned to the
    /// caller. Any other non-success code, and every code of 500 or above, makes SendAsync try the
    /// next host.
    /// </summary>
    internal static readonly HashSet<int> ValidStatusCodes = [400, 409, 429, 401, 403, 404];

    private static readonly List<string> KnownHosts;
    private static readonly string HostScheme = "https";

    /// <summary>
    /// Runs global settings saves from UpdateLastWorkingUri through a DeferredExecutor rather than
    /// inline.
    /// </summary>
    private static readonly DeferredExecutor ConfigStoreExecutor = new(2000);
    /// <summary>
    /// Hard cap for each request attempt.
    /// </summary>
    private static readonly TimeSpan CloudConfigApiTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Guards the compare-and-update of LastWorkingUri and its persisted domain, which every client
    /// instance shares.
    /// </summary>
    private static readonly Lock LastWorkingUriSync = new();
    private readonly CryptoAuthorizationSettings? _authorizationSettings;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// The host that worked for this authorized instance. It is used only when
    /// _authorizationSettings is set.
    /// </summary>
    private Uri? _authorizedUri;

    private static Uri? _lastWorkingUri;

    internal static Uri? LastWorkingUri
    {
        get => _lastWorkingUri;
        private set => _lastWorkingUri = value;
    }

    /// <summary>
    /// Clients without authorization settings share one static host. Authorized clients keep their
    /// own host, so they never move the shared one.
    /// </summary>
    internal Uri? WorkingUri => _authorizationSettings is null
        ? LastWorkingUri
        : _authorizedUri;

    static BraroroMultiEndpointApiClient()
    {
        // Any server type not listed gives an empty list, which leaves only a remembered
        // WorkingUri to try.
        KnownHosts = TradingCore.BraroroLK.ServerType switch
        {
            AppAuthorizationServerType.Prod =>
            [
                "api.cloudhost.example", "api2.cloudhost.example", "api3.cloudhost.example", "api4.cloudhost.example"
            ],
            AppAuthorizationServerType.Stage =>
            [
                "sapi.devhost.example"
            ],
            AppAuthorizationServerType.DevTest =>
            [
                "tapi2.devhost.example"
            ],
            AppAuthorizationServerType.Sandbox => ["sb1api.devhost.example"],
            _ => [],
        };

        // TRADEAPP_ACCOUNT_SERVER (a base URL such as http://127.0.0.1:5080) points the client at
        // that one server in place of the environment's hosts.
        if (Uri.TryCreate(Environment.GetEnvironmentVariable("TRADEAPP_ACCOUNT_SERVER"), UriKind.Absolute, out var accountServer))
        {
            KnownHosts = [accountServer.Authority];
            HostScheme = accountServer.Scheme;
        }

        // Runs last, after any override, so a saved domain is accepted only if it is in the final
        // host list.
        TryGetLastKnownWorkingApi();
    }

    public BraroroMultiEndpointApiClient(
        HttpMessageHandler? handler = null,
        CryptoAuthorizationSettings? authorizationSettings = null,
        bool disableAuthorizationProxy = false)
    {
        var handlerWasNull = handler == null;
        _authorizationSettings = authorizationSettings;

        // A working domain is adopted only when it is one of KnownHosts (case ignored). Otherwise
        // _authorizedUri stays null and SendAsync starts from the host list.
        if (authorizationSettings?.WorkingDomain is { } workingDomain
            && KnownHosts.Contains(workingDomain, StringComparer.OrdinalIgnoreCase))
            _authorizedUri = new Uri($"{HostScheme}://{workingDomain}");

        // Without authorization settings the global proxy is used. With them, the settings' own
        // proxy is used unless disableAuthorizationProxy turns the proxy off.
        var proxy = authorizationSettings is null
            ? TradingCore.BraroroLK.Proxy?.ConvertToHTTPProxy()
            : disableAuthorizationProxy
                ? null
                : authorizationSettings.Proxy?.ConvertToHTTPProxy();

        handler ??= new HttpClientHandler
        {
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            Proxy = proxy
        };

        // The client disposes the handler only when it created it here. A handler passed in by the
        // caller stays owned by the caller.
        _httpClient = new HttpClient(handler, handlerWasNull);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    public async Task<HttpResponseMessage?> SendSignedAsync(
        string defaultURL,
        string queryParamsStr,
        string servicePublicKey,
        string serviceSecretKey,
        HttpMethod method,
        Dictionary<string, object>? content = null,
        bool failOn400x = false,
        BraroroSignatureVersion signatureVersion = BraroroSignatureVersion.V1,
        CancellationToken cancellationToken = default)
    {
        var queryParams = queryParamsStr ?? string.Empty;

        string urlStr;

        // A null or whitespace query string leaves the URL bare, with no trailing "?".
        if (!string.IsNullOrWhiteSpace(queryParamsStr))
            urlStr = $"{defaultURL}?{queryParamsStr}";
        else
            urlStr = defaultURL;

        using var request = new HttpRequestMessage(method, urlStr);
        string? contentBody = null;
        byte[]? contentBytes = null;

        if (content != null)
        {
            contentBody = SpanJson.JsonSerializer.Generic.Utf16.Serialize(content);
            // These are the same UTF-8 bytes that StringContent sends below, so a V2 signature
            // covers exactly the transmitted body.
            contentBytes = Encoding.UTF8.GetBytes(contentBody);
        }

        string signature;
        string? timestamp = null;

        if (signatureVersion == BraroroSignatureVersion.V1)
        {
            // For V1 with a body, the signed query part is a query string built from the body
            // dictionary, not queryParamsStr. The signed input is URL + query part + secret key
            // concatenated.
            var queryStr = queryParamsStr;
            if (content != null)
                queryStr = HttpUtility.BuildQueryString(content, false, true).ToString();

            signature = TradingCore.BraroroLK.SignatureService.Sign(string.Concat(defaultURL, queryStr, serviceSecretKey));
        }
        else
        {
            // The V2 timestamp is in Unix seconds. It is signed and also sent in X-Timestamp, so
            // the server can rebuild the signed input.
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            signature = TradingCore.BraroroLK.SignatureService.SignV2(
                method.Method,
                defaultURL,
                queryParams,
                contentBytes ?? Array.Empty<byte>(),
                timestamp,
                serviceSecretKey);
        }

        request.Headers.Add("User-Agent", ProgramCore.UserAgent);
        request.Headers.Add("Accept-Language", ProgramCore.Localizer.LKLanguage);
        request.Headers.Add("X-Vat-Api-Key", servicePublicKey);
        request.Headers.Add("Signature", signature);
        if (timestamp != null)
            request.Headers.Add("X-Timestamp", timestamp);

        if (contentBody != null)
        {
            request.Content = new StringContent(
                contentBody,
                Encoding.UTF8,
                "application/json");
        }

        try
        {
            // The request may hold a relative URL. SendAsync resolves it against each host it
            // tries.
            return await SendAsync(
                request,
                HttpCompletionOption.ResponseContentRead,
                failOn400x,
                cancellationToken).ConfigureAwait(false);
        } /* Problem scenarios:
                        1) Fiddler key required, but not available
                        2) Proxy is incorrect
                    */
        catch (HttpRequestException httpEx) when (TradingCore.BraroroLK.Proxy != null)
        {
            ProgramCore.LogManager.Logging(
                AppNotification.ProxyNotAvailable,
                [TradingCore.BraroroLK.Proxy.ToString()],
                httpEx);

            ProgramCore.Notifier.PublishToast(AppNotification.ProxyNotAvailable);
        }

        // Null means the request could not be sent, or no host returned a usable response.
        return null;
    }

    /// <summary>
    /// Sends a pre-constructed request using the "Hybrid Failover" strategy.
    /// </summary>
    public async Task<HttpResponseMessage?> SendAsync(
        HttpRequestMessage originalRequest,
        HttpCompletionOption completionOption,
        bool failOn400x,
        CancellationToken cancellationToken = default)
    {
        // Add common terminal headers to the original request
        originalRequest.Headers.Add("X-Terminal-Version", ProgramCore.LKVersion);
        // The headers are added to the caller's request, so sending the same message object twice
        // would add them twice.
        originalRequest.Headers.Add("X-Terminal-Os", ProgramCore.CurrentOS.ToString());

        // Buffer content once
        byte[]? bufferedContent = null;
        if (originalRequest.Content != null)
        {
            // The body is read once, without cancellation, so each per-host copy can get fresh
            // content from the same bytes.
            bufferedContent = await originalRequest.Content
                .ReadAsByteArrayAsync(CancellationToken.None)
                .ConfigureAwait(false);
        }

        // Set last known working endpoint first - happy path optimization:
        var lastEndpoint = WorkingUri;
        if (lastEndpoint is not null)
        {
            // Each copy is disposed after its attempt. A returned response is not tied to that
            // disposal.
            using var reqLastEndpoint = BraroroMultiEndpointApiClient.CreateRequestForUri(originalRequest, lastEndpoint, bufferedContent);
            var response = await SendAttemptAsync(reqLastEndpoint, completionOption, failOn400x, cancellationToken).ConfigureAwait(false);
            // A success on the remembered host needs no update, because it is already the stored
            // one.
            if (response is not null)
                return response;
        }

        foreach (var host in KnownHosts)
        {
            // Skips the host just tried so that it is not hit twice in one call.
            if (string.Equals(host, lastEndpoint?.Authority, StringComparison.OrdinalIgnoreCase))
                continue;

            var uri = new Uri($"{HostScheme}://{host}");

            using var reqNewEndpoint = BraroroMultiEndpointApiClient.CreateRequestForUri(originalRequest, uri, bufferedContent);
            var response = await SendAttemptAsync(reqNewEndpoint, completionOption, failOn400x, cancellationToken).ConfigureAwait(false);
            if (response is not null)
            {
                // Only a host found through the loop is recorded. Authorized clients store it per
                // instance, and the rest update the shared, persisted value.
                if (_authorizationSettings is not null)
                    _authorizedUri = uri;
                else
                    UpdateLastWorkingUri(uri);

                return response;
            }
        }

        // Every host failed or returned a status that counts as a host failure.
        return null;
    }

    internal static void ApplyAuthorizedWorkingDomain(string domain)
    {
        // Throws ArgumentException for any domain outside KnownHosts (case ignored). This keeps
        // the stored URI within the configured hosts.
        if (!KnownHosts.Contains(domain, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("Unknown LK API domain.", nameof(domain));

        UpdateLastWorkingUri(new Uri($"{HostScheme}://{domain}"));
    }

    private static HttpRequestMessage CreateRequestForUri(
        HttpRequestMessage source,
        Uri baseUri,
        byte[]? bufferedContent)
    {
        // Combine the base host with the specific path from the original request
        var newUri = new Uri(baseUri, source.RequestUri);
        var request = new HttpRequestMessage(source.Method, newUri)
        {
            Version = source.Version
        };

        // Copy headers
        foreach (var header in source.Headers)
        {
            // Headers are copied without validation so that values accepted on the source are
            // carried over unchanged.
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // Copy content if it exists
        if (bufferedContent != null)
        {
            // Create new content from the cached bytes
            request.Content = new ByteArrayContent(bufferedContent);
            
            // Copy content headers (Content-Type, etc.)
            if (source.Content != null)
            {
                foreach (var header in source.Content.Headers)
                {
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
        }

        return request;
    }

    private static void TryGetLastKnownWorkingApi()
    {
        var domain = ProgramCore.ConfigManager?.General.LastWorkingBraroroApiDomain;
        // Here the host match is exact-case, unlike the case-insensitive checks elsewhere. An
        // empty or unknown saved domain leaves LastWorkingUri null.
        if (string.IsNullOrWhiteSpace(domain) || !KnownHosts.Contains(domain))
            return;

        LastWorkingUri = new Uri($"{HostScheme}://{domain}");
    }

    private static void UpdateLastWorkingUri(Uri uri)
    {
        var shouldSave = false;

        lock (LastWorkingUriSync)
        {
            // For the same host, nothing changes, except in crypto product mode when the saved
            // domain differs from it. In that case the saved value is rewritten.
            if (LastWorkingUri?.Authority.Equals(uri.Authority, StringComparison.OrdinalIgnoreCase) == true)
            {
                if (!ProductContext.Current.IsCrypto
                    || string.Equals(
                        ProgramCore.ConfigManager.General.LastWorkingBraroroApiDomain,
                        uri.Authority,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            LastWorkingUri = uri;
            ProgramCore.ConfigManager.General.LastWorkingBraroroApiDomain = uri.Authority;
            shouldSave = true;
        }

        // The save is queued outside the lock. In crypto mode it waits until user data has loaded,
        // even though the in-memory value is already updated.
        if (shouldSave
            && (!ProductContext.Current.IsCrypto || ProgramCore.IsUserDataLoaded))
        {
            ConfigStoreExecutor.Execute(ProgramCore.ConfigManager.SaveGlobalSettingsToDB);
        }
    }

    // This method handles the actual network call for a single endpoint attempt.
    private async Task<HttpResponseMessage?> SendAttemptAsync(
        HttpRequestMessage request,
        HttpCompletionOption completionOption,
        bool failOn400x,
        CancellationToken externalCancellation)
    {
        // Timing and failure logging are done only for cloud config paths. Elsewhere StartedAt
        // stays 0 and LogCloudConfigFailure is not called.
        var logCloudConfigFlow = request.RequestUri?.AbsolutePath.StartsWith("/v1/terminal/cloud_config/", StringComparison.Ordinal) == true;
        var state = new RequestAttemptState
        {
            Request = request,
            CancellationToken = externalCancellation,
            StartedAt = logCloudConfigFlow ? Stopwatch.GetTimestamp() : 0,
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(externalCancellation)
        };
        // The linked source stops this attempt when the caller cancels or when this attempt's own
        // timeout expires. It is disposed when the attempt ends.
        using var attemptCancellation = state.Cancellation;

        try
        {
            // The timeout applies per attempt, so a call that walks through four hosts can take up
            // to four times CloudConfigApiTimeout.
            attemptCancellation.CancelAfter(CloudConfigApiTimeout);
            state.Response = null;

            state.Response = await _httpClient
                    .SendAsync(state.Request!, completionOption, attemptCancellation.Token)
                    .ConfigureAwait(false);

            var statusCode = (int)state.Response.StatusCode;

            if (state.Response.IsSuccessStatusCode)
            {
                return state.Response;
            }

            // Logs every non-success status for cloud config, including the ones later returned to
            // the caller.
            if (logCloudConfigFlow)
            {
                LogCloudConfigFailure("http-error", state);
            }

            // 5xx server error or an unexpected status code - treat as a temporary failure
            if (statusCode >= 500 || !ValidStatusCodes.Contains(statusCode))
            {
                state.Response.Dispose();

                // Null response - the next endpoint will be tried
                return null;
            }

            // We are not trying to failover on a correct response (Auth and others)
            return state.Response;
        }
        catch (Exception ex)
        {
            // Any exception, including timeout or caller cancellation, is logged with its
            // description for cloud config paths and then turned into null.
            if (logCloudConfigFlow)
            {
                LogCloudConfigFailure(BraroroCloudDiagnostics.DescribeException(ex), state);
            }

            // Disposes any response that was received before the exception.
            state.Response?.Dispose();

            // Swallow any outbound communications exceptions. Timeout, No internet, Proxy problems, etc.
            // We do not know endpoint is not working because of the internet or proxy problems
            return null;
        }
    }

    private static void LogCloudConfigFailure(string detail, RequestAttemptState state)
    {
        // Logs method, path, host, status (0 when no response was received), elapsed milliseconds,
        // whether the caller cancelled, whether the attempt token was cancelled (including by
        // timeout), and the detail text.
        ProgramCore.LogManager.Logging(
            AppNotification.BraroroCloudConfigApiFailure,
            [
                state.Request!.Method.Method,
                state.Request.RequestUri!.AbsolutePath,
                state.Request.RequestUri.Host,
                (int?)state.Response?.StatusCode ?? 0,
                Stopwatch.GetElapsedTime(state.StartedAt).TotalMilliseconds,
                state.CancellationToken.IsCancellationRequested,
                state.Cancellation.IsCancellationRequested,
                detail,
            ]);
    }

    /// <summary>
    /// Holds the per-attempt values that LogCloudConfigFailure reports, so one object can be passed
    /// from both the status branch and the exception branch.
    /// </summary>
    private sealed class RequestAttemptState
    {
        public HttpRequestMessage? Request;
        public HttpResponseMessage? Response;
        public long StartedAt;
        public CancellationToken CancellationToken;
        public CancellationTokenSource Cancellation;
    }
}

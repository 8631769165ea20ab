using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Net;
using System.Net.Http;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Notification;
using Notification_AppNotification = TradeApp.Models.Notification.AppNotification;

namespace TradeApp.TradingSystem.Exchanges;

/// <summary>
/// Represents an exchange proxy configuration and provides health-check and conversion helpers.
/// </summary>
internal sealed class ExchangeProxy : IEquatable<ExchangeProxy>, IDisposable
{
    /// <summary>
    /// Both successful and failed check results are reused for this long, so repeated checks within
    /// five seconds do not send a new request.
    /// </summary>
    private readonly TimeSpan proxyUnavailableCacheTime = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Allows one health check at a time per proxy, so concurrent callers wait and then usually get
    /// the cached result rather than starting parallel requests.
    /// </summary>
    private readonly SemaphoreSlim healthCheckSemaphore = new(1, 1);
    private bool lastProxyStatus;
    private DateTime lastProxyHealthCheckTime = DateTime.MinValue;

    /// <summary>
    /// For the database context, which sets the properties after making the proxy: the other
    /// constructors' parameters (id, encryptedPassword) do not name its properties (ID,
    /// PasswordEncrypted), so it cannot bind them.
    /// </summary>
    private ExchangeProxy()
    {
        Title = string.Empty;
        Host = string.Empty;
    }

    /// <summary>
    /// Creates a proxy without authentication data.
    /// </summary>
    /// <param name="id">The proxy identifier.</param>
    /// <param name="title">The proxy title shown in the UI.</param>
    /// <param name="host">The proxy host or IP address.</param>
    /// <param name="port">The proxy port.</param>
    /// <param name="creationDate">The creation date of the proxy record.</param>
    public ExchangeProxy(Guid id, string title, string host, int port, DateTime creationDate)
        :this(id, title, host, port, null, null, creationDate)
    {

    }

    /// <summary>
    /// Creates a proxy with optional authentication data.
    /// </summary>
    /// <param name="id">The proxy identifier.</param>
    /// <param name="title">The proxy title shown in the UI.</param>
    /// <param name="host">The proxy host or IP address.</param>
    /// <param name="port">The proxy port.</param>
    /// <param name="login">The proxy login.</param>
    /// <param name="encryptedPassword">The encrypted proxy password.</param>
    /// <param name="creationDate">The creation date of the proxy record.</param>
    public ExchangeProxy(Guid id, string title, string host, int port, string? login, string? encryptedPassword, DateTime creationDate)
    {
        ID = id;
        Title = title;
        Host = host;
        Port = port;
        Login = login;
        PasswordEncrypted = encryptedPassword;
        CreationDate = creationDate;
    }


    /// <summary>
    /// Unique identifier of the proxy.
    /// </summary>
    [Key]
    public Guid ID { get; set; }

    /// <summary>
    /// Proxy title displayed in the application.
    /// </summary>
    public string Title { get; set; }
        
    /// <summary>
    /// Proxy host name or IP address.
    /// </summary>
    public string Host { get; set; }
        
    /// <summary>
    /// Proxy TCP port.
    /// </summary>
    public int Port { get; set; }
        
    /// <summary>
    /// Optional proxy login.
    /// </summary>
    public string? Login { get; set; }
        
    /// <summary>
    /// Encrypted proxy password.
    /// </summary>
    public string? PasswordEncrypted { get; set; }
        
    /// <summary>
    /// Date and time when the proxy was created.
    /// </summary>
    public DateTime CreationDate { get; set; }
        
    /// <summary>
    /// Position used for manual ordering in the UI.
    /// </summary>
    public int VisualOrder { get; set; }
        
    /// <summary>
    /// Creates a new proxy object with a default name and localhost-style defaults.
    /// </summary>
    public static ExchangeProxy CreateEmpty() 
    {
        // Title comparison is ordinal, so names differing only by case count as distinct.
        var defaultName = ProgramCore.Localizer["ProxyDefaultName"];
        if (ThereIsProxyWithCurrentName(defaultName))
        {
            // The suffix search starts at 1 and takes the first free value; if "N" and "N_1" are
            // taken but "N_2" is free, the result is "N_2".
            var counter = 1;
            while (ThereIsProxyWithCurrentName(string.Create(CultureInfo.InvariantCulture, $"{defaultName}_{counter}")))
                counter++;

            defaultName = string.Create(CultureInfo.InvariantCulture, $"{defaultName}_{counter}");
        }

        // Local proxy port differs by platform: 1087 on macOS, 1080 elsewhere.
        int port = ProgramCore.IsMacOS ? 1087 : 1080;
        return new ExchangeProxy(GuidUtility.GenerateNotCryptoQualityGuid(), defaultName, "127.0.0.1", port, DateTime.Now);
    }

    private static bool ThereIsProxyWithCurrentName(string name)
    {
        foreach (var exchangeProxy in ProgramCore.ConfigManager.Proxies)
        {
            if (exchangeProxy.Title.Equals(name, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the proxy title for list and log representations.
    /// </summary>
    public override string ToString() => Title ?? "";

    /// <summary>
    /// Converts this proxy to <see cref="WebProxy"/>.
    /// </summary>
    /// <exception cref="HttpRequestException">Thrown when the proxy address cannot be built because the host or port are invalid.</exception>
    public WebProxy ConvertToHTTPProxy()
    {
        Uri proxyAddress;
        try 
        {
            // Host and Port are inserted as text, so a host that makes an invalid URI (for example
            // one containing spaces) fails here rather than at request time.
            proxyAddress = new Uri(string.Create(CultureInfo.InvariantCulture, $"http://{Host}:{Port}"));
        }
        catch
        {
            // Any URI construction failure is reported as HttpRequestException, which callers such
            // as the health check catch together with network errors.
            throw new HttpRequestException();
        }

        // Default credentials apply unless both login and password are present.
        var webProxy = new WebProxy
        {
            Address = proxyAddress,
            UseDefaultCredentials = true, 
            BypassProxyOnLocal = false
        };

        // A login without a password, or a password without a login, leaves the proxy
        // unauthenticated.
        if (Login is not null && PasswordEncrypted is not null)
        {
            webProxy.UseDefaultCredentials = false;
            webProxy.Credentials = new NetworkCredential(
                Login,
                ProgramCore.CryptoProvider.Decrypt(PasswordEncrypted, CryptoDataType.Pass)
            );
        }

        return webProxy;
    }

    /// <summary>
    /// Determines whether another object equals this proxy.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        return obj.GetType() == this.GetType() && Equals((ExchangeProxy)obj);
    }

    /// <summary>
    /// Returns the hash code of this proxy.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Title);

    /// <inheritdoc/>
    public bool Equals(ExchangeProxy? other)
    {
        if (other is null) return false;
        return string.Equals(Title, other.Title, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks whether the proxy host and port can be used to reach the remote API host.
    /// </summary>
    public async Task<bool> CheckProxyHealthAsync(CancellationToken t)
    {
        // Waiting honours the token; if it is cancelled here the exception propagates before the
        // try block, so the semaphore is not released for a slot never taken.
        await healthCheckSemaphore.WaitAsync(t).ConfigureAwait(false);

        try
        {
            // A result from under five seconds ago is returned without a request; it also skips
            // building the proxy and decrypting the password.
            if (!IsLastCheckOutdated(out var lastStatus)) return lastStatus;

            using var httpClientHandler = new HttpClientHandler();
            httpClientHandler.Proxy = ConvertToHTTPProxy();
            httpClientHandler.UseProxy = true;

            using var httpClient = new HttpClient(httpClientHandler);
            // Bounds each check to three seconds; a timeout ends in the catch block and is cached
            // as unavailable.
            httpClient.Timeout = TimeSpan.FromSeconds(3);
            // HEAD avoids downloading a body; only the status code decides the result.
            using var request = new HttpRequestMessage(HttpMethod.Head, Binance.BinanceConsts.Endpoint("https://api.binance.com/api/v3/ping"));
            using var response = await httpClient.SendAsync(request, t).ConfigureAwait(false);

            // Non-success HTTP statuses are cached as unavailable but are neither logged nor shown
            // to the user.
            SetLastProxyStatus(response.IsSuccessStatusCode);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Caching the failure before logging and notifying means callers within the next five
            // seconds get false without triggering another notification.
            SetLastProxyStatus(false);
            // Cancellation through the token also lands here, so it is logged and shown like any
            // other failure.
            ProgramCore.LogManager.Logging(Notification_AppNotification.ProxyNotAvailable, new object[] { this.ToString() }, ex);
            ProgramCore.Notifier.Publish(
                Notification_AppNotification.ProxyNotAvailable,
                new NotificationSettings(NotificationType.Both)
            );
            return false;
        }
        finally
        {
            // Runs on every path after the wait succeeded, including the early cached return.
            healthCheckSemaphore.Release();
        }
    }

    /// <summary>
    /// Returns false while the cached status is fresh; it always outputs the cached status. With
    /// the initial MinValue timestamp the first check is always outdated.
    /// </summary>
    private bool IsLastCheckOutdated(out bool lastStatus)
    {
        lastStatus = lastProxyStatus;
        // Uses local time, so a clock change can make the cache look fresh or stale early.
        if (DateTime.Now - lastProxyHealthCheckTime < proxyUnavailableCacheTime)
            return false;

        return true;
    }

    /// <summary>
    /// Must only be called while the semaphore is held, so status and timestamp change together.
    /// </summary>
    private void SetLastProxyStatus(bool lastProxyStatus)
    {
        this.lastProxyStatus = lastProxyStatus;
        lastProxyHealthCheckTime = DateTime.Now;
    }

    /// <summary>
    /// Releases resources owned by this proxy instance.
    /// </summary>
    public void Dispose()
    {
        healthCheckSemaphore.Dispose();
    }
}

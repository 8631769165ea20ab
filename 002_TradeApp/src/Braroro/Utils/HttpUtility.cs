/*
 * Collects HTTP-side helpers for opening a link in the system browser, building HttpClient
 * instances, rendering a QR code bitmap, and shaping request strings. OpenUrl tries shell
 * execution first; if that throws, it falls back to "cmd start" on Windows or "open" on macOS and
 * logs any failure from the fallback. One Create overload wraps a supplied handler or, if none is
 * given, has SetupSecurityProtocol build a pooled SocketsHttpHandler client with JSON and
 * compression headers. The string helpers strip a query, build one from a dictionary, or mask a
 * key value for logging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Avalonia.Media.Imaging;
using QRCoder;
using SpanJson;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Exchanges;
using OperatingSystem = TradeApp.Core.Enums.OperatingSystem;

namespace Braroro.Utils;

internal static class HttpUtility
{
    internal static void OpenUrl(string url)
    {
        try
        {
            // With shell execution the OS picks the program registered for the URL.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            try
            {
                switch (ProgramCore.CurrentOS)
                {
                    case OperatingSystem.Windows:
                        // Prefixes cmd metacharacters with a caret, and "^" is escaped first so
                        // the carets added afterwards are not doubled; "a&b" becomes "a^&b".
                        url = url.Replace("^", "^^", StringComparison.Ordinal)
                            .Replace("&", "^&", StringComparison.Ordinal)
                            .Replace("|", "^|", StringComparison.Ordinal)
                            .Replace("<", "^<", StringComparison.Ordinal)
                            .Replace(">", "^>", StringComparison.Ordinal);
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "cmd",
                            Arguments = $"/c start {url}",
                            CreateNoWindow = true,
                            UseShellExecute = true
                        });
                        break;
                    case OperatingSystem.MacOSx64:
                    case OperatingSystem.MacOSarm64:
                        Process.Start("open", new[] { url });
                        break;
                    default:
                        // A bare throw here rethrows the original Process.Start failure, which the
                        // inner catch then logs.
                        throw;
                }
            }
            catch (Exception e)
            {
                // On Windows the url logged here is the caret-escaped form.
                ProgramCore.LogManager.Logging(AppNotification.OpenUrlError, url, e);
            }
        }
    }

    internal static HttpClient Create(HttpMessageHandler? handler, ExchangeProxy? proxy,
        CookieContainer cookieContainer = null)
    {
        // A supplied handler stays open when the new client is disposed: its owner builds the next
        // client on it (a later connect, the other symbol type). The proxy and cookies are only used
        // when no handler is given.
        return handler != null ? new HttpClient(handler, disposeHandler: false) : SetupSecurityProtocol(proxy?.ConvertToHTTPProxy(), cookieContainer);
    }

    internal static HttpClient SetupSecurityProtocol(WebProxy? proxy, CookieContainer? cookieContainer = null)
    {
        // Pooled connections are recycled every ten minutes, and HTTP/2 keep-alive pings go out
        // after 15 idle seconds with a 5 second timeout. The zero Expect100ContinueTimeout,
        // together with ExpectContinue = false, sends request bodies without waiting for a 100
        // Continue reply.
        var handler = new SocketsHttpHandler()
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            MaxConnectionsPerServer = 100,
            Expect100ContinueTimeout = TimeSpan.Zero,
            AutomaticDecompression = DecompressionMethods.Brotli |
                                     DecompressionMethods.Deflate | DecompressionMethods.GZip,
            Proxy = proxy,
            CookieContainer = cookieContainer,
            KeepAlivePingDelay = TimeSpan.FromSeconds(15),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(5),
            EnableMultipleHttp2Connections = true
        };

        // disposeHandler true ties the handler's lifetime to this client, unlike the
        // handler-sharing Create overload.
        var client = new HttpClient(handler, disposeHandler: true);
        client.DefaultRequestHeaders.ExpectContinue = false;
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("br"));
        client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));

        return client;
    }

    internal static Bitmap? GenerateQRCode(string url, bool iLightTheme)
    {
        try
        {
            using var qrGenerator = new QRCodeGenerator();
            // Level Q is the QR error-correction level that can recover roughly a quarter of
            // damaged codewords.
            using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);
            // Dark modules are black on a light theme and white otherwise, over a transparent
            // background, so the code shows on either theme.
            var darkColor = iLightTheme ? System.Drawing.Color.Black : System.Drawing.Color.White;
            var lightColor = System.Drawing.Color.Transparent;
            // 20 is the size in pixels of each module.
            byte[] qrCodeBytes = qrCode.GetGraphic(20, darkColor, lightColor);
            using var stream = new MemoryStream(qrCodeBytes);
            return new Bitmap(stream);
        }
        catch (Exception e)
        {
            ProgramCore.LogManager.Logging(AppNotification.QRGeneratorException, e);
            return null;
        }
    }

    /// <summary>
    /// Drops the query, so "/v1/order?symbol=X" becomes "/v1/order".
    /// </summary>
    internal static string NormalizeRequestUri(string requestUri)
    {
        int queryStart = requestUri.IndexOf('?', StringComparison.Ordinal);
        if (queryStart < 0)
        {
            return requestUri;
        }

        return requestUri[..queryStart];
    }

    internal static StringBuilder BuildQueryString(Dictionary<string, object?> queryParameters,
        bool isRequiredOrdered, bool shouldEscapeString = true)
    {
        var queryString = new StringBuilder(1024);
        // Rebuilds the dictionary in ordinal key order when the caller needs a fixed parameter
        // order.
        if (isRequiredOrdered)
            queryParameters = queryParameters.OrderBy(x => x.Key, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);

        foreach (var pair in queryParameters)
        {
            // Non-string IConvertible values use the invariant culture, so 1.5m gives "1.5" in any
            // locale, and other objects are serialized as JSON.
            var value = pair.Value switch
            {
                string stringValue => stringValue,
                null => null,
                IConvertible convertibleValue => Convert.ToString(convertibleValue, CultureInfo.InvariantCulture),
                _ => JsonSerializer.Generic.Utf16.Serialize(pair.Value)
            };

            // A null, empty or whitespace-only value drops the whole pair, and keys are never
            // escaped. With a=1, b=null and c="x y" and escaping on, the result is "a=1&c=x%20y".
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (queryString.Length > 0)
                {
                    queryString.Append('&');
                }

                queryString
                    .Append(pair.Key)
                    .Append('=')
                    .Append(shouldEscapeString ? Uri.EscapeDataString(value) : value);
            }
        }

        return queryString;
    }

    /// <summary>
    /// Here the supplied handler is disposed together with the client.
    /// </summary>
    internal static HttpClient Create(HttpMessageHandler? handler)
    {
        return handler is not null
            ? new HttpClient(handler, disposeHandler: true)
            : new HttpClient();
    }

    internal static string MaskSensitiveUri(string uriString)
    {
        if (string.IsNullOrEmpty(uriString))
            return string.Empty;

        // Only the first "key=" is masked, found ignoring case, and it also matches inside names
        // such as "apikey=": "?apikey=abc&x=1" becomes "?apikey=***&x=1".
        int keyIndex = uriString.IndexOf("key=", StringComparison.OrdinalIgnoreCase);
        if (keyIndex == -1)
            return uriString;

        int valueStartIndex = keyIndex + "key=".Length;
        int valueEndIndex = uriString.IndexOf('&', valueStartIndex);

        if (valueEndIndex == -1)
            valueEndIndex = uriString.Length;

        return uriString[..valueStartIndex] + "***" + uriString[valueEndIndex..];
    }
}

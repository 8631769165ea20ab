using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TradeApp.Core.Extensions;

internal static class HttpClientExtension
{
    /// <summary>
    /// Copies the body at url into destination, reporting the share downloaded in percent (0-100)
    /// when the server gives the length.
    /// </summary>
    public static async Task DownloadDataAsync(this HttpClient client, string url, Stream destination, IProgress<double>? progress, CancellationToken token)
    {
        using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        // A non-success status throws before anything is written to destination.
        response.EnsureSuccessStatusCode();
        long? length = response.Content.Headers.ContentLength;
        await using Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);

        // 81 920 bytes stays below the 85 000-byte large object heap threshold.
        byte[] buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            total += read;
            // Without a length, or with a length of 0, there are no running reports, only the
            // final 100.
            if (length is > 0)
                progress?.Report(total * 100d / length.Value);
        }
        progress?.Report(100d);
    }
}

// The update offer of the account server stand-in (see AccountServerApp.cs): with
// --update-version the sign-in reply carries UpdateInfo as the terminal's UpdateInformation reads
// it, and this server serves the setup file it names and the page of changes.
using System.Security.Cryptography;
using System.Text;

namespace TradeApp.Stubs.AccountServer;

internal static class UpdateOffer
{
    private const string SetupFile = "setup.bin";

    internal static object? Info(AccountServerOptions options, HttpRequest request)
    {
        if (options.UpdateVersion is not { } version)
            return null;
        var root = $"{request.Scheme}://{request.Host}";
        return new Dictionary<string, object>
        {
            ["UpdateVersion"] = version, ["Date"] = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            ["DownloadUrl"] = $"{root}/download/{SetupFile}", ["DetailsUrl"] = $"{root}/changes",
            ["UpdateSetupFile"] = SetupFile, ["IsUpdateRequired"] = options.UpdateRequired,
        };
    }

    internal static void Map(WebApplication app, AccountServerOptions options)
    {
        // The setup file: 256 KB naming the version, unsigned (no installer runs it here). Results.Bytes
        // sends its Content-Length, which drives the terminal's progress bar.
        var setup = new byte[256 * 1024];
        Encoding.UTF8.GetBytes($"Stand-in setup {options.UpdateVersion}\n").CopyTo(setup, 0);
        RandomNumberGenerator.Fill(setup.AsSpan(64));
        app.MapGet($"/download/{SetupFile}", () => options.UpdateVersion is null ? Results.NotFound() : Results.Bytes(setup, "application/octet-stream", SetupFile));
        app.MapGet("/changes", () => options.UpdateVersion is not { } version ? Results.NotFound() : Results.Content(
            $"<html><body><h1>Version {version}</h1><p>Offered by the account server stand-in{(options.UpdateRequired ? " as a required update" : string.Empty)}.</p></body></html>",
            "text/html"));
    }
}

namespace TradeApp.TradingSystem.Exchanges;

/// <summary>
/// Where an exchange's TRADEAPP_&lt;EXCHANGE&gt;_ENDPOINT setting points its hosts: each *Consts class's
/// Endpoint hands its addresses here with the server that setting names.
/// </summary>
internal static class ExchangeEndpoint
{
    /// <summary>The server the setting names (a base URL such as http://127.0.0.1:5090), or null when it names none.</summary>
    internal static Uri? Server(string setting) =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(setting), UriKind.Absolute, out var server) ? server : null;

    /// <summary>
    /// The address as it stands, or, with a server set, the same path on that server (ws:// for a
    /// websocket on an http server).
    /// </summary>
    internal static string Wrap(string url, Uri? server)
    {
        if (server is null)
            return url;
        var slash = url.IndexOf('/', url.IndexOf("://", StringComparison.Ordinal) + 3);
        var scheme = !url.StartsWith("ws", StringComparison.Ordinal) ? server.Scheme
            : server.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return $"{scheme}://{server.Authority}{(slash < 0 ? string.Empty : url[slash..])}";
    }
}

/*
 * Holds an IP address and port parsed from a server-supplied "address:port" string.
 */
using System.Net;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

/// <summary>
/// TCP endpoint with a server-provided IP address. DNS host names are intentionally rejected.
/// </summary>
internal sealed class PropBraroroServerEndpoint
{
    private readonly string host;
    private readonly int port;

    private PropBraroroServerEndpoint(string host, int port)
    {
        this.host = host;
        this.port = port;
    }

    internal string Host => host;

    internal int Port => port;

    internal static bool TryParse(string? value, out PropBraroroServerEndpoint? endpoint)
    {
        endpoint = null;
        if (string.IsNullOrWhiteSpace(value)
            || !IPEndPoint.TryParse(value.Trim(), out var parsed)
            || parsed.Port <= 0)
        {
            return false;
        }

        endpoint = new PropBraroroServerEndpoint(parsed.Address.ToString(), parsed.Port);
        return true;
    }
}

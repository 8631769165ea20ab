using System.Net;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

/// <summary>
/// Describes one Prop server TCP endpoint.
/// </summary>
internal sealed class PropServerEndpoint
{
    private PropServerEndpoint(string host, int port)
    {
        Host = host;
        Port = port;
    }

    /// <summary>
    /// Gets endpoint host without port.
    /// </summary>
    internal string Host { get; }

    /// <summary>
    /// Gets endpoint TCP port.
    /// </summary>
    internal int Port { get; }

    internal static bool TryParse(string? value, out PropServerEndpoint? endpoint)
    {
        endpoint = null;

        if (string.IsNullOrWhiteSpace(value)
            || !IPEndPoint.TryParse(value.Trim(), out var parsedEndpoint)
            || parsedEndpoint.Port <= 0)
        {
            return false;
        }

        // Host is the normalized address text; IPv6 is stored without brackets.
        endpoint = new PropServerEndpoint(parsedEndpoint.Address.ToString(), parsedEndpoint.Port);
        return true;
    }
}

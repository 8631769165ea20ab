/*
 * Parses a configured address of the form ip:port into a host string and a port. Only IP literals
 * are accepted, since IPEndPoint.TryParse does not resolve names.
 */
using System;
using System.Net;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure;

internal sealed class PropBraroroServerEndpoint
{
    private PropBraroroServerEndpoint(string host, int port)
    {
        Host = host;
        Port = port;
    }

    internal string Host { get; }

    internal int Port { get; }

    internal static bool TryParse(string value, out PropBraroroServerEndpoint endpoint)
    {
        endpoint = null;
        // An address without a port parses with port 0, and the Port check rejects it.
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

using System.Collections.Generic;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

/// <summary>
/// Servers are provided as lists of "address:port" strings; the first one is used.
/// </summary>
internal static class PropBraroroServerEndpointSelector
{
    /// <summary>
    /// Returns null for a null or empty list, or when the first entry does not parse. Later entries
    /// are never considered.
    /// </summary>
    internal static PropBraroroServerEndpoint? SelectFirst(IReadOnlyList<string>? addresses)
    {
        return addresses != null && addresses.Count > 0 && PropBraroroServerEndpoint.TryParse(addresses[0], out var endpoint)
            ? endpoint
            : null;
    }
}

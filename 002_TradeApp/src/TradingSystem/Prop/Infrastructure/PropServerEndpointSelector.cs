/*
 * Uses only the first address in the list. A null or empty list, or a first entry that does not
 * parse, yields null without trying the later entries.
 */
using System.Collections.Generic;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

internal static class PropServerEndpointSelector
{
    internal static PropServerEndpoint? SelectFirst(IReadOnlyList<string>? addresses)
    {
        if (addresses is null || addresses.Count == 0)
        {
            return null;
        }

        return PropServerEndpoint.TryParse(addresses[0], out var endpoint) ? endpoint : null;
    }
}

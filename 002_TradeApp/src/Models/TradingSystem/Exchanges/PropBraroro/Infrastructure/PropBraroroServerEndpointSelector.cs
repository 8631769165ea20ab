/*
 * Uses only the first address of the list. A null or empty list, or an unparsable first entry,
 * yields null without trying later entries.
 */
using System.Collections.Generic;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure;

internal static class PropBraroroServerEndpointSelector
{
    internal static PropBraroroServerEndpoint SelectFirst(IReadOnlyList<string> addresses)
    {
        if (addresses == null || addresses.Count == 0)
        {
            return null;
        }

        return PropBraroroServerEndpoint.TryParse(addresses[0], out var endpoint) ? endpoint : null;
    }
}

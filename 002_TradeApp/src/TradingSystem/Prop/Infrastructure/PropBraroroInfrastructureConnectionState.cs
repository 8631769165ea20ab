/*
 * Builds, from one login response, a connection state for each of the trading, history and
 * market-data servers, and exposes them both by role and as a fixed three-item list. Each server
 * is bound to the first address of its list. That endpoint is null when the list is empty or its
 * first entry does not parse, because no later entry is tried.
 */
using System;
using System.Collections.Generic;
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

/// <summary>
/// Composite connection state for all Prop Terminal Infrastructure endpoints.
/// The first address is the server selected for the active login stage.
/// </summary>
internal sealed class PropBraroroInfrastructureConnectionState
{
    private readonly PropBraroroServerConnectionState tServer;
    private readonly PropBraroroServerConnectionState hServer;
    private readonly PropBraroroServerConnectionState mdServer;
    private readonly IReadOnlyList<IPropBraroroServerConnectionState> connections;

    internal PropBraroroInfrastructureConnectionState(LoginResponse loginResponse)
    {
        // A null response throws here, before any server state is built.
        ArgumentNullException.ThrowIfNull(loginResponse);

        tServer = new PropBraroroServerConnectionState(
            PropBraroroServerKind.Trading,
            PropBraroroServerEndpointSelector.SelectFirst(loginResponse.TransServers));
        hServer = new PropBraroroServerConnectionState(
            PropBraroroServerKind.History,
            PropBraroroServerEndpointSelector.SelectFirst(loginResponse.HistServers));
        mdServer = new PropBraroroServerConnectionState(
            PropBraroroServerKind.MarketData,
            PropBraroroServerEndpointSelector.SelectFirst(loginResponse.MdServers));
        // The list reads the properties, which read the fields assigned above, so it must be built
        // last. Its order is trading, history, market data.
        connections = Array.AsReadOnly(new IPropBraroroServerConnectionState[]
        {
            TradingServer,
            HistoryServer,
            MarketDataServer,
        });
    }

    internal PropBraroroServerConnectionState TradingServer => tServer;

    internal PropBraroroServerConnectionState HistoryServer => hServer;

    internal PropBraroroServerConnectionState MarketDataServer => mdServer;

    internal IReadOnlyList<IPropBraroroServerConnectionState> Connections => connections;
}

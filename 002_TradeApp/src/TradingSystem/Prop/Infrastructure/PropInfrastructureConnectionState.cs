/*
 * Builds one connection state per server kind (trading, history and market data) from a login
 * response. Each state is bound to the first address of its server list when that address parses,
 * and to no endpoint otherwise. The three states are also exposed as a fixed read-only list, so
 * callers can iterate over every connection.
 */
using System;
using System.Collections.Generic;
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Infrastructure;

internal sealed class PropInfrastructureConnectionState
{
    private readonly PropServerConnectionState _tradingServer;
    private readonly PropServerConnectionState _historyServer;
    private readonly PropServerConnectionState _marketDataServer;
    private readonly IReadOnlyList<IPropServerConnectionState> _connections;

    internal PropInfrastructureConnectionState(LoginResponse loginResponse)
    {
        ArgumentNullException.ThrowIfNull(loginResponse);

        _tradingServer = new PropServerConnectionState(PropServerKind.Trading, PropServerEndpointSelector.SelectFirst(loginResponse.TransServers));
        _historyServer = new PropServerConnectionState(PropServerKind.History, PropServerEndpointSelector.SelectFirst(loginResponse.HistServers));
        _marketDataServer = new PropServerConnectionState(PropServerKind.MarketData, PropServerEndpointSelector.SelectFirst(loginResponse.MdServers));
        // This runs after the fields are assigned, so the list holds the same instances as the
        // three properties, in trading, history, market-data order.
        _connections = Array.AsReadOnly<IPropServerConnectionState>([TradingServer, HistoryServer, MarketDataServer]);
    }

    internal PropServerConnectionState TradingServer => _tradingServer;

    internal PropServerConnectionState HistoryServer => _historyServer;

    internal PropServerConnectionState MarketDataServer => _marketDataServer;

    internal IReadOnlyList<IPropServerConnectionState> Connections => _connections;
}

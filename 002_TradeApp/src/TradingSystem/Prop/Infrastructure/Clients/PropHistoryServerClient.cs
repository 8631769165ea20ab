/*
 * Specializes the shared infrastructure client base for the history server kind; one constructor
 * passes only the kind, the other also passes a connection factory and authentication timeout.
 */
using System;
using TradeApp.TradingSystem.Prop.Transport;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Clients;

internal sealed class PropHistoryServerClient : PropBraroroInfrastructureServerClientBase
{
    internal PropHistoryServerClient()
        : base(PropBraroroServerKind.History)
    {
    }

    internal PropHistoryServerClient(IPropBraroroTcpConnectionFactory connectionFactory, TimeSpan authenticationTimeout)
        : base(PropBraroroServerKind.History, connectionFactory, authenticationTimeout)
    {
    }
}

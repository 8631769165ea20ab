using System;
using TradeApp.TradingSystem.Prop.Transport;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Clients;

/// <summary>
/// Client for the history server; the parameterless form uses the base class defaults for the
/// connection factory and timeout.
/// </summary>
internal sealed class PropHistoryServerClient : PropInfrastructureServerClientBase
{
    internal PropHistoryServerClient()
        : base(PropServerKind.History)
    {
    }

    internal PropHistoryServerClient(IPropTcpConnectionFactory connectionFactory, TimeSpan authenticationTimeout)
        : base(PropServerKind.History, connectionFactory, authenticationTimeout)
    {
    }
}

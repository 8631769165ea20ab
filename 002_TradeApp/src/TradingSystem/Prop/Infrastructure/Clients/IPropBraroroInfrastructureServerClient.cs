/*
 * Declares a client for one kind of infrastructure server, with members to connect and
 * authenticate using an endpoint and access token, initialize, and wait for or force a disconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Clients;

internal interface IPropBraroroInfrastructureServerClient : IAsyncDisposable
{
    PropBraroroServerKind ServerKind { get; }

    bool IsAuthenticated { get; }

    Task<PropBraroroServerLoginResult> ConnectAndAuthenticateAsync(
        PropBraroroServerEndpoint endpoint,
        string accessToken,
        CancellationToken cancellationToken);

    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The result type allows null, so callers must handle a disconnect reported without an
    /// exception.
    /// </summary>
    Task<Exception?> WaitForDisconnectAsync(CancellationToken cancellationToken);

    Task DisconnectAsync();
}

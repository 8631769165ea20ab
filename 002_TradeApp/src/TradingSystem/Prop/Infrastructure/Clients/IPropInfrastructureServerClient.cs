/*
 * Describes a client for one Prop server kind that connects and authenticates at an endpoint with
 * a login request, can be initialized, and is disposed asynchronously.
 */
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Clients;

internal interface IPropInfrastructureServerClient : IAsyncDisposable
{
    PropServerKind ServerKind { get; }

    bool IsAuthenticated { get; }

    Task<PropServerLoginResult> ConnectAndAuthenticateAsync(
        PropServerEndpoint endpoint,
        LoginRequest request,
        CancellationToken cancellationToken);

    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The result is a nullable Exception, so a disconnect can complete without one.
    /// </summary>
    Task<Exception?> WaitForDisconnectAsync(CancellationToken cancellationToken);

    Task DisconnectAsync();
}

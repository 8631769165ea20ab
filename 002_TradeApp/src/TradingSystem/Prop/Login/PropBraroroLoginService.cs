/*
 * Builds the Braroro login request, sends it through the injected transport to the endpoint for
 * the chosen environment, and decodes the reply into a LoginResponse. The steps run in a fixed
 * order: argument checks, endpoint lookup, serialization, the awaited exchange, then decoding. An
 * exception from any step goes to the caller, and PropBraroroAuthorizer turns it into a failed
 * AuthorizeResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Enums;
using TradeApp.TradingSystem.Prop.Login.Data;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;
using LoginResponse = TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login.Data.LoginResponse;

namespace TradeApp.TradingSystem.Prop.Login;

/// <summary>
/// Implements <see cref="IPropBraroroLoginService"/>: builds the login service LoginRequest body, exchanges it
/// through <see cref="IPropBraroroLoginTransport"/>, and decodes the LoginResponse. No UI dependency.
/// </summary>
internal sealed class PropBraroroLoginService : IPropBraroroLoginService
{
    private readonly IPropBraroroLoginTransport _transport;

    internal PropBraroroLoginService(IPropBraroroLoginTransport transport)
    {
        // A null transport is rejected here, so LoginAsync never dereferences a null field.
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public async Task<LoginResponse> LoginAsync(
        string login,
        string password,
        string appName,
        string version,
        PropBraroroLoginEnvironment environment,
        CancellationToken cancellationToken = default)
    {
        // A null value throws ArgumentNullException and an empty or whitespace value throws
        // ArgumentException, both before any endpoint lookup or network exchange.
        ArgumentException.ThrowIfNullOrWhiteSpace(login);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        // Throws ArgumentOutOfRangeException for an environment outside Primary, Backup and Test.
        // When TRADEAPP_PROP_LOGIN_ENDPOINT parses as host:port, that address replaces the fixed
        // one.
        var endpoint = PropBraroroLoginEndpointCatalog.Get(environment);
        var request = PropBraroroLoginProtocol.WriteRequest(
            new LoginRequest(
                login,
                password,
                appName,
                version
            ));

        // The continuation is not marshalled back to the caller's context. ReadResponse throws
        // InvalidDataException when the reply is not a login-result message.
        var response = await _transport.ExchangeAsync(endpoint, request, cancellationToken).ConfigureAwait(false);
        return PropBraroroLoginProtocol.ReadResponse(response);
    }
}

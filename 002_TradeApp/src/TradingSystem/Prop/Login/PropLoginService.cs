/*
 * Performs one login round trip: it checks the arguments, resolves the endpoint, encodes the
 * request, exchanges bytes over the injected transport and decodes the reply. Bad arguments,
 * unsupported environments, transport failures and decoding errors all surface as exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core.Enums;
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Login
{
    internal sealed class PropLoginService : IPropLoginService
    {
        private readonly IPropLoginTransport _transport;

        internal PropLoginService(IPropLoginTransport transport)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        public async Task<LoginResponse> LoginAsync(
            string login,
            string password,
            string appName,
            string version,
            PropLoginEnvironment environment,
            CancellationToken cancellationToken = default)
        {
            // These checks run before any endpoint lookup or network work. A null, empty or
            // whitespace value throws with no connection attempt.
            ArgumentException.ThrowIfNullOrWhiteSpace(login);
            ArgumentException.ThrowIfNullOrWhiteSpace(password);
            ArgumentException.ThrowIfNullOrWhiteSpace(appName);
            ArgumentException.ThrowIfNullOrWhiteSpace(version);

            PropLoginEndpoint endpoint = PropLoginEndpointCatalog.Get(environment);
            byte[] request = PropLoginProtocol.WriteRequest(new LoginRequest(login, password, appName, version));
            byte[] response = await _transport
                .ExchangeAsync(endpoint, request, cancellationToken)
                .ConfigureAwait(false);

            // An unexpected message or empty JSON throws here, while a rejected login still
            // returns a response with IsValid false.
            return PropLoginProtocol.ReadResponse(response);
        }
    }
}

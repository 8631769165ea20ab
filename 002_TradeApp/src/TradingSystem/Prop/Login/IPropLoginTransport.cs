/*
 * Sends one request byte array to a Prop login endpoint and returns the response bytes.
 */
using TradeApp.TradingSystem.Prop.Login.Data;

namespace TradeApp.TradingSystem.Prop.Login;

internal interface IPropLoginTransport
{
    Task<byte[]> ExchangeAsync(PropLoginEndpoint endpoint, byte[] request, CancellationToken cancellationToken);
}

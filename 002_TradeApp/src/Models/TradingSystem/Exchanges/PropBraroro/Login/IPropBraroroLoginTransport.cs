/*
 * Sends a raw byte request to a login endpoint and returns the response bytes.
 */
using TradeApp.TradingSystem.Prop.Login;
namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;

internal interface IPropBraroroLoginTransport
{
    Task<byte[]> ExchangeAsync(PropBraroroLoginEndpoint endpoint, byte[] request, CancellationToken cancellationToken);
}

/*
 * Sends a raw request byte array to a login endpoint and returns the response bytes.
 */
using System.Threading;
using System.Threading.Tasks;
using SpanJson;
using TradeApp.Core.Enums;

namespace TradeApp.TradingSystem.Prop.Login;

internal interface IPropBraroroLoginTransport
{
    Task<byte[]> ExchangeAsync(
        PropBraroroLoginEndpoint endpoint,
        byte[] request,
        CancellationToken cancellationToken);
}

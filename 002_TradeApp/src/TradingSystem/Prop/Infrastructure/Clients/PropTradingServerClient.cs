/*
 * Client for the trading-kind Prop server, built on the shared base client, which adds only the
 * connection initialization step. That step sends one initialization request, then reads responses
 * until the protocol reports that data transfer is finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;
using TradeApp.TradingSystem.Prop.Transport;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Clients;

/// <summary>
/// Клиент торгового сервера Prop-платформы.
/// </summary>
internal sealed class PropTradingServerClient : PropBraroroInfrastructureServerClientBase
{
    internal PropTradingServerClient()
        : base(PropBraroroServerKind.Trading)
    {
    }

    /// <summary>
    /// Lets the connection factory and authentication timeout be supplied, rather than relying on
    /// the parameterless constructor.
    /// </summary>
    internal PropTradingServerClient(IPropBraroroTcpConnectionFactory connectionFactory, TimeSpan authenticationTimeout)
        : base(PropBraroroServerKind.Trading, connectionFactory, authenticationTimeout)
    {
    }

    /// <summary>
    /// Отправляет запрос инициализации и читает ответы, пока сервер не сообщит
    /// о завершении передачи данных.
    /// </summary>
    protected override async Task InitializeAuthenticatedConnectionAsync(
        IPropBraroroTcpConnection connection,
        CancellationToken cancellationToken)
    {
        await connection.SendAsync(PropTransactionInitializationProtocol.WriteRequestData(), cancellationToken)
            .ConfigureAwait(false);

        byte[] response;
        do
        {
            // Intermediate responses are only checked for the finish marker and then dropped. The
            // loop has no count limit, so only the cancellation token bounds it.
            response = await connection.ReceiveAsync(cancellationToken).ConfigureAwait(false);
        }
        while (!PropTransactionInitializationProtocol.IsRequestDataFinished(response));
    }
}

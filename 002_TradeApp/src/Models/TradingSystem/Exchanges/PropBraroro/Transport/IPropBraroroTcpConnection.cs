/*
 * TCP link for the Prop transport that connects to a host and port, starts a heartbeat, sends and
 * receives byte frames, and disconnects; the result of Completion is a nullable Exception.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Transport;

internal interface IPropBraroroTcpConnection : IAsyncDisposable
{
    bool IsConnected { get; }
    Task<Exception?> Completion { get; }

    Task ConnectAsync(string host, int port, CancellationToken cancellationToken);
    void StartHeartbeat();
    Task SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);
    ValueTask<byte[]> ReceiveAsync(CancellationToken cancellationToken);
    Task DisconnectAsync();
}

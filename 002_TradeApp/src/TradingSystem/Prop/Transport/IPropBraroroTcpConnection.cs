/*
 * Describes a TCP connection with connect, heartbeat, send, receive and disconnect operations,
 * plus a completion task carrying an optional exception, and a factory that creates new
 * connections.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TradeApp.TradingSystem.Prop.Transport;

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

internal interface IPropBraroroTcpConnectionFactory
{
    IPropBraroroTcpConnection Create();
}

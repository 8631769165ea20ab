/*
 * Abstracts a TCP connection to a host and port that sends payloads, receives byte arrays, can
 * start a heartbeat and exposes completion as a nullable exception, with a factory that creates
 * connections.
 */
namespace TradeApp.TradingSystem.Prop.Transport;

internal interface IPropTcpConnection : IAsyncDisposable
{
    bool IsConnected { get; }

    Task<Exception?> Completion { get; }

    Task ConnectAsync(string host, int port, CancellationToken cancellationToken);

    void StartHeartbeat();

    Task SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);

    ValueTask<byte[]> ReceiveAsync(CancellationToken cancellationToken);

    Task DisconnectAsync();
}

internal interface IPropTcpConnectionFactory
{
    IPropTcpConnection Create();
}

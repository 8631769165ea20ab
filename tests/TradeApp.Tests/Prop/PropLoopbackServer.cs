using System.Net;
using System.Net.Sockets;

namespace TradeApp.Tests.Prop;

/// <summary>Test helper: a loopback TCP server that speaks the prop frame format (4-byte little-endian length + payload).</summary>
internal sealed class PropLoopbackServer : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Task _serve;

    internal PropLoopbackServer(Func<NetworkStream, Task> session)
    {
        _listener.Start();
        _serve = Task.Run(async () =>
        {
            using var client = await _listener.AcceptTcpClientAsync();
            await session(client.GetStream());
        });
    }

    internal int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    internal static async Task<byte[]> ReadFrameAsync(Stream stream)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header);
        var payload = new byte[BitConverter.ToInt32(header)];
        await stream.ReadExactlyAsync(payload);
        return payload;
    }

    internal static async Task WriteFrameAsync(Stream stream, byte[] payload)
    {
        await stream.WriteAsync(BitConverter.GetBytes(payload.Length));
        await stream.WriteAsync(payload);
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        // A server nobody reached ends with the stopped accept; that must not hide the test's own failure.
        try { await _serve.WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (SocketException) { }
    }
}

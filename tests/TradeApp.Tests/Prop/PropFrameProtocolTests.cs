using System.Text;
using TradeApp.TradingSystem.Exchanges.PropBraroro;

namespace TradeApp.Tests.Prop;

/// <summary>
/// Frames on the wire are a 4-byte little-endian payload length followed by the payload; these
/// tests drive both sides over loopback.
/// </summary>
public class PropFrameProtocolTests
{
    /// <summary>
    /// Login reply payload: type byte 100, the ok flag, then a length-prefixed UTF-8 message, empty
    /// when accepted and "denied" when refused.
    /// </summary>
    private static byte[] LoginResult(bool ok)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray so its buffered bytes reach the stream; leaveOpen
        // leaves the stream to the outer using.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write((byte)100);
            writer.Write(ok);
            writer.Write(ok ? "" : "denied");
        }
        return stream.ToArray();
    }

    [Fact]
    public async Task SendFrame_WritesLittleEndianLengthThenPayload()
    {
        using var stream = new MemoryStream();
        using var sync = new SemaphoreSlim(1, 1);
        var payload = new byte[300];
        // A non-zero last byte makes a truncated or shifted payload fail the comparison.
        payload[299] = 7;

        await PropBraroroFrameProtocol.SendFrameAsync(stream, sync, payload, CancellationToken.None);

        var bytes = stream.ToArray();
        // 300 is 0x012C, so the low byte 0x2C comes first, then 0x01, then two zero bytes.
        Assert.Equal(new byte[] { 0x2C, 0x01, 0, 0 }, bytes[..4]);
        Assert.Equal(300, PropBraroroFrameProtocol.DecodeLength(bytes));
        Assert.Equal(payload, bytes[4..]);
    }

    [Fact]
    public async Task Channel_LogsIn_AnswersPing_AndJoinsAFrameSplitAcrossReads()
    {
        // Continuations run asynchronously so SetResult on the server's task never runs the test's
        // awaits inline.
        var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var pong = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var server = new PropLoopbackServer(async stream =>
        {
            var login = await PropLoopbackServer.ReadFrameAsync(stream);
            // The login callback's bytes must arrive unchanged as the first frame.
            Assert.Equal(new byte[] { 100, 42 }, login);
            await PropLoopbackServer.WriteFrameAsync(stream, LoginResult(true));
            // A one-byte frame [1] is expected to be answered with [2] (asserted below).
            await PropLoopbackServer.WriteFrameAsync(stream, [1]);
            pong.SetResult(await PropLoopbackServer.ReadFrameAsync(stream));

            // One frame of 6 payload bytes, sent in three pieces.
            await stream.WriteAsync(new byte[] { 6, 0 });
            await stream.FlushAsync();
            await Task.Delay(50);
            // The first piece held only half of the length prefix; this one finishes it (length 6)
            // and starts the payload, so the reader has to join reads.
            await stream.WriteAsync(new byte[] { 0, 0, 101, 1, 2 });
            await stream.FlushAsync();
            await Task.Delay(50);
            await stream.WriteAsync(new byte[] { 3, 4, 5 });
            // The server stays connected until the handler has the frame, so closing cannot race
            // the last read.
            await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        });
        await using var channel = new PropBraroroTcpChannel("127.0.0.1", server.Port, 1024, 100,
            _ => Task.FromResult(new byte[] { 100, 42 }),
            (payload, _) => { received.TrySetResult(payload); return Task.CompletedTask; });

        Assert.True(await channel.ConnectAsync(CancellationToken.None));
        Assert.Equal(new byte[] { 2 }, await pong.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(new byte[] { 101, 1, 2, 3, 4, 5 }, await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Channel_RefusedLogin_ReturnsFalse()
    {
        await using var server = new PropLoopbackServer(async stream =>
        {
            await PropLoopbackServer.ReadFrameAsync(stream);
            await PropLoopbackServer.WriteFrameAsync(stream, LoginResult(false));
            // The delay keeps the connection open so the client reads the refusal rather than a
            // closed socket.
            await Task.Delay(200);
        });
        await using var channel = new PropBraroroTcpChannel("127.0.0.1", server.Port, 1024, 100,
            _ => Task.FromResult(new byte[] { 100 }), null!);

        Assert.False(await channel.ConnectAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Channel_FrameLongerThanTheLimit_DropsTheConnection()
    {
        var handled = false;
        var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var server = new PropLoopbackServer(async stream =>
        {
            await PropLoopbackServer.ReadFrameAsync(stream);
            await PropLoopbackServer.WriteFrameAsync(stream, LoginResult(true));
            // 2000 bytes is more than the 1024 passed to the channel.
            await PropLoopbackServer.WriteFrameAsync(stream, new byte[2000]);
            await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        });
        await using var channel = new PropBraroroTcpChannel("127.0.0.1", server.Port, 1024, 100,
            _ => Task.FromResult(new byte[] { 100 }),
            (_, _) => { handled = true; return Task.CompletedTask; });
        channel.Disconnected += (_, _) => disconnected.TrySetResult();

        Assert.True(await channel.ConnectAsync(CancellationToken.None));
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The oversized frame must never reach the handler, only end the connection.
        Assert.False(handled);
    }
}

/*
 * Frames binary messages on a stream as a four-byte little-endian length followed by the payload.
 * SendFrameAsync writes the prefix, the payload and a flush under one semaphore, and
 * TrySendFrameAsync turns connection failures into false. A reader calls ReadExactAsync for the
 * header, DecodeLength for the size, then ReadExactAsync again for the payload.
 */
using System.Net.Sockets;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro;

/// <summary>
/// Framing для binary frames: 4-byte little-endian length + payload.
///
/// Отправка кадра сериализуется через <c>SemaphoreSlim</c>: префикс длины и payload пишутся
/// под одним захватом семафора. Чтение реализовано через явный loop — <c>ReadAsync</c> может отдать меньше
/// запрошенного числа байт, что приводит к тихой корруптности потока.
/// </summary>
internal static class PropBraroroFrameProtocol
{
    private const int FrameLengthBytes = 4;

    /// <summary>
    /// Дочиитывает буфер до <paramref name="count"/> байт. <see langword="false"/> — EOF/ошибка,
    /// <see langword="true"/> — все байты прочитаны.
    /// </summary>
    public static async Task<bool> ReadExactAsync(Stream stream,
        byte[] buffer,
        int   offset,
        int   count,
        CancellationToken token)
    {
        var read = 0;

        while (read < count)
        {
            // Each read targets only the unfilled slice, so a short read just moves the window
            // forward. Example: with count 10, reads returning 6 then 4 bring read to 10 and end
            // the loop.
            var n = await stream.ReadAsync(buffer.AsMemory(offset + read, count - read), token).ConfigureAwait(false);

            // Zero means the stream ended before count bytes arrived, leaving a partial frame in
            // the buffer. A count of 0 returns true without reading, and cancellation throws
            // instead of returning false.
            if (n <= 0)
                return false;

            read += n;
        }

        return true;
    }

    public static int DecodeLength(ReadOnlySpan<byte> header)
    {
        // Low byte first: the bytes 2C 01 00 00 give 0x2C | 0x01 << 8 = 44 + 256 = 300.
        return header[0] | header[1] << 8 | header[2] << 16 | header[3] << 24;
    }

    public static void EncodeLength(Span<byte> header, int length)
    {
        header[0] = (byte)(length        & 0xFF);
        header[1] = (byte)(length >> 8   & 0xFF);
        header[2] = (byte)(length >> 16  & 0xFF);
        header[3] = (byte)(length >> 24  & 0xFF);
    }

    public static async Task SendFrameAsync(Stream stream,
                                            SemaphoreSlim semaphore,
                                            byte[] payload,
                                            CancellationToken token)
    {
        if (stream is null)
            throw new InvalidOperationException("Connection is not established.");

        var prefix = new byte[FrameLengthBytes];
        EncodeLength(prefix, payload.Length);

        // Every sender on one stream must share this semaphore, so that the prefix and payload of
        // concurrent frames never interleave.
        await semaphore.WaitAsync(token).ConfigureAwait(false);

        try
        {
            await stream.WriteAsync(prefix.AsMemory(0, FrameLengthBytes), token).ConfigureAwait(false);
            await stream.WriteAsync(payload.AsMemory(0, payload.Length), token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so that a failed write cannot leave later senders blocked.
            semaphore.Release();
        }
    }

    public static async Task<bool> TrySendFrameAsync(Stream stream,
                                                     SemaphoreSlim semaphore,
                                                     byte[] payload,
                                                     CancellationToken token)
    {
        if (stream is null)
            return false;

        try
        {
            await SendFrameAsync(stream, semaphore, payload, token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Only these four exception types become false; any other exception propagates to the
            // caller.
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}

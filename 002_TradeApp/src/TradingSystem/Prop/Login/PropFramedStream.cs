/*
 * Frames messages on a stream as a four-byte little-endian length followed by the payload bytes.
 * WriteAsync and ReadAsync are the matching halves. Both reject any length outside 1 to
 * MaximumPayloadLength.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TradeApp.TradingSystem.Prop.Login;

internal static class PropFramedStream
{
    /// <summary>
    /// 4 MiB. Zero and negative lengths are invalid too, so an empty payload can never be sent or
    /// received.
    /// </summary>
    internal const int MaximumPayloadLength = 4194304;

    internal static async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ValidatePayloadLength(payload.Length);
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        // Flushing after both writes makes the stream push out any buffered header and payload
        // bytes as one complete frame.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<byte[]> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before allocating, so a corrupt header cannot request a huge or
        // negative buffer. ReadExactlyAsync throws EndOfStreamException if the stream ends partway
        // through a frame.
        ValidatePayloadLength(payloadLength);
        var payload = new byte[payloadLength];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return payload;
    }

    private static void ValidatePayloadLength(int payloadLength)
    {
        if (payloadLength <= 0 || payloadLength > MaximumPayloadLength)
        {
            throw new InvalidDataException(string.Create(CultureInfo.InvariantCulture, $"Invalid Prop message payload length '{payloadLength}'."));
        }
    }
}

/*
 * Frames each message as a 4-byte little-endian signed length followed by that many payload bytes,
 * and applies the same length check on write and on read. Frames must be read in order, because
 * ReadAsync consumes exactly one header and then exactly its payload.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Transport;

/// <summary>
/// Reads and writes length-prefixed MessagePack payloads.
/// </summary>
internal static class PropBraroroFramedStream
{
    /// <summary>
    /// Keeps the conservative upper bound for one framed MessagePack payload.
    /// </summary>
    internal const int MaximumPayloadLength = 4194304;

    /// <summary>
    /// Writes one length-prefixed MessagePack payload.
    /// </summary>
    internal static async Task WriteAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Empty payloads are rejected as well, so a zero length never goes onto the wire.
        ValidatePayloadLength(payload.Length);

        var lengthBuffer = new byte[4];
        // For example, a 300-byte payload gives the header bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(lengthBuffer, payload.Length);

        await stream.WriteAsync(lengthBuffer, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        // Flushing makes a buffered stream send the whole frame now instead of holding it.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one length-prefixed MessagePack payload.
    /// </summary>
    internal static async Task<byte[]> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var lengthBuffer = new byte[4];
        // If the stream ends before all four bytes arrive, ReadExactlyAsync throws instead of
        // returning a partial header.
        await stream.ReadExactlyAsync(lengthBuffer, cancellationToken).ConfigureAwait(false);

        int payloadLength = BinaryPrimitives.ReadInt32LittleEndian(lengthBuffer);
        // The length is checked before allocating, so a corrupt header cannot cause a negative
        // array size or a buffer above 4 MiB.
        ValidatePayloadLength(payloadLength);

        var payloadBuffer = new byte[payloadLength];
        await stream.ReadExactlyAsync(payloadBuffer, cancellationToken).ConfigureAwait(false);

        return payloadBuffer;
    }

    /// <summary>
    /// Validates one payload length.
    /// </summary>
    private static void ValidatePayloadLength(int payloadLength)
    {
        // Only lengths from 1 through 4194304 bytes pass; any other length throws
        // InvalidDataException.
        if (payloadLength <= 0 || payloadLength > MaximumPayloadLength)
            throw new InvalidDataException(
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"Invalid Prop message payload length '{payloadLength}'."));
    }
}

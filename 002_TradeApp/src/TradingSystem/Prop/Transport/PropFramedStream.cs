/*
 * Frames messages on a stream as a four-byte little-endian length prefix followed by the payload
 * bytes. WriteAsync checks the length, then writes the prefix and the payload and flushes.
 * ReadAsync reads exactly four bytes, decodes and checks the length, then reads exactly that many
 * bytes. Both sides share EnsureValidLength, so an empty, negative or over-limit length ends in
 * InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TradeApp.TradingSystem.Prop.Transport
{
    internal static class PropFramedStream
    {
        /// <summary>
        /// Upper bound for a payload, 4 × 1024 × 1024 = 4,194,304 bytes, checked on both write and
        /// read.
        /// </summary>
        internal const int MaximumPayloadLength = 4 * 1024 * 1024;

        internal static async Task WriteAsync(
            Stream stream,
            ReadOnlyMemory<byte> payload,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(stream);
            // Checked before anything is written, so a rejected payload leaves no partial frame on
            // the stream.
            EnsureValidLength(payload.Length);

            var prefix = new byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(prefix, payload.Length);

            await stream.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            // Flushing after both writes pushes the whole frame out of any buffering the stream
            // does.
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        internal static async Task<byte[]> ReadAsync(
            Stream stream,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(stream);

            var prefix = new byte[sizeof(int)];
            await stream.ReadExactlyAsync(prefix, cancellationToken).ConfigureAwait(false);

            // Example: prefix bytes 10 00 00 00 decode to 16, so the next 16 bytes form the
            // payload.
            var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
            // Rejecting the length here keeps a corrupt or hostile prefix from sizing a huge or
            // negative array.
            EnsureValidLength(length);

            var payload = new byte[length];
            await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
            return payload;
        }

        private static void EnsureValidLength(int length)
        {
            if (length <= 0 || length > MaximumPayloadLength)
            {
                throw new InvalidDataException(
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"Invalid Prop message payload length '{length}'."));
            }
        }
    }
}

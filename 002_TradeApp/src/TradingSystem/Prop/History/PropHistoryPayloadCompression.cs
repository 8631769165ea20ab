/*
 * Unpacks history payloads that start with the gzip header and passes any other bytes back
 * unchanged. Decompressed output is capped at 64 MiB by default, so an oversized or inflating
 * stream fails with InvalidDataException instead of filling memory.
 */
using System.Buffers;
using System.IO.Compression;

namespace TradeApp.TradingSystem.Prop.History;

internal static class PropHistoryPayloadCompression
{
    internal static byte[] Decompress(byte[] data)
    {
        return Decompress(data, 64 * 1024 * 1024);
    }

    internal static byte[] Decompress(byte[] data, int maximumDecompressedLength)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (maximumDecompressedLength <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumDecompressedLength),
                maximumDecompressedLength,
                "Maximum decompressed payload length must be positive.");
        }

        // Input that is already longer than the cap is refused before any work, whether it is
        // compressed or not.
        if (data.Length > maximumDecompressedLength)
        {
            throw new InvalidDataException(
                "Prop history payload exceeds the maximum decompressed size of "
                + $"{maximumDecompressedLength} bytes.");
        }

        // 0x1F 0x8B is the gzip magic number. Anything shorter than two bytes, or lacking that
        // header, is treated as raw data and returned as the same array.
        if (data.Length < 2 || data[0] != 0x1F || data[1] != 0x8B)
        {
            return data;
        }

        using MemoryStream compressed = new(data, writable: false);
        using GZipStream gzip = new(
            compressed,
            CompressionMode.Decompress,
            leaveOpen: false);
        using MemoryStream decompressed = new((int)Math.Min(
            (long)data.Length * 4,
            maximumDecompressedLength));
        // The output stream starts at four times the input size, limited by the cap, to cut
        // regrowth. A pooled 80 KB buffer is reused for every read and is returned in finally,
        // even when the limit throws.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(81_920);
        try
        {
            while (true)
            {
                int bytesRead = gzip.Read(buffer, 0, buffer.Length);
                if (bytesRead == 0)
                {
                    break;
                }

                // The limit is checked before writing, so the output never grows past the cap, not
                // even by one read.
                if (decompressed.Length + bytesRead > maximumDecompressedLength)
                {
                    throw new InvalidDataException(
                        "Prop history payload exceeds the maximum decompressed size of "
                        + $"{maximumDecompressedLength} bytes.");
                }

                decompressed.Write(buffer, 0, bytesRead);
            }

            return decompressed.ToArray();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}

/*
 * Converts decimals to and from a 16-byte little-endian layout of the four ints from
 * decimal.GetBits. It also cuts raw byte slices out of text-like payloads by finding a key and
 * stopping at a delimiter. The extract methods return views into the caller's data without copying
 * or decoding, so a result is only valid while that buffer is. ExtractKeyValueNumeric is
 * ExtractKeyValue with a comma delimiter plus leading-space trimming. ExtractKeyValueString uses
 * its own quote-based search, with a fallback for keys that end in a quote.
 */
using System.Buffers.Binary;

namespace TradeApp.Core.Utils
{
    /// <summary>
    /// Утилиты для записи и парсинга примитивов из бинарных протоколов обменов.
    /// </summary>
    internal static class BinaryPrimitivesUtility
    {
        /// <summary>
        /// Записать 16 байт внутреннего представления <paramref name="value"/> (little-endian)
        /// в <paramref name="buffer"/>.
        /// </summary>
        internal static void WriteDecimal(Span<byte> buffer, decimal value)
        {
            // stackalloc avoids a heap array. decimal.GetBits fills the four ints as low, mid and
            // high words, then flags holding the scale and sign.
            Span<int> bits = stackalloc int[4];
            decimal.GetBits(value, bits);
            // buffer must hold at least 16 bytes or the slicing throws. The ints go to offsets 0,
            // 4, 8 and 12 in the order ReadDecimal reads them back.
            BinaryPrimitives.WriteInt32LittleEndian(buffer[..4], bits[0]);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(4, 4), bits[1]);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(8, 4), bits[2]);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(12, 4), bits[3]);
        }

        /// <summary>
        /// Прочитать decimal из 16 байт внутреннего представления в <paramref name="buffer"/> (little-endian).
        /// </summary>
        internal static decimal ReadDecimal(ReadOnlySpan<byte> buffer)
            => new(new[]
            {
                BinaryPrimitives.ReadInt32LittleEndian(buffer[..4]),
                BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(4, 4)),
                BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(8, 4)),
                BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(12, 4))
            });

        /// <summary>
        /// Single-byte ASCII markers shared by the extractors below.
        /// </summary>
        private readonly static byte QuoteByte = (byte)'"';
        private readonly static byte CommaByte = (byte)',';
        private readonly static byte SpaceByte = (byte)' ';

        /// <summary>
        /// Извлечь строковое значение, следующее за ключом и обрамлённое кавычками.
        /// </summary>
        internal static ReadOnlySpan<byte> ExtractKeyValueString(byte[] keyBytes, ReadOnlySpan<byte> data)
        {
            // First path: keyBytes includes everything up to the value's opening quote. For key
            // bytes "s":" and data {"s":"BTC"}, remaining is BTC"} and BTC is returned.
            var startIndex = data.IndexOf(keyBytes);
            if (startIndex >= 0)
            {
                var remaining = data[(startIndex + keyBytes.Length)..];
                var endQuoteIndex = remaining.IndexOf(QuoteByte);
                if (endQuoteIndex >= 0)
                    return remaining[..endQuoteIndex];
                // The key was found but has no closing quote, so an empty span is returned without
                // trying the fallback.
                return default;
            }

            // The fallback tolerates spaces before the opening quote. It drops the key's trailing
            // quote, skips spaces, then requires a quote. Key "s":" misses "s": "BTC", but "s":
            // matches, the space is stripped, the quote is skipped, and BTC is returned.
            if (keyBytes.Length > 0 && keyBytes[^1] == QuoteByte)
            {
                var keyWithoutClosingQuote = keyBytes.AsSpan(0, keyBytes.Length - 1);
                var valueKeyIndex = data.IndexOf(keyWithoutClosingQuote);
                if (valueKeyIndex < 0) return default;

                var remaining = data[(valueKeyIndex + keyWithoutClosingQuote.Length)..];
                remaining = StripLeadingSpaces(remaining);
                if (remaining.Length == 0 || remaining[0] != QuoteByte) return default;
                remaining = remaining[1..];

                var endQuoteIndex = remaining.IndexOf(QuoteByte);
                if (endQuoteIndex >= 0) return remaining[..endQuoteIndex];
            }

            // Every miss ends in an empty span, the same result as an empty value "", so callers
            // cannot tell the two apart.
            return [];
        }

        /// <summary>
        /// Извлечь числовое значение, следующее за ключом (чтение до <see cref="CommaByte"/>).
        /// Пробелы в начале пропускаются.
        /// </summary>
        internal static ReadOnlySpan<byte> ExtractKeyValueNumeric(byte[] keyBytes, ReadOnlySpan<byte> data)
        {
            // The value runs to the first comma anywhere after the key, so a value with no later
            // comma gives empty. For key "p": on "p": 12.5, the raw slice is " 12.5", trimmed to
            // 12.5.
            ReadOnlySpan<byte> numericBytes = ExtractKeyValue(keyBytes, CommaByte, data);
            return numericBytes.IsEmpty ? numericBytes : StripLeadingSpaces(numericBytes);
        }

        /// <summary>
        /// Извлечь значение, следующее за ключом, до <paramref name="lastByte"/>.
        /// </summary>
        internal static ReadOnlySpan<byte> ExtractKeyValue(byte[] keyBytes, byte lastByte, ReadOnlySpan<byte> data)
        {
            // Only the first occurrence of keyBytes counts, and lastByte is searched only after
            // it; a missing delimiter gives empty.
            var startIndex = data.IndexOf(keyBytes);
            if (startIndex < 0) return [];

            var remaining = data[(startIndex + keyBytes.Length)..];
            var spaceIndex = remaining.IndexOf(lastByte);
            if (spaceIndex >= 0) return remaining[..spaceIndex];

            return [];
        }

        /// <summary>
        /// Skips only the ASCII space, not tabs or newlines; an all-space input yields an empty
        /// span.
        /// </summary>
        private static ReadOnlySpan<byte> StripLeadingSpaces(ReadOnlySpan<byte> source)
        {
            int offset = 0;
            while (offset < source.Length && source[offset] == SpaceByte)
                offset++;

            return source[offset..];
        }
    }
}

/*
 * Converts nullable longs to and from JSON strings in invariant culture; null writes an empty
 * string, and empty text reads back as null.
 */
using System;
using System.Buffers.Text;
using System.Globalization;
using SpanJson;
using SpanJson.Formatters;

namespace Braroro.JSON {
    internal sealed class SpanNullableLongFromStringConverter : ICustomJsonFormatter<long?> {
        public static readonly SpanNullableLongFromStringConverter Default = new();

        public object Arguments { get; set; } = null!;

        public void Serialize(ref JsonWriter<char> writer, long? value) {
            StringUtf16Formatter.Default.Serialize(ref writer, value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }

        public long? Deserialize(ref JsonReader<char> reader) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, long? value) {
            StringUtf8Formatter.Default.Serialize(ref writer, value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }

        public long? Deserialize(ref JsonReader<byte> reader) {
            var text = reader.ReadStringSpan();
            if (text.IsEmpty) {
                return null;
            }

            // Succeeds only when every byte is consumed, so "123" gives 123 while "123abc" or a
            // value past long's range does not.
            if (Utf8Parser.TryParse(text, out long value, out int consumed) && consumed == text.Length) {
                return value;
            }

            // Any other non-empty text yields 0 rather than null.
            return 0;
        }
    }
}

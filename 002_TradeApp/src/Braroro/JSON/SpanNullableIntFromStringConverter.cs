/*
 * Converts nullable ints to and from JSON strings; null serializes as an empty string, and
 * deserializing empty text gives null back.
 */
using System;
using System.Buffers.Text;
using System.Globalization;
using SpanJson;
using SpanJson.Formatters;

namespace Braroro.JSON {
    internal sealed class SpanNullableIntFromStringConverter : ICustomJsonFormatter<int?> {
        public static readonly SpanNullableIntFromStringConverter Default = new();

        public object Arguments { get; set; } = null!;

        public void Serialize(ref JsonWriter<char> writer, int? value) {
            StringUtf16Formatter.Default.Serialize(ref writer, value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }

        public int? Deserialize(ref JsonReader<char> reader) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, int? value) {
            StringUtf8Formatter.Default.Serialize(ref writer, value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }

        public int? Deserialize(ref JsonReader<byte> reader) {
            var text = reader.ReadStringSpan();
            if (text.IsEmpty) {
                return null;
            }

            // The whole text must be consumed: "42" gives 42, while "42.0", "4x" or a value beyond
            // int range fail here.
            if (Utf8Parser.TryParse(text, out int value, out int consumed) && consumed == text.Length) {
                return value;
            }

            // Non-empty text that is not a whole int becomes 0, not null, so it looks the same as
            // a real zero.
            return new int?(0);
        }
    }
}

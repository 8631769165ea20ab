/*
 * Writes a string into UTF-16 JSON output as-is, unquoted and unescaped, so the value must already
 * be valid JSON; all other members throw.
 */
using System;
using SpanJson;

namespace Braroro.JSON {
    public sealed class SpanRawJsonConverter : ICustomJsonFormatter<string> {
        public static readonly SpanRawJsonConverter Default = new();

        public object Arguments { get; set; } = null!;

        public void Serialize(ref JsonWriter<byte> writer, string value) {
            throw new NotSupportedException();
        }

        public string Deserialize(ref JsonReader<byte> reader) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<char> writer, string value) {
            // Null or empty would leave no value in the output, so the literal null is written
            // instead.
            if (string.IsNullOrEmpty(value)) {
                writer.WriteUtf16Verbatim("null");
                return;
            }

            writer.WriteUtf16Verbatim(value);
        }

        public string Deserialize(ref JsonReader<char> reader) {
            throw new NotSupportedException();
        }
    }
}

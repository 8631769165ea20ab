/*
 * Deserializes JSON strings through the shared StringPool so equal texts reuse one string
 * instance; serialization is not supported.
 */
using System;
using CommunityToolkit.HighPerformance.Buffers;
using SpanJson;
using System.Text;

namespace Braroro.JSON {
    public sealed class SpanStringPoolConverter : ICustomJsonFormatter<string> {
        public static readonly SpanStringPoolConverter Default = new();
        public object Arguments { get; set; } = null!;

        public string? Deserialize(ref JsonReader<byte> reader) {
            var span = reader.ReadStringSpan();
            // An empty string deserializes to null, not to an empty string.
            if (span.IsEmpty) {
                return null;
            }

            // The UTF-8 bytes are decoded with Encoding.UTF8 and matched against pooled strings,
            // so a repeated value is not allocated again.
            return StringPool.Shared.GetOrAdd(span, Encoding.UTF8);
        }

        public string? Deserialize(ref JsonReader<char> reader) {
            var span = reader.ReadStringSpan();
            if (span.IsEmpty) {
                return null;
            }

            return StringPool.Shared.GetOrAdd(span);
        }

        public void Serialize(ref JsonWriter<byte> writer, string value) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<char> writer, string value) {
            throw new NotSupportedException();
        }
    }
}

using System;
using System.Text;
using SpanJson;
using SpanJson.Formatters;
using SpanJson.Helpers;

namespace Braroro.JSON
{
    /// <summary>
    /// Custom span converter for a <see cref="Enum" />values which are presented as string in source JSON.
    /// Parsing issues will be fallback to default enum value. This can happen, if the definition is not up to date with source.
    /// Newly added Enum Values will not throw an exception in that case and don't need synchronization between client/server.
    /// </summary>
    internal sealed class SpanEnumFromStringConverter<T> : ICustomJsonFormatter<T> where T : struct, Enum
    {
        /// <summary>
        /// Default instance, which can be passed anywhere.
        /// </summary>
        public static readonly SpanEnumFromStringConverter<T> Default = new SpanEnumFromStringConverter<T>();
        public object Arguments { get; set; }
        /// <summary>
        /// Case-insensitive; empty or unknown text yields the default member so newer source values
        /// do not throw.
        /// </summary>
        public static T Parse(ReadOnlySpan<byte> span)
        {
            if (span.IsEmpty)
            {
                return default;
            }

            Span<char> utf16Chars = stackalloc char[span.Length];
            var charCount = Encoding.UTF8.GetChars(span, utf16Chars);
            // Numeric text is accepted even when no member has that value, since nothing checks
            // IsDefined here.
            if (!Enum.TryParse<T>(utf16Chars.Slice(0, charCount), true, out var value))
            {
                return default;
            }

            return value;
        }

        public void Serialize(ref JsonWriter<char> writer, T value)
        {
            // Writes the member name, or the number if the value has no name.
            writer.WriteUtf16String(value.ToString());
        }

        public T Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, T value)
        {
            throw new NotSupportedException($"{typeof(SpanEnumFromStringConverter<T>)} converter doesn't support serializing right now. Do it if needed");
        }

        public T Deserialize(ref JsonReader<byte> reader)
        {
            // A JSON null is not accepted here; the value must be a string.
            return Parse(reader.ReadStringSpan());
        }
    }
}

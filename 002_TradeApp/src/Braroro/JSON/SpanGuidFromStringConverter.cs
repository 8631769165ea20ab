/*
 * Reads a Guid from a JSON string on the UTF-8 path: an empty string maps to Guid.Empty, and any
 * other text that does not parse completely throws FormatException. The UTF-16 writer emits Guid
 * text, and the remaining paths throw.
 */
using System;
using System.Buffers.Text;
using System.Text;
using SpanJson;
using SpanJson.Formatters;
using SpanJson.Helpers;
using Braroro.Utils;

namespace Braroro.JSON
{
    internal sealed class SpanGuidFromStringConverter : ICustomJsonFormatter<Guid>
    {
        public static readonly SpanGuidFromStringConverter Default = new SpanGuidFromStringConverter();
        public object Arguments { get; set; }

        public void Serialize(ref JsonWriter<char> writer, Guid value)
        {
            // Guid.ToString() gives the hyphenated 36-character form, which is the form the UTF-8
            // reader's default parse expects.
            writer.WriteUtf16String(value.ToString());
        }

        public Guid Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, Guid value)
        {
            throw new NotSupportedException($"{typeof(SpanGuidFromStringConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        public Guid Deserialize(ref JsonReader<byte> reader)
        {
            ReadOnlySpan<byte> span = reader.ReadStringSpan();
            if (span.IsEmpty)
            {
                return Guid.Empty;
            }

            // Utf8Parser's default Guid format is the hyphenated form, so braced or hyphen-free
            // text fails here and reaches the exception.
            if (Utf8Parser.TryParse(span, out Guid timestampDouble, out var consumed) && consumed == span.Length)
            {
                return timestampDouble;
            }

            throw new FormatException("Invalid Guid format: '" + Encoding.UTF8.GetString(span) + "'");
        }
    }
}

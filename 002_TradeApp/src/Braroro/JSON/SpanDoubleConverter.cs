/*
 * Carries doubles as JSON strings: both writers put invariant-culture text inside quotes, and the
 * UTF-8 reader parses a quoted number back. An empty or malformed string reads as 0 instead of
 * failing, and the UTF-16 reader throws.
 */
using System.Buffers.Text;
using System.Globalization;
using SpanJson;
using SpanJson.Formatters;
using SpanJson.Helpers;
using System;

namespace Braroro.JSON
{
    public sealed class SpanDoubleConverter : ICustomJsonFormatter<double>
    {
        public static readonly SpanDoubleConverter Default = new SpanDoubleConverter();
        public object Arguments { get; set; }

        public void Serialize(ref JsonWriter<char> writer, double value)
        {
            StringUtf16Formatter.Default.Serialize(ref writer, value.ToString(CultureInfo.InvariantCulture));
        }

        public double Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, double value)
        {
            StringUtf8Formatter.Default.Serialize(ref writer, value.ToString(CultureInfo.InvariantCulture));
        }

        public double Deserialize(ref JsonReader<byte> reader)
        {
            var span = reader.ReadStringSpan();
            if (span.IsEmpty)
            {
                return default;
            }

            // Full consumption is required, so "1.5x" is rejected and returns 0 rather than the
            // 1.5 prefix.
            if (Utf8Parser.TryParse(span, out double res, out var consumed) && consumed == span.Length)
            {
                return res;
            }

            // Malformed text falls back to 0 silently, so callers cannot tell it apart from a real
            // zero.
            return default;
        }
    }
}

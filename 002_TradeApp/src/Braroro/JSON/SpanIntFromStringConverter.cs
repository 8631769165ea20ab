using System;
using System.Buffers.Text;
using System.Globalization;
using SpanJson;
using SpanJson.Formatters;
using SpanJson.Helpers;

namespace Braroro.JSON
{
    /// <summary>
    /// Custom span converter for a <see cref="T:System.Int32" /> values which are presented as string in source JSON.
    /// </summary>
    public sealed class SpanIntFromStringConverter : ICustomJsonFormatter<int>
    {
        /// <summary>
        /// Default instance, which can be passed anywhere.
        /// </summary>
        public static readonly SpanIntFromStringConverter Default = new SpanIntFromStringConverter();

        /// <summary>
        /// Gets or sets the arguments for this formatter.
        /// It is runtime argument and cannot be part of type as we cache instances!
        /// </summary>
        public object Arguments { get; set; }

        /// <summary>
        /// Parse given span as single byte characters to <see cref="T:System.Int32" />.
        /// Works only with ASCII characters.
        /// </summary>
        /// <returns>Parsed value.</returns>
        public static int Parse(in ReadOnlySpan<byte> span)
        {
            // Empty input yields 0, same as unparseable input.
            if (span.IsEmpty)
            {
                return default;
            }

            // Only a full match counts; "12a" and values beyond Int32 range yield 0 instead of
            // throwing.
            if (Utf8Parser.TryParse(span, out int res, out var consumed) && consumed == span.Length)
            {
                return res;
            }

            return default;
        }

        public void Serialize(ref JsonWriter<char> writer, int value)
        {
            // Written quoted, matching the string form that Deserialize expects.
            StringUtf16Formatter.Default.Serialize(ref writer, value.ToString(CultureInfo.InvariantCulture));
        }

        public int Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, int value)
        {
            StringUtf8Formatter.Default.Serialize(ref writer, value.ToString(CultureInfo.InvariantCulture));
        }

        public int Deserialize(ref JsonReader<byte> reader)
        {
            // The value must be a JSON string; a bare number is not read here.
            var span = reader.ReadStringSpan();
            return Parse(in span);
        }
    }
}

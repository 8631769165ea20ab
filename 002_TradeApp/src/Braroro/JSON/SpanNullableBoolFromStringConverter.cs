using System.Globalization;
using SpanJson;
using SpanJson.Formatters;
using SpanJson.Helpers;
using System;

namespace Braroro.JSON
{
    /// <summary>
    /// Custom span converter for a <see cref="T:System.Boolean" />values which are presented as <see cref="System.String"/> in source JSON.
    /// </summary>
    public sealed class SpanNullableBoolFromStringConverter : ICustomJsonFormatter<bool?>
    {
        /// <summary>
        /// Default instance, which can be passed anywhere.
        /// </summary>
        public static readonly SpanNullableBoolFromStringConverter Default = new SpanNullableBoolFromStringConverter();

        /// <summary>
        /// Gets or sets the arguments for this formatter.
        /// It is runtime argument and cannot be part of type as we cache instances!
        /// </summary>
        public object Arguments { get; set; }

        public void Serialize(ref JsonWriter<char> writer, bool? value)
        {
            // Null is written as an empty string, which Deserialize reads back as null.
            StringUtf16Formatter.Default.Serialize(ref writer, value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }

        public bool? Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, bool? value)
        {
            StringUtf8Formatter.Default.Serialize(ref writer, value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }

        public bool? Deserialize(ref JsonReader<byte> reader)
        {
            // Surrounding whitespace is trimmed, so "  " also counts as empty and gives null.
            var span = reader.ReadStringSpan().Trim();
            // Non-empty text is handed to the shared bool parser, which decides its accepted
            // spellings.
            return span.IsEmpty ? null : SpanBoolFromStringConverter.Parse(ref span);
        }
    }
}

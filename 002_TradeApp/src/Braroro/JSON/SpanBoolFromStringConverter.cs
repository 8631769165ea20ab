using System;
using System.Globalization;
using System.Text;
using SpanJson;
using SpanJson.Formatters;

namespace Braroro.JSON
{
    /// <summary>
    /// Custom span converter for a <see cref="T:System.Boolean" /> values which are presented as string in source JSON.
    /// </summary>
    internal sealed class SpanBoolFromStringConverter : ICustomJsonFormatter<bool>
    {
        /// <summary>
        /// Default instance, which can be passed anywhere.
        /// </summary>
        public static readonly SpanBoolFromStringConverter Default = new SpanBoolFromStringConverter();

        public object Arguments { get; set; }

        /// <summary>
        /// "true" and "1" give true, in any case; anything else, empty included, gives false.
        /// </summary>
        public static bool Parse(ref ReadOnlySpan<byte> span)
        {
            return span.SequenceEqual("1"u8) || Ascii.EqualsIgnoreCase(span, "true"u8);
        }

        public static bool Parse(string? value)
        {
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        public void Serialize(ref JsonWriter<char> writer, bool value)
        {
            StringUtf16Formatter.Default.Serialize(ref writer, value.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
        }

        public bool Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, bool value)
        {
            StringUtf8Formatter.Default.Serialize(ref writer, value.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
        }

        public bool Deserialize(ref JsonReader<byte> reader)
        {
            var span = reader.ReadStringSpan();
            return Parse(ref span);
        }
    }
}

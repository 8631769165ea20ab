using System.Globalization;
using SpanJson;
using SpanJson.Formatters;
using SpanJson.Helpers;
using System;
using Braroro.Utils;

namespace Braroro.JSON
{
    /// <summary>
    /// Custom span converter for a <see cref="T:System.DateTime"/> values from unix timestamp represented as <see cref="T:System.Int64"/> type.
    /// </summary>
    internal sealed class SpanDateTimeFromLongConverter : ICustomJsonFormatter<DateTime>
    {
        /// <summary>
        /// Default instance, which can be passed anywhere.
        /// </summary>
        public static readonly SpanDateTimeFromLongConverter Default = new SpanDateTimeFromLongConverter();

        /// <summary>
        /// Gets or sets the arguments for this formatter.
        /// It is runtime argument and cannot be part of type as we cache instances!
        /// </summary>
        public object Arguments { get; set; }

        /// <summary>
        /// Only UTF-16 writing and UTF-8 reading are supported.
        /// </summary>
        public void Serialize(ref JsonWriter<char> writer, DateTime value)
        {
            // Writes the invariant-culture text form, not a Unix timestamp, so output does not
            // round-trip through the UTF-8 reader.
            writer.WriteUtf16String(value.ToString(CultureInfo.InvariantCulture));
        }

        public DateTime Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, DateTime value)
        {
            throw new NotSupportedException($"{typeof(SpanDateTimeFromLongConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        public DateTime Deserialize(ref JsonReader<byte> reader)
        {
            // The value must be a JSON number without a fraction; a quoted timestamp is not
            // accepted here.
            var unix = Int64Utf8Formatter.Default.Deserialize(ref reader);
            return DateTimeUtility.ConvertNixDateTime(unix);
        }
    }
}

using System;
using SpanJson;
using SpanJson.Formatters;
using SpanJson.Helpers;
using Braroro.Utils;

namespace Braroro.JSON
{
    /// <summary>
    /// Custom span converter for a <see cref="T:System.DateTime" />values from unix timestamp represented as <see cref="T:System.Double" /> type.
    /// </summary>
    internal sealed class SpanDateTimeFromDoubleConverter : ICustomJsonFormatter<DateTime>
    {
        /// <summary>
        /// Default instance, which can be passed anywhere.
        /// </summary>
        public static readonly SpanDateTimeFromDoubleConverter Default = new SpanDateTimeFromDoubleConverter();

        /// <summary>
        /// Gets or sets the arguments for this formatter.
        /// It is runtime argument and cannot be part of type as we cache instances!
        /// </summary>
        public object Arguments { get; set; }

        /// <summary>
        /// Only the UTF-8 reader is supported, so this converter is read-only in practice.
        /// </summary>
        public void Serialize(ref JsonWriter<char> writer, DateTime value)
        {
            throw new NotSupportedException($"{typeof(SpanDateTimeFromDoubleConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        public DateTime Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, DateTime value)
        {
            throw new NotSupportedException($"{typeof(SpanDateTimeFromDoubleConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        public DateTime Deserialize(ref JsonReader<byte> reader)
        {
            // The value must be a JSON number; a quoted timestamp is not accepted here.
            var unix = DoubleUtf8Formatter.Default.Deserialize(ref reader);
            // Fractional seconds are passed through, so the result can keep sub-second precision.
            return DateTimeUtility.ConvertNixDateTime(unix);
        }
    }
}

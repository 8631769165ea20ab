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
    internal sealed class SpanNullableDateTimeFromDoubleConverter : ICustomJsonFormatter<DateTime?>
    {
        /// <summary>
        /// Default instance, which can be passed anywhere.
        /// </summary>
        public static readonly SpanNullableDateTimeFromDoubleConverter Default = new SpanNullableDateTimeFromDoubleConverter();

        /// <summary>
        /// Gets or sets the arguments for this formatter.
        /// It is runtime argument and cannot be part of type as we cache instances!
        /// </summary>
        public object Arguments { get; set; }

        /// <summary>
        /// Only reading from UTF-8 is supported.
        /// </summary>
        public void Serialize(ref JsonWriter<char> writer, DateTime? value)
        {
            throw new NotSupportedException($"{typeof(SpanNullableDateTimeFromDoubleConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        public DateTime? Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, DateTime? value)
        {
            throw new NotSupportedException($"{typeof(SpanNullableDateTimeFromDoubleConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        /// <summary>
        /// A JSON null is read as a null value before reading the number.
        /// </summary>
        public DateTime? Deserialize(ref JsonReader<byte> reader)
        {
            // The value must be a JSON number or null; otherwise the nullable result comes from the conversion
            // helper.
            if (reader.ReadIsNull())
            {
                return null;
            }

            var unix = DoubleUtf8Formatter.Default.Deserialize(ref reader);
            return DateTimeUtility.ConvertNullableNixDateTime(unix);
        }
    }
}

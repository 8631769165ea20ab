using System;
using SpanJson;
using SpanJson.Formatters;
using SpanJson.Helpers;
using Braroro.Utils;

namespace Braroro.JSON
{
    /// <summary>
    /// Custom span converter for a <see cref="T:System.DateTime"/> values from unix timestamp represented as <see cref="T:System.Int64"/> type.
    /// </summary>
    internal sealed class SpanNullableDateTimeFromLongConverter : ICustomJsonFormatter<DateTime?>
    {
        /// <summary>
        /// Default instance, which can be passed anywhere.
        /// </summary>
        public static readonly SpanNullableDateTimeFromLongConverter Default = new SpanNullableDateTimeFromLongConverter();

        /// <summary>
        /// Gets or sets the arguments for this formatter.
        /// It is runtime argument and cannot be part of type as we cache instances!
        /// </summary>
        public object Arguments { get; set; }

        public void Serialize(ref JsonWriter<char> writer, DateTime? value)
        {
            throw new NotSupportedException($"{typeof(SpanNullableDateTimeFromLongConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        public DateTime? Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, DateTime? value)
        {
            throw new NotSupportedException($"{typeof(SpanNullableDateTimeFromLongConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        public DateTime? Deserialize(ref JsonReader<byte> reader)
        {
            // JSON null is checked first because the Int64 formatter expects a number token.
            if (reader.ReadIsNull())
            {
                return null;
            }
            // The value must be a whole JSON number; a quoted or fractional timestamp is not
            // accepted.
            long unix = Int64Utf8Formatter.Default.Deserialize(ref reader);
            // A timestamp of 0 is treated as no date and gives null instead of the epoch.
            if (unix == 0L)
            {
                return null;
            }
            return DateTimeUtility.ConvertNullableNixDateTime(unix);
        }
    }
}

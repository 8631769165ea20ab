/*
 * Writes nullable decimals as JSON strings in invariant culture and reads them back through
 * NumericUtility. Serializing null writes an empty string, not a JSON null.
 */
using System;
using System.Buffers.Text;
using System.Globalization;
using SpanJson;
using SpanJson.Formatters;
using Braroro.Utils;

namespace Braroro.JSON {
    public sealed class SpanNullableDecimalConverter : ICustomJsonFormatter<decimal?> {
        public static readonly SpanNullableDecimalConverter Default = new();
        public static readonly NumberFormatInfo DecimalFormatInfo = new() { NumberDecimalSeparator = "." };

        public object Arguments { get; set; } = null!;

        public void Serialize(ref JsonWriter<char> writer, decimal? value) {
            // For 1234.5 the written text is "1234.5" whatever the machine's culture is.
            StringUtf16Formatter.Default.Serialize(ref writer, value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }

        public decimal? Deserialize(ref JsonReader<char> reader) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, decimal? value) {
            StringUtf8Formatter.Default.Serialize(ref writer, value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }

        /// <summary>
        /// A JSON null token is consumed and gives null; every other token is handed to
        /// NumericUtility.ParseDecimal with the reader positioned at it.
        /// </summary>
        public decimal? Deserialize(ref JsonReader<byte> reader) {
            if (reader.ReadIsNull()) {
                return null;
            }

            return NumericUtility.ParseDecimal(ref reader);
        }
    }
}

/*
 * Reads a JSON number, including exponent forms such as 1.5E-05, as a double and converts it to a
 * nullable decimal; only the UTF-8 reader is supported.
 */
using System;
using System.Globalization;
using SpanJson;

namespace Braroro.JSON {
    internal sealed class SpanNullableDecimalFromExponentialNumberConverter : ICustomJsonFormatter<decimal?> {
        public static readonly SpanNullableDecimalFromExponentialNumberConverter Default = new();

        public object Arguments { get; set; } = null!;

        public decimal? Deserialize(ref JsonReader<byte> reader) {
            if (reader.ReadIsNull()) {
                return null;
            }
            // Convert.ToDecimal throws OverflowException for NaN, infinity or magnitudes beyond
            // decimal's range.
            return Convert.ToDecimal(reader.ReadUtf8Double(), CultureInfo.InvariantCulture);
        }

        public decimal? Deserialize(ref JsonReader<char> reader) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, decimal? value) {
        }

        public void Serialize(ref JsonWriter<char> writer, decimal? value) {
        }
    }
}

/*
 * Reads a JSON string as a nullable DateTime, accepting numeric timestamps or date text; only the
 * UTF-8 Deserialize does work, while the other members throw NotSupportedException. Empty text and
 * a numeric zero both give null.
 */
using System;
using System.Buffers.Text;
using System.Globalization;
using SpanJson;
using Braroro.Utils;

namespace Braroro.JSON {
    internal sealed class SpanNullableDateTimeFromStringConverter : ICustomJsonFormatter<DateTime?> {
        public static readonly SpanNullableDateTimeFromStringConverter Default = new();

        public object Arguments { get; set; } = null!;

        public void Serialize(ref JsonWriter<char> writer, DateTime? value) {
            throw new NotSupportedException($"{typeof(SpanNullableDateTimeFromStringConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        public DateTime? Deserialize(ref JsonReader<char> reader) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, DateTime? value) {
            throw new NotSupportedException($"{typeof(SpanNullableDateTimeFromStringConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        public DateTime? Deserialize(ref JsonReader<byte> reader) {
            var span = reader.ReadStringSpan();
            if (span.IsEmpty) {
                return null;
            }

            // The whole text must parse as an integer; for "1.5" the parser consumes only "1" of 3
            // bytes, so control falls through to the double attempt.
            if (Utf8Parser.TryParse(span, out long longValue, out var consumedLong) && consumedLong == span.Length) {
                return longValue == 0 ? null : DateTimeUtility.ConvertNixDateTime(longValue);
            }

            if (Utf8Parser.TryParse(span, out double doubleValue, out var consumedDouble) && consumedDouble == span.Length) {
                return doubleValue == 0 ? null : DateTimeUtility.ConvertNixDateTime(doubleValue);
            }

            // UTF-8 decoding never yields more chars than bytes, so span.Length chars suffice.
            Span<char> chars = stackalloc char[span.Length];
            int length = System.Text.Encoding.UTF8.GetChars(span, chars);
            // AssumeUniversal with AdjustToUniversal gives a UTC result both for text without an
            // offset and for text with one; unparsable text gives null.
            return DateTime.TryParse(chars[..length], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dateTime) ? dateTime : null;
        }
    }
}

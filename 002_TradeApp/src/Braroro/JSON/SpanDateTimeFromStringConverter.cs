/*
 * Reads a DateTime from a JSON string that may hold a whole unix timestamp, a fractional one or
 * date text, and tries those forms in that order, so the first form that parses decides the
 * result. Writing is only supported through the UTF-16 writer, which emits round-trip "O" text;
 * the UTF-16 reader and UTF-8 writer throw.
 */
using System;
using System.Buffers.Text;
using System.Globalization;
using System.Text;
using SpanJson;
using SpanJson.Formatters;
using SpanJson.Helpers;
using Braroro.Utils;

namespace Braroro.JSON
{
    internal sealed class SpanDateTimeFromStringConverter : ICustomJsonFormatter<DateTime>
    {
        public static readonly SpanDateTimeFromStringConverter Default = new SpanDateTimeFromStringConverter();
        public object Arguments { get; set; }

        public void Serialize(ref JsonWriter<char> writer, DateTime value)
        {
            var dateTimeString = value.ToString("O", CultureInfo.InvariantCulture);
            writer.WriteUtf16String(dateTimeString);
        }

        public DateTime Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, DateTime value)
        {
            throw new NotSupportedException($"{typeof(SpanDateTimeFromStringConverter)} converter doesn't support serializing right now. Do it if needed");
        }

        public DateTime Deserialize(ref JsonReader<byte> reader)
        {
            // An empty string yields DateTime.MinValue rather than an error.
            ReadOnlySpan<byte> span = reader.ReadStringSpan();
            if (span.IsEmpty)
            {
                return DateTime.MinValue;
            }

            // Requiring every byte to be consumed sends "1700000000.5" on to the double branch,
            // because the integer parse stops at the dot and consumes only 10 of 12 bytes.
            if (Utf8Parser.TryParse(span, out long timestamp, out var consumed) && consumed == span.Length)
            {
                return DateTimeUtility.ConvertNixDateTime(timestamp);
            }

            if (Utf8Parser.TryParse(span, out double timestampDouble, out consumed) && consumed == span.Length)
            {
                return DateTimeUtility.ConvertNixDateTime(timestampDouble);
            }

            // UTF-8 never needs more UTF-16 chars than it has bytes, so a buffer of span.Length
            // chars is always large enough for the decode.
            Span<char> utf16Chars = stackalloc char[span.Length];
            var charCount = Encoding.UTF8.GetChars(span, utf16Chars);
            
            // Text without an offset is taken as UTC, and text with an offset is shifted to UTC,
            // so "2024-01-01T02:00:00+02:00" yields midnight UTC.
            if (DateTime.TryParse(utf16Chars.Slice(0, charCount), 
                                  CultureInfo.InvariantCulture,
                                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, 
                                  out var dateTime))
            {
                return dateTime;
            }

            // The raw text is put in the message so a bad payload can be found in logs.
            throw new FormatException("Value '" + Encoding.UTF8.GetString(span) + "' is not a valid date or unix timestamp.");
        }
    }
}

/*
 * SpanJson formatters for cloud configuration data, each with a shared static Default instance.
 * Enums are written by name and read case-insensitively. Date-times are written as UTC text to the
 * second, and colours as #AARRGGBB hex. A version number may arrive as an empty string, and a
 * drawing type may be null. The UTF-8 enum readers decode into a small stack buffer and then use
 * the same char-based parse as the UTF-16 readers. Null or unknown enum text becomes the default
 * value, except for the cloud config action, which throws. The colour formatter reads only UTF-8
 * and writes only UTF-16.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Avalonia.Media;
using SpanJson;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Core.Converters.JSON
{
    internal sealed class SpanCloudConfigEnumConverter<T> : ICustomJsonFormatter<T>
        where T : struct, Enum
    {
        public static readonly SpanCloudConfigEnumConverter<T> Default = new SpanCloudConfigEnumConverter<T>();

        public object? Arguments { get; set; }

        public void Serialize(ref JsonWriter<char> writer, T value)
        {
            // Only for BraroroPriceLevelTriggerType, the default (zero) value is written as JSON
            // null. On reading, DeserializeNullOrUnknown turns that null back into default, so the
            // value round-trips.
            if (typeof(T) == typeof(BraroroPriceLevelTriggerType) && EqualityComparer<T>.Default.Equals(value, default))
            {
                writer.WriteNull();
                return;
            }

            // A value with no named member prints as its number, for example "7". Parse accepts
            // that text but then rejects it with IsDefined, so it reads back as default.
            writer.WriteUtf16String(value.ToString());
        }

        public void Serialize(ref JsonWriter<byte> writer, T value)
        {
            if (typeof(T) == typeof(BraroroPriceLevelTriggerType) && EqualityComparer<T>.Default.Equals(value, default))
            {
                writer.WriteNull();
                return;
            }

            writer.WriteUtf8String(value.ToString());
        }

        public T Deserialize(ref JsonReader<char> reader)
        {
            if (reader.ReadIsNull())
            {
                return DeserializeNullOrUnknown();
            }

            return Parse(reader.ReadStringSpan());
        }

        public T Deserialize(ref JsonReader<byte> reader)
        {
            if (reader.ReadIsNull())
            {
                return DeserializeNullOrUnknown();
            }

            var utf8Value = reader.ReadStringSpan();
            // Text longer than 128 bytes counts as unknown, which also bounds the stackalloc
            // below. A UTF-8 string never decodes to more chars than it has bytes, so a buffer of
            // utf8Value.Length chars always suffices.
            if (utf8Value.Length > 128)
            {
                return DeserializeNullOrUnknown();
            }

            Span<char> charBuffer = stackalloc char[utf8Value.Length];
            int charCount = Encoding.UTF8.GetChars(utf8Value, charBuffer);
            return Parse(charBuffer[..charCount]);
        }

        private static T Parse(ReadOnlySpan<char> value)
        {
            // ignoreCase is true, so "buy" and "BUY" parse alike. IsDefined rejects numeric text
            // such as "7", which TryParse would accept even with no matching member.
            if (!Enum.TryParse<T>(value, true, out var result) || !Enum.IsDefined(result))
            {
                return DeserializeNullOrUnknown();
            }

            return result;
        }

        private static T DeserializeNullOrUnknown()
        {
            // For BraroroCloudConfigAction, null or unrecognised text fails the whole read with
            // FormatException rather than becoming the zero member.
            if (typeof(T) == typeof(BraroroCloudConfigAction))
            {
                throw new FormatException("Unsupported cloud configuration action.");
            }

            return default;
        }
    }

    internal sealed class SpanCloudLevelDateTimeConverter : ICustomJsonFormatter<DateTime>
    {
        public static readonly SpanCloudLevelDateTimeConverter Default = new SpanCloudLevelDateTimeConverter();

        public object? Arguments { get; set; }

        public void Serialize(ref JsonWriter<char> writer, DateTime value)
        {
            // Local times are shifted to UTC, while Utc and Unspecified values are written
            // unchanged. The format drops fractions and any offset, so 14:05:09.750 is written as
            // 14:05:09.
            if (value.Kind == DateTimeKind.Local)
            {
                value = value.ToUniversalTime();
            }

            writer.WriteUtf16String(value.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        public DateTime Deserialize(ref JsonReader<char> reader)
        {
            // Both readers hand off to the shared SpanDateTimeFromStringConverter, which does the
            // actual parsing.
            return Braroro.JSON.SpanDateTimeFromStringConverter.Default.Deserialize(ref reader);
        }

        public void Serialize(ref JsonWriter<byte> writer, DateTime value)
        {
            if (value.Kind == DateTimeKind.Local)
            {
                value = value.ToUniversalTime();
            }

            writer.WriteUtf8String(value.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        public DateTime Deserialize(ref JsonReader<byte> reader)
        {
            return Braroro.JSON.SpanDateTimeFromStringConverter.Default.Deserialize(ref reader);
        }
    }

    internal sealed class SpanColorFromStringConverter : SpanJson.ICustomJsonFormatter<Color>
    {
        public static readonly SpanColorFromStringConverter Default = new SpanColorFromStringConverter();

        public object? Arguments { get; set; }

        /// <summary>
        /// Accepts an optional '#' followed by exactly eight hex digits in AARRGGBB order. For
        /// example, "#80FF0000" gives 0x80FF0000, which is a=0x80, r=0xFF, g=0, b=0, a
        /// half-transparent red. Empty, wrong-length or non-hex input yields Transparent.
        /// </summary>
        public static Color Parse(in ReadOnlySpan<byte> span)
        {
            if (span.IsEmpty)
            {
                return Colors.Transparent;
            }

            var hexSpan = span;
            if (hexSpan[0] == (byte)'#')
            {
                hexSpan = hexSpan[1..];
            }

            if (hexSpan.Length != 8)
            {
                return Colors.Transparent;
            }

            // Non-ASCII bytes decode to '?', which then fails the hex parse and gives Transparent.
            var hexString = Encoding.ASCII.GetString(hexSpan);

            if (uint.TryParse(hexString, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var rgba))
            {
                byte a = (byte)((rgba >> 24) & 0xFF);
                byte r = (byte)((rgba >> 16) & 0xFF);
                byte g = (byte)((rgba >> 8) & 0xFF);
                byte b = (byte)(rgba & 0xFF);
                return Color.FromArgb(a, r, g, b);
            }

            return Colors.Transparent;
        }

        public void Serialize(ref JsonWriter<char> writer, Color value)
        {
            // Uppercase #AARRGGBB, the same layout that Parse reads.
            string hex = $"#{value.A:X2}{value.R:X2}{value.G:X2}{value.B:X2}";
            SpanJson.Formatters.StringUtf16Formatter.Default.Serialize(ref writer, hex);
        }

        /// <summary>
        /// Only UTF-16 writing and UTF-8 reading are implemented; the other two directions throw
        /// NotSupportedException.
        /// </summary>
        public Color Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, Color value)
        {
            throw new NotSupportedException();
        }

        public Color Deserialize(ref JsonReader<byte> reader)
        {
            var span = reader.ReadStringSpan();
            return Parse(span);
        }
    }

    internal sealed class SpanNullableCloudConfigVersionConverter : SpanJson.ICustomJsonFormatter<long?>
    {
        public static readonly SpanNullableCloudConfigVersionConverter Default = new SpanNullableCloudConfigVersionConverter();

        public object? Arguments { get; set; }

        /// <summary>
        /// A missing version is written as an empty string rather than JSON null, and Deserialize
        /// maps that back to null.
        /// </summary>
        public void Serialize(ref JsonWriter<char> writer, long? value)
        {
            if (value.HasValue)
            {
                writer.WriteInt64(value.Value);
            }
            else
            {
                writer.WriteUtf16String(string.Empty);
            }
        }

        public void Serialize(ref JsonWriter<byte> writer, long? value)
        {
            if (value.HasValue)
            {
                writer.WriteInt64(value.Value);
            }
            else
            {
                writer.WriteUtf8String(string.Empty);
            }
        }

        public long? Deserialize(ref JsonReader<char> reader)
        {
            if (reader.ReadIsNull())
            {
                return null;
            }

            // A string token must be empty and then means no version; any other text throws. A
            // non-string token is read as a 64-bit integer.
            if (reader.ReadNextToken() == JsonToken.String)
            {
                if (!reader.ReadStringSpan().IsEmpty)
                {
                    throw new FormatException("Cloud settings version must be a number or an empty string.");
                }
                return null;
            }

            return reader.ReadInt64();
        }

        public long? Deserialize(ref JsonReader<byte> reader)
        {
            if (reader.ReadIsNull())
            {
                return null;
            }

            if (reader.ReadNextToken() == JsonToken.String)
            {
                if (!reader.ReadStringSpan().IsEmpty)
                {
                    throw new FormatException("Cloud settings version must be a number or an empty string.");
                }
                return null;
            }

            return reader.ReadInt64();
        }
    }

    /// <summary>
    /// Unlike the generic enum formatter, a missing value is written as JSON null. Unknown names,
    /// or text over 128 bytes, read back as null instead of throwing.
    /// </summary>
    internal sealed class SpanNullableCloudDrawingTypeConverter : SpanJson.ICustomJsonFormatter<BraroroDrawingType?>
    {
        public static readonly SpanNullableCloudDrawingTypeConverter Default = new SpanNullableCloudDrawingTypeConverter();

        public object? Arguments { get; set; }

        public void Serialize(ref JsonWriter<char> writer, BraroroDrawingType? value)
        {
            if (value.HasValue)
            {
                writer.WriteUtf16String(value.Value.ToString());
            }
            else
            {
                writer.WriteNull();
            }
        }

        public void Serialize(ref JsonWriter<byte> writer, BraroroDrawingType? value)
        {
            if (value.HasValue)
            {
                writer.WriteUtf8String(value.Value.ToString());
            }
            else
            {
                writer.WriteNull();
            }
        }

        public BraroroDrawingType? Deserialize(ref JsonReader<char> reader)
        {
            if (reader.ReadIsNull())
            {
                return null;
            }

            return Parse(reader.ReadStringSpan());
        }

        public BraroroDrawingType? Deserialize(ref JsonReader<byte> reader)
        {
            if (reader.ReadIsNull())
            {
                return null;
            }

            var utf8Value = reader.ReadStringSpan();
            if (utf8Value.Length > 128)
            {
                return null;
            }

            Span<char> charBuffer = stackalloc char[utf8Value.Length];
            int charCount = Encoding.UTF8.GetChars(utf8Value, charBuffer);
            return Parse(charBuffer[..charCount]);
        }

        private static BraroroDrawingType? Parse(ReadOnlySpan<char> value)
        {
            if (!Enum.TryParse<BraroroDrawingType>(value, true, out var result) || !Enum.IsDefined(result))
            {
                return null;
            }

            return result;
        }
    }
}

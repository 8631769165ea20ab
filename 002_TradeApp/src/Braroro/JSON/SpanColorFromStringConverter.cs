/*
 * Converts Avalonia colours to and from JSON strings of the form "#AARRGGBB" for SpanJson. Writing
 * works only through the UTF-16 writer, and reading works only through the UTF-8 reader. The other
 * two directions throw NotSupportedException. Malformed text is parsed as transparent instead of
 * failing.
 */
using Avalonia.Media;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using SpanJson;
using SpanJson.Formatters;

namespace Braroro.JSON;

// Конвертер для Color. Позволяет использовать SpanJson вместо System.Text.Json.
internal sealed class SpanColorFromStringConverter : ICustomJsonFormatter<Color>
{
    public static readonly SpanColorFromStringConverter Default = new SpanColorFromStringConverter();
    private object _arguments;
    public object Arguments {
        get => _arguments;
        set => _arguments = value;
    }
    
    /// <summary>
    /// Accepts eight hex digits with an optional leading '#' (byte 35). Empty input, any other
    /// length or non-hex text gives Colors.Transparent. Example: "#80FF0000" parses to 0x80FF0000,
    /// which splits into A=0x80, R=0xFF, G=0 and B=0.
    /// </summary>
    public static Color Parse(in ReadOnlySpan<byte> span)
    {
        if (span.IsEmpty)
        {
            return Colors.Transparent;
        }

        var num = span;
        if (num[0] == 35)
        {
            num = num.Slice(1);
        }

        if (num.Length != 8)
        {
            return Colors.Transparent;
        }

        if (uint.TryParse(Encoding.ASCII.GetString(num), NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                out var result))
        {
            byte b = (byte)((result >> 24) & 0xFFu);
            byte b2 = (byte)((result >> 16) & 0xFFu);
            byte b3 = (byte)((result >> 8) & 0xFFu);
            byte b4 = (byte)(result & 0xFFu);
            return Color.FromArgb(b, b2, b3, b4);
        }

        return Colors.Transparent;
    }


    public void Serialize(ref JsonWriter<char> writer, Color value)
    {
        // Uppercase two-digit fields in alpha-first order, the same layout Parse reads back.
        var colorHex = $"#{value.A:X2}{value.R:X2}{value.G:X2}{value.B:X2}";
        StringUtf16Formatter.Default.Serialize(ref writer, colorHex);
    }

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
        var json = reader.ReadStringSpan();
        return Parse(in json);
    }
}

// Stand-in for the SpanJson package (not served): a JSON writer whose output is UTF-8 bytes
// (TSymbol = byte) or a UTF-16 string (TSymbol = char), with the members the terminal calls.
using System.Globalization;
using System.Text;

namespace SpanJson;

public ref struct JsonWriter<TSymbol> where TSymbol : struct
{
    private StringBuilder? _text;

    public JsonWriter(int initialSize)
    {
        if (typeof(TSymbol) != typeof(byte) && typeof(TSymbol) != typeof(char))
            throw new NotSupportedException($"{typeof(TSymbol)} is not a JSON symbol type.");
        _text = new StringBuilder(initialSize);
    }

    private StringBuilder Text => _text ??= new StringBuilder();

    /// <summary>What was written, as a string.</summary>
    public override string ToString() => Text.ToString();

    /// <summary>What was written, as UTF-8 bytes.</summary>
    public byte[] ToByteArray() => Encoding.UTF8.GetBytes(Text.ToString());

    public void WriteNull() => Text.Append("null");

    public void WriteBeginObject() => Text.Append('{');

    public void WriteEndObject() => Text.Append('}');

    public void WriteBeginArray() => Text.Append('[');

    public void WriteEndArray() => Text.Append(']');

    public void WriteValueSeparator() => Text.Append(',');

    public void WriteNameSeparator() => Text.Append(':');

    /// <summary>Two spaces per level.</summary>
    public void WriteIndentation(int count) => Text.Append(' ', count * 2);

    public void WriteNewLine() => Text.Append('\n');

    /// <summary>A quoted name and the ':' after it.</summary>
    public void WriteName(ReadOnlySpan<char> name)
    {
        WriteString(name);
        WriteNameSeparator();
    }

    /// <summary>A quoted, escaped string; null writes null.</summary>
    public void WriteString(string? value)
    {
        if (value is null) WriteNull();
        else WriteString(value.AsSpan());
    }

    private void WriteString(ReadOnlySpan<char> value)
    {
        var text = Text;
        text.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '"': text.Append("\\\""); break;
                case '\\': text.Append("\\\\"); break;
                case '\n': text.Append("\\n"); break;
                case '\r': text.Append("\\r"); break;
                case '\t': text.Append("\\t"); break;
                case '\b': text.Append("\\b"); break;
                case '\f': text.Append("\\f"); break;
                case < ' ': text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); break;
                default: text.Append(c); break;
            }
        }

        text.Append('"');
    }

    public void WriteUtf16String(string? value) => WriteString(value);

    public void WriteUtf8String(string? value) => WriteString(value);

    /// <summary>Writes the text as it is, without quotes or escapes.</summary>
    public void WriteUtf16Verbatim(string value) => Text.Append(value);

    public void WriteUtf8Verbatim(string value) => Text.Append(value);

    public void WriteInt64(long value) => Text.Append(value.ToString(CultureInfo.InvariantCulture));

    public void WriteInt32(int value) => Text.Append(value.ToString(CultureInfo.InvariantCulture));

    public void WriteDecimal(decimal value) => Text.Append(value.ToString(CultureInfo.InvariantCulture));

    /// <summary>Shortest round-trip text; NaN and infinities, which JSON lacks, are written as strings.</summary>
    public void WriteDouble(double value)
    {
        if (double.IsFinite(value)) Text.Append(value.ToString("R", CultureInfo.InvariantCulture));
        else WriteString(value.ToString(CultureInfo.InvariantCulture));
    }

    public void WriteBoolean(bool value) => Text.Append(value ? "true" : "false");
}

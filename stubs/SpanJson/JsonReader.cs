// Stand-in for the SpanJson package (not served): a forward-only JSON reader over UTF-8 bytes
// (TSymbol = byte) or UTF-16 chars (TSymbol = char), with the members the terminal calls.
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;

namespace SpanJson;

public ref struct JsonReader<TSymbol> where TSymbol : struct
{
    private readonly ReadOnlySpan<byte> _bytes;
    private readonly ReadOnlySpan<char> _chars;
    private readonly bool _utf8;
    private readonly int _length;
    private int _pos;

    public JsonReader(in ReadOnlySpan<TSymbol> input)
    {
        if (typeof(TSymbol) == typeof(byte))
        {
            _utf8 = true;
            _bytes = MemoryMarshal.Cast<TSymbol, byte>(input);
            _length = _bytes.Length;
        }
        else if (typeof(TSymbol) == typeof(char))
        {
            _chars = MemoryMarshal.Cast<TSymbol, char>(input);
            _length = _chars.Length;
        }
        else
        {
            throw new NotSupportedException($"{typeof(TSymbol)} is not a JSON symbol type.");
        }

        // A UTF-8 byte order mark is not JSON.
        if (_utf8 && _bytes.StartsWith("\uFEFF"u8)) _pos = 3;
    }

    /// <summary>Index of the next symbol to read.</summary>
    public readonly int Position => _pos;

    private readonly int At(int index) => _utf8 ? _bytes[index] : _chars[index];

    private int SkipWhitespace()
    {
        while (_pos < _length)
        {
            var c = At(_pos);
            if (c != ' ' && c != '\t' && c != '\n' && c != '\r') return c;
            _pos++;
        }

        return -1;
    }

    private readonly JsonParserException Error(string message) => new(message, _pos);

    /// <summary>Kind of the next token; nothing is consumed.</summary>
    public JsonToken ReadNextToken()
    {
        return SkipWhitespace() switch
        {
            -1 => JsonToken.None,
            '{' => JsonToken.BeginObject,
            '}' => JsonToken.EndObject,
            '[' => JsonToken.BeginArray,
            ']' => JsonToken.EndArray,
            ',' => JsonToken.ValueSeparator,
            ':' => JsonToken.NameSeparator,
            '"' => JsonToken.String,
            't' => JsonToken.True,
            'f' => JsonToken.False,
            'n' => JsonToken.Null,
            '-' or (>= '0' and <= '9') => JsonToken.Number,
            _ => throw Error("Unexpected symbol"),
        };
    }

    private void Expect(char symbol)
    {
        if (SkipWhitespace() != symbol) throw Error($"Expected '{symbol}'");
        _pos++;
    }

    public void ReadBeginArrayOrThrow() => Expect('[');

    public void ReadEndArrayOrThrow() => Expect(']');

    public void ReadBeginObjectOrThrow() => Expect('{');

    public void ReadEndObjectOrThrow() => Expect('}');

    /// <summary>True, having read it, when the next value is null; else reads nothing.</summary>
    public bool ReadIsNull()
    {
        if (SkipWhitespace() != 'n') return false;
        ReadLiteral("null");
        return true;
    }

    private void ReadLiteral(string literal)
    {
        if (_length - _pos < literal.Length) throw Error($"Expected {literal}");
        for (var i = 0; i < literal.Length; i++)
            if (At(_pos + i) != literal[i]) throw Error($"Expected {literal}");
        _pos += literal.Length;
    }

    /// <summary>True, having read ']', at the end of an array; else reads the ',' that must come
    /// before every element but the first (count counts the elements begun).</summary>
    public bool TryReadIsEndArrayOrValueSeparator(ref int count) => TryReadIsEndOrValueSeparator(']', ref count);

    /// <summary>As <see cref="TryReadIsEndArrayOrValueSeparator"/>, for the members of an object.</summary>
    public bool TryReadIsEndObjectOrValueSeparator(ref int count) => TryReadIsEndOrValueSeparator('}', ref count);

    private bool TryReadIsEndOrValueSeparator(char end, ref int count)
    {
        var c = SkipWhitespace();
        if (c == end)
        {
            _pos++;
            return true;
        }

        if (count++ > 0)
        {
            if (c != ',') throw Error($"Expected ',' or '{end}'");
            _pos++;
        }

        if (SkipWhitespace() == -1) throw Error("Unexpected end of data");
        return false;
    }

    /// <summary>Skips the next token: one separator or closing bracket, or a whole value.</summary>
    public void SkipNextSegment()
    {
        switch (SkipWhitespace())
        {
            case -1:
                throw Error("Unexpected end of data");
            case ',' or ':' or ']' or '}':
                _pos++;
                return;
            default:
                SkipValue();
                return;
        }
    }

    private void SkipValue()
    {
        var c = SkipWhitespace();
        switch (c)
        {
            case '{' or '[':
                var close = c == '{' ? '}' : ']';
                _pos++;
                var count = 0;
                while (!TryReadIsEndOrValueSeparator(close, ref count))
                {
                    if (close == '}')
                    {
                        ScanString(out _);
                        Expect(':');
                    }

                    SkipValue();
                }

                return;
            case '"':
                ScanString(out _);
                return;
            case 't':
                ReadLiteral("true");
                return;
            case 'f':
                ReadLiteral("false");
                return;
            case 'n':
                ReadLiteral("null");
                return;
            default:
                ScanNumber();
                return;
        }
    }

    /// <summary>Reads a quoted string; returns the index of its first symbol after the quote, and its
    /// raw length; escaped is true when it holds backslash escapes.</summary>
    private (int Start, int Length) ScanString(out bool escaped)
    {
        if (SkipWhitespace() != '"') throw Error("Expected string");
        var start = ++_pos;
        escaped = false;
        while (_pos < _length)
        {
            var c = At(_pos);
            if (c == '"')
            {
                _pos++;
                return (start, _pos - 1 - start);
            }

            if (c == '\\')
            {
                escaped = true;
                _pos++;
            }

            _pos++;
        }

        throw Error("Unterminated string");
    }

    private (int Start, int Length) ScanNumber()
    {
        var start = _pos;
        while (_pos < _length)
        {
            var c = At(_pos);
            if (c is (>= '0' and <= '9') or '-' or '+' or '.' or 'e' or 'E') _pos++;
            else break;
        }

        if (_pos == start) throw Error("Expected value");
        return (start, _pos - start);
    }

    private readonly string Text(int start, int length) =>
        _utf8 ? Encoding.UTF8.GetString(_bytes.Slice(start, length)) : new string(_chars.Slice(start, length));

    private readonly string Unescape(int start, int length)
    {
        var raw = Text(start, length);
        var sb = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            if (c != '\\')
            {
                sb.Append(c);
                continue;
            }

            if (++i >= raw.Length) throw new JsonParserException("Bad escape", start + i);
            switch (raw[i])
            {
                case '"': sb.Append('"'); break;
                case '\\': sb.Append('\\'); break;
                case '/': sb.Append('/'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'u' when i + 4 < raw.Length &&
                              ushort.TryParse(raw.AsSpan(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var code):
                    sb.Append((char)code);
                    i += 4;
                    break;
                default: throw new JsonParserException("Bad escape", start + i);
            }
        }

        return sb.ToString();
    }

    /// <summary>Reads a string value, unescaped; null for null.</summary>
    public string? ReadString()
    {
        switch (ReadNextToken())
        {
            case JsonToken.Null:
                ReadLiteral("null");
                return null;
            case JsonToken.String:
                var (start, length) = ScanString(out var escaped);
                return escaped ? Unescape(start, length) : Text(start, length);
            default:
                throw Error("Expected string");
        }
    }

    /// <summary>The symbols of a string value, unescaped (empty for null).</summary>
    public ReadOnlySpan<TSymbol> ReadStringSpan()
    {
        int start, length;
        switch (ReadNextToken())
        {
            case JsonToken.Null:
                ReadLiteral("null");
                return ReadOnlySpan<TSymbol>.Empty;
            case JsonToken.String:
                (start, length) = ScanString(out var escaped);
                if (escaped)
                {
                    var text = Unescape(start, length);
                    return _utf8
                        ? MemoryMarshal.Cast<byte, TSymbol>(Encoding.UTF8.GetBytes(text))
                        : MemoryMarshal.Cast<char, TSymbol>(text.AsSpan());
                }

                break;
            default:
                throw Error("Expected string");
        }

        return _utf8
            ? MemoryMarshal.Cast<byte, TSymbol>(_bytes.Slice(start, length))
            : MemoryMarshal.Cast<char, TSymbol>(_chars.Slice(start, length));
    }

    /// <summary><see cref="ReadStringSpan"/> of a UTF-8 reader.</summary>
    public ReadOnlySpan<byte> ReadUtf8StringSpan()
    {
        if (!_utf8) throw new NotSupportedException("Not a UTF-8 reader.");
        return MemoryMarshal.Cast<TSymbol, byte>(ReadStringSpan());
    }

    /// <summary>Reads a member name as written (escapes kept) and the ':' after it.</summary>
    public ReadOnlySpan<TSymbol> ReadEscapedNameSpan()
    {
        var (start, length) = ScanString(out _);
        Expect(':');
        return _utf8
            ? MemoryMarshal.Cast<byte, TSymbol>(_bytes.Slice(start, length))
            : MemoryMarshal.Cast<char, TSymbol>(_chars.Slice(start, length));
    }

    /// <summary>Reads a member name, unescaped, and the ':' after it.</summary>
    public string ReadEscapedName()
    {
        var (start, length) = ScanString(out var escaped);
        Expect(':');
        return escaped ? Unescape(start, length) : Text(start, length);
    }

    /// <summary>Reads a number token (not a quoted number).</summary>
    private string ReadNumberText()
    {
        if (ReadNextToken() != JsonToken.Number) throw Error("Expected number");
        var (s, l) = ScanNumber();
        return Text(s, l);
    }

    private T ParseNumber<T>(NumberStyles styles) where T : ISpanParsable<T>, INumberBase<T>
    {
        var position = _pos;
        var text = ReadNumberText();
        if (T.TryParse(text, styles, CultureInfo.InvariantCulture, out var value)) return value;
        throw new JsonParserException($"'{text}' is not a {typeof(T).Name}", position);
    }

    public long ReadInt64() => ParseNumber<long>(NumberStyles.AllowLeadingSign);

    public int ReadInt32() => ParseNumber<int>(NumberStyles.AllowLeadingSign);

    public decimal ReadDecimal() => ParseNumber<decimal>(NumberStyles.Float);

    public double ReadDouble() => ParseNumber<double>(NumberStyles.Float);

    /// <summary><see cref="ReadDouble"/> of a UTF-8 reader.</summary>
    public double ReadUtf8Double()
    {
        if (!_utf8) throw new NotSupportedException("Not a UTF-8 reader.");
        return ReadDouble();
    }

    public bool ReadBoolean()
    {
        switch (ReadNextToken())
        {
            case JsonToken.True:
                ReadLiteral("true");
                return true;
            case JsonToken.False:
                ReadLiteral("false");
                return false;
            default:
                throw Error("Expected true or false");
        }
    }
}

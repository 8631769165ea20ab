// Stand-in for the SpanJson package (not served): the built-in formatters the terminal calls by name.
namespace SpanJson.Formatters;

public sealed class StringUtf8Formatter : IJsonFormatter<string?, byte>
{
    public static readonly StringUtf8Formatter Default = new();

    public void Serialize(ref JsonWriter<byte> writer, string? value) => writer.WriteString(value);

    public string? Deserialize(ref JsonReader<byte> reader) => reader.ReadString();
}

public sealed class StringUtf16Formatter : IJsonFormatter<string?, char>
{
    public static readonly StringUtf16Formatter Default = new();

    public void Serialize(ref JsonWriter<char> writer, string? value) => writer.WriteString(value);

    public string? Deserialize(ref JsonReader<char> reader) => reader.ReadString();
}

/// <summary>An array of strings (null elements kept); null reads as null.</summary>
public sealed class StringUtf8ArrayFormatter : IJsonFormatter<string?[]?, byte>
{
    public static readonly StringUtf8ArrayFormatter Default = new();

    public void Serialize(ref JsonWriter<byte> writer, string?[]? value) => StringArrays.Write(ref writer, value);

    public string?[]? Deserialize(ref JsonReader<byte> reader) => StringArrays.Read(ref reader);
}

/// <summary>An array of strings (null elements kept); null reads as null.</summary>
public sealed class StringUtf16ArrayFormatter : IJsonFormatter<string?[]?, char>
{
    public static readonly StringUtf16ArrayFormatter Default = new();

    public void Serialize(ref JsonWriter<char> writer, string?[]? value) => StringArrays.Write(ref writer, value);

    public string?[]? Deserialize(ref JsonReader<char> reader) => StringArrays.Read(ref reader);
}

internal static class StringArrays
{
    internal static void Write<TSymbol>(ref JsonWriter<TSymbol> writer, string?[]? value) where TSymbol : struct
    {
        if (value is null)
        {
            writer.WriteNull();
            return;
        }

        writer.WriteBeginArray();
        for (var i = 0; i < value.Length; i++)
        {
            if (i > 0) writer.WriteValueSeparator();
            writer.WriteString(value[i]);
        }

        writer.WriteEndArray();
    }

    internal static string?[]? Read<TSymbol>(ref JsonReader<TSymbol> reader) where TSymbol : struct
    {
        if (reader.ReadIsNull()) return null;
        reader.ReadBeginArrayOrThrow();
        var list = new List<string?>();
        var count = 0;
        while (!reader.TryReadIsEndArrayOrValueSeparator(ref count)) list.Add(reader.ReadString());
        return list.ToArray();
    }
}

public sealed class Int32Utf8Formatter : IJsonFormatter<int, byte>
{
    public static readonly Int32Utf8Formatter Default = new();

    public void Serialize(ref JsonWriter<byte> writer, int value) => writer.WriteInt32(value);

    public int Deserialize(ref JsonReader<byte> reader) => reader.ReadInt32();
}

public sealed class Int64Utf8Formatter : IJsonFormatter<long, byte>
{
    public static readonly Int64Utf8Formatter Default = new();

    public void Serialize(ref JsonWriter<byte> writer, long value) => writer.WriteInt64(value);

    public long Deserialize(ref JsonReader<byte> reader) => reader.ReadInt64();
}

public sealed class DoubleUtf8Formatter : IJsonFormatter<double, byte>
{
    public static readonly DoubleUtf8Formatter Default = new();

    public void Serialize(ref JsonWriter<byte> writer, double value) => writer.WriteDouble(value);

    public double Deserialize(ref JsonReader<byte> reader) => reader.ReadDouble();
}

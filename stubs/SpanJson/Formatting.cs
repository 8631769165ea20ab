// Stand-in for the SpanJson package (not served): formatter interfaces, the custom-serializer
// attribute, token kinds and the parser exception, as the terminal calls them.
namespace SpanJson;

/// <summary>Any formatter.</summary>
public interface IJsonFormatter
{
}

/// <summary>Reads and writes one type with the readers and writers of one symbol type (byte: UTF-8, char: UTF-16).</summary>
public interface IJsonFormatter<T, TSymbol> : IJsonFormatter where TSymbol : struct
{
    void Serialize(ref JsonWriter<TSymbol> writer, T value);

    T Deserialize(ref JsonReader<TSymbol> reader);
}

/// <summary>A formatter named by <see cref="JsonCustomSerializerAttribute"/>: both symbol types, plus free arguments.</summary>
public interface ICustomJsonFormatter<T> : IJsonFormatter<T, byte>, IJsonFormatter<T, char>
{
    object? Arguments { get; set; }
}

/// <summary>Reads and writes the member or type it stands on through the named formatter
/// (its static <c>Default</c> instance where it has one).</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class JsonCustomSerializerAttribute : Attribute
{
    public JsonCustomSerializerAttribute(Type type)
    {
        Type = type;
    }

    public JsonCustomSerializerAttribute(Type type, object? arguments) : this(type)
    {
        Arguments = arguments;
    }

    public Type Type { get; }

    public object? Arguments { get; }
}

/// <summary><see cref="JsonCustomSerializerAttribute"/> with the formatter as a type argument.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class JsonCustomSerializerAttribute<TFormatter> : Attribute where TFormatter : IJsonFormatter
{
    public Type Type => typeof(TFormatter);
}

/// <summary>Kind of the next token of a reader.</summary>
public enum JsonToken
{
    None,
    BeginObject,
    EndObject,
    BeginArray,
    EndArray,
    ValueSeparator,
    NameSeparator,
    String,
    Number,
    True,
    False,
    Null,
}

/// <summary>Malformed or unexpected JSON; <see cref="Position"/> is the symbol index where reading stopped.</summary>
public sealed class JsonParserException : Exception
{
    public JsonParserException(string message, int position)
        : base($"{message} at position {position}")
    {
        Position = position;
    }

    public int Position { get; }
}

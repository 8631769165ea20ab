// Stand-in for the SpanJson package (not served): the serializer entry points the terminal calls.
// Reading and writing go through the resolver's formatters (SpanJson.Internal.TypeFormatters).
using SpanJson.Resolvers;

namespace SpanJson;

public static class JsonSerializer
{
    public static class Generic
    {
        /// <summary>JSON as UTF-8 bytes.</summary>
        public static class Utf8
        {
            public static byte[] Serialize<T>(T input) =>
                Serialize<T, IncludeNullsOriginalCaseResolver<byte>>(input);

            public static byte[] Serialize<T, TResolver>(T input)
                where TResolver : ResolverBase<byte, TResolver>, new()
            {
                var writer = new JsonWriter<byte>(256);
                ResolverBase<byte, TResolver>.Instance.GetFormatter<T>().Serialize(ref writer, input);
                return writer.ToByteArray();
            }

            public static T Deserialize<T>(byte[] input) =>
                Deserialize<T, IncludeNullsOriginalCaseResolver<byte>>(new ReadOnlySpan<byte>(input));

            public static T Deserialize<T>(in ReadOnlySpan<byte> input) =>
                Deserialize<T, IncludeNullsOriginalCaseResolver<byte>>(input);

            public static T Deserialize<T, TResolver>(in ReadOnlySpan<byte> input)
                where TResolver : ResolverBase<byte, TResolver>, new()
            {
                var reader = new JsonReader<byte>(input);
                return ResolverBase<byte, TResolver>.Instance.GetFormatter<T>().Deserialize(ref reader);
            }
        }

        /// <summary>JSON as UTF-16 strings.</summary>
        public static class Utf16
        {
            public static string Serialize<T>(T input) =>
                Serialize<T, IncludeNullsOriginalCaseResolver<char>>(input);

            public static string Serialize<T, TResolver>(T input)
                where TResolver : ResolverBase<char, TResolver>, new()
            {
                var writer = new JsonWriter<char>(256);
                ResolverBase<char, TResolver>.Instance.GetFormatter<T>().Serialize(ref writer, input);
                return writer.ToString();
            }

            public static T Deserialize<T>(string input) =>
                Deserialize<T, IncludeNullsOriginalCaseResolver<char>>(input.AsSpan());

            public static T Deserialize<T>(in ReadOnlySpan<char> input) =>
                Deserialize<T, IncludeNullsOriginalCaseResolver<char>>(input);

            public static T Deserialize<T, TResolver>(in ReadOnlySpan<char> input)
                where TResolver : ResolverBase<char, TResolver>, new()
            {
                var reader = new JsonReader<char>(input);
                return ResolverBase<char, TResolver>.Instance.GetFormatter<T>().Deserialize(ref reader);
            }
        }
    }

    /// <summary>Writes a value as its runtime type, so a derived type's members are written too.</summary>
    public static class NonGeneric
    {
        public static class Utf16
        {
            public static string Serialize(object input) =>
                (string)typeof(Generic.Utf16).GetMethods()
                    .First(method => method.Name == nameof(Generic.Utf16.Serialize) && method.GetGenericArguments().Length == 1)
                    .MakeGenericMethod(input.GetType()).Invoke(null, [input])!;
        }
    }
}

/*
 * Turns a JSON string into a T that is an enum or nullable enum by case-insensitive name match,
 * giving default(T), null for a nullable enum, on empty or unmatched text. Only the UTF-8
 * Deserialize does work.
 */
using System;
using System.Text;
using SpanJson;
using SpanJson.Formatters;

namespace Braroro.JSON {
    internal sealed class SpanNullableEnumFromStringConverter<T> : ICustomJsonFormatter<T> {
        public static readonly SpanNullableEnumFromStringConverter<T> Default = new();

        private static readonly Type EnumType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

        public object Arguments { get; set; } = null!;

        public void Serialize(ref JsonWriter<char> writer, T value) {
            throw new NotSupportedException($"{typeof(SpanNullableEnumFromStringConverter<T>)} converter doesn't support serializing right now. Do it if needed");
        }

        public T Deserialize(ref JsonReader<char> reader) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, T value) {
            throw new NotSupportedException($"{typeof(SpanNullableEnumFromStringConverter<T>)} converter doesn't support serializing right now. Do it if needed");
        }

        public T Deserialize(ref JsonReader<byte> reader) {
            var span = reader.ReadStringSpan();
            if (span.IsEmpty) {
                return default;
            }

            // A char buffer the size of the byte count is enough, since UTF-8 never decodes to
            // more chars than bytes.
            Span<char> chars = stackalloc char[span.Length];
            int length = Encoding.UTF8.GetChars(span, chars);

            var charSpan = chars[..length];
            // The true argument ignores case, so "sell" matches a member named Sell; Enum.TryParse
            // also accepts numeric text and comma-separated names.
            bool result = Enum.TryParse(EnumType, charSpan, true, out object? value);
            return result && value is not null ? (T)value : default;
        }
    }
}

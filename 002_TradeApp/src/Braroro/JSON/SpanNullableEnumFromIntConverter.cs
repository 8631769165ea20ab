/*
 * Turns a JSON integer into a T that is an enum or nullable enum; values with no matching member
 * become default(T), which is null for a nullable target. Only the UTF-8 Deserialize works.
 */
using System;
using SpanJson;
using SpanJson.Formatters;

namespace Braroro.JSON {
    internal sealed class SpanNullableEnumFromIntConverter<T> : ICustomJsonFormatter<T> where T : struct {
        public static readonly SpanNullableEnumFromIntConverter<T> Default = new();

        /// <summary>
        /// Unwraps Nullable&lt;E&gt; to E so the Enum methods receive the enum type itself.
        /// </summary>
        private static readonly Type EnumType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

        public object Arguments { get; set; } = null!;

        public void Serialize(ref JsonWriter<char> writer, T value) {
            throw new NotSupportedException($"{typeof(SpanNullableEnumFromIntConverter<T>)} converter doesn't support serializing right now. Do it if needed");
        }

        public T Deserialize(ref JsonReader<char> reader) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, T value) {
            throw new NotSupportedException($"{typeof(SpanNullableEnumFromIntConverter<T>)} converter doesn't support serializing right now. Do it if needed");
        }

        public T Deserialize(ref JsonReader<byte> reader) {
            var value = Int32Utf8Formatter.Default.Deserialize(ref reader);
            return ConvertToEnum(value);
        }

        private static T ConvertToEnum(int value) {
            try {
                // For an enum with members 0 and 1, an input of 7 returns default.
                if (!Enum.IsDefined(EnumType, value)) {
                    return default;
                }

                return (T)Enum.ToObject(EnumType, value);
            }
            catch {
                return default;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using SpanJson;
using SpanJson.Formatters;
using System.Text;

namespace Braroro.JSON
{
    /// <summary>
    /// Custom span converter for arrays of a <see cref="Enum" /> values which are presented as string in source JSON.
    /// It will ignore invalid enum values not presented in given <typeparamref name="TEnum" />.
    /// </summary>
    internal sealed class SpanEnumArrayFromStringConverter<TEnum> : ICustomJsonFormatter<TEnum[]>
        where TEnum : struct, Enum
    {
        /// <summary>
        /// Default instance, which can be passed anywhere.
        /// </summary>
        public static readonly SpanEnumArrayFromStringConverter<TEnum> Default = new SpanEnumArrayFromStringConverter<TEnum>();

        /// <summary>
        /// Gets or sets the arguments for this formatter.
        /// It is runtime argument and cannot be part of type as we cache instances!
        /// </summary>
        public object Arguments { get; set; }

        public void Serialize(ref JsonWriter<char> writer, TEnum[] value)
        {
            throw new NotSupportedException($"{typeof(SpanEnumArrayFromStringConverter<TEnum>)} converter doesn't support serializing right now. Do it if needed");
        }

        public TEnum[] Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, TEnum[] value)
        {
            throw new NotSupportedException($"{typeof(SpanEnumArrayFromStringConverter<TEnum>)} converter doesn't support serializing right now. Do it if needed");
        }

        /// <summary>
        /// Returns null for a JSON null, otherwise an array holding only the recognised values in
        /// source order.
        /// </summary>
        public TEnum[] Deserialize(ref JsonReader<byte> reader)
        {
            if (reader.ReadIsNull())
            {
                return null;
            }

            var collection = new List<TEnum>();
            var count = 0;
            // Throws if the value is neither null nor an array.
            reader.ReadBeginArrayOrThrow();
            while (!reader.TryReadIsEndArrayOrValueSeparator(ref count))
            {
                // Null items and names that do not match a defined member are skipped instead of
                // failing the whole array.
                if (!reader.ReadIsNull() && TryParseEnum(reader.ReadStringSpan(), out var e))
                {
                    collection.Add(e);
                }
            }

            return collection.ToArray();
        }

        /// <summary>
        /// Matching is case-insensitive.
        /// </summary>
        private static bool TryParseEnum(ReadOnlySpan<byte> span, out TEnum value)
        {
            value = default;
            if (span.IsEmpty)
            {
                return false;
            }

            // One UTF-16 char per UTF-8 byte is always enough for the decoded text.
            Span<char> utf16Chars = stackalloc char[span.Length];
            var charCount = Encoding.UTF8.GetChars(span, utf16Chars);
            // IsDefined rejects numeric text such as "42" that TryParse would accept for an
            // undefined value, so only named members get through.
            return Enum.TryParse(utf16Chars.Slice(0, charCount), true, out value) && Enum.IsDefined(value);
        }
    }
}

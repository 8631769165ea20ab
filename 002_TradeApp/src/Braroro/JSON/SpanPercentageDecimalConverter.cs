/*
 * Reads a decimal from a JSON string that may end in a percent sign; the sign is dropped and the
 * number is not scaled, so "12.5%" gives 12.5. Only the UTF-8 Deserialize works.
 */
using System;
using SpanJson;
using Braroro.Utils;

namespace Braroro.JSON {
    internal sealed class SpanPercentageDecimalConverter : ICustomJsonFormatter<decimal> {
        public static readonly SpanPercentageDecimalConverter Default = new();

        public object Arguments { get; set; } = null!;

        public decimal Deserialize(ref JsonReader<byte> reader) {
            var span = reader.ReadUtf8StringSpan();
            // Empty text gives zero; the type is not nullable, so there is no null result.
            if (span.IsEmpty) {
                return decimal.Zero;
            }

            bool percentageSignFinded = span[^1] == (byte)'%';
            if (percentageSignFinded) {
                span = span[..^1];
            }

            if (System.Buffers.Text.Utf8Parser.TryParse(span, out decimal result, out int consumedDouble) && consumedDouble == span.Length) {
                return result;
            }

            // Text the strict UTF-8 parser rejects, or only partly consumes, is decoded and given
            // to NumericUtility.ParseDecimal.
            var stringValue = System.Text.Encoding.UTF8.GetString(span);
            return NumericUtility.ParseDecimal(stringValue);
        }

        public decimal Deserialize(ref JsonReader<char> reader) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, decimal value) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<char> writer, decimal value) {
            throw new NotSupportedException();
        }
    }
}

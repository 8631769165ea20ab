/*
 * Parses a JSON string of digits with an optional dot into a RawDecimal built from all digits as
 * one long plus the count of digits after the dot. Only the UTF-8 Deserialize works.
 */
using System;
using SpanJson;

namespace Braroro.JSON {
    public sealed class SpanRawDecimalConverter : ICustomJsonFormatter<RawDecimal> {
        public static readonly SpanRawDecimalConverter Default = new();

        public object Arguments { get; set; } = null!;

        public static RawDecimal Parse(in ReadOnlySpan<byte> input) {
            int separatorIndex = input.IndexOf((byte)'.');
            if (separatorIndex == -1) {
                separatorIndex = input.Length;
            }

            long value = 0;
            for (int i = 0; i < separatorIndex; i++) {
                // Each byte is read as a digit by subtracting '0'.
                value = (value * 10) + (input[i] - '0');
            }

            // For "12.345": dot at 2, integer part 12, decimals 3, value 12345, giving
            // RawDecimal(12345, 3). For "42" the index equals the length, decimals is -1, the loop
            // is skipped and Math.Max makes the count 0.
            int decimals = input.Length - separatorIndex - 1;
            int start = separatorIndex + 1;
            for (int i = 0; i < decimals; i++) {
                value = (value * 10) + (input[start + i] - '0');
            }

            return new RawDecimal(value, (byte)Math.Max(decimals, 0));
        }

        public void Serialize(ref JsonWriter<char> writer, RawDecimal value) {
            throw new NotSupportedException();
        }

        public RawDecimal Deserialize(ref JsonReader<char> reader) {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, RawDecimal value) {
            throw new NotSupportedException();
        }

        public RawDecimal Deserialize(ref JsonReader<byte> reader) {
            var span = reader.ReadStringSpan();
            return Parse(span);
        }
    }
}

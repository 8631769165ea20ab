using System.Buffers.Text;
using System.Globalization;
using SpanJson;
using SpanJson.Formatters;
using SpanJson.Helpers;
using System;
using Braroro.Utils;

namespace Braroro.JSON
{
    /// <summary>
    /// Writes decimals as quoted invariant-culture strings, so "1.5" is written, never "1,5".
    /// </summary>
    public sealed class SpanDecimalConverter : ICustomJsonFormatter<decimal>
    {
        public static readonly SpanDecimalConverter Default = new SpanDecimalConverter();
        public object Arguments { get; set; }

        public void Serialize(ref JsonWriter<char> writer, decimal value)
        {
            StringUtf16Formatter.Default.Serialize(ref writer, value.ToString(CultureInfo.InvariantCulture));
        }

        public decimal Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        public void Serialize(ref JsonWriter<byte> writer, decimal value)
        {
            StringUtf8Formatter.Default.Serialize(ref writer, value.ToString(CultureInfo.InvariantCulture));
        }

        public decimal Deserialize(ref JsonReader<byte> reader)
        {
            // Reading is delegated entirely, including how empty or quoted input is handled.
            return NumericUtility.ParseDecimal(ref reader);
        }
    }

    /// <summary>
    /// Custom span converter for a <see cref="T:System.Decimal" /> values which are stored in JSON as exponential number type.
    /// </summary>
    internal sealed class SpanDecimalFromExponentialNumberConverter : ICustomJsonFormatter<decimal>
    {
        /// <summary>
        /// Default instance, which can be passed anywhere.
        /// </summary>
        public static readonly SpanDecimalFromExponentialNumberConverter Default = new SpanDecimalFromExponentialNumberConverter();

        /// <summary>
        /// Gets or sets the arguments for this formatter.
        /// It is runtime argument and cannot be part of type as we cache instances!
        /// </summary>
        public object Arguments { get; set; }

        /// <summary>
        /// Reads a JSON number such as 1.5E-3 through double, so precision is limited to that of
        /// double before conversion.
        /// </summary>
        public decimal Deserialize(ref JsonReader<byte> reader)
        {
            double doubleValue = reader.ReadUtf8Double();
            // Values outside the decimal range make Convert.ToDecimal throw OverflowException.
            return Convert.ToDecimal(doubleValue, CultureInfo.InvariantCulture);
        }

        public decimal Deserialize(ref JsonReader<char> reader)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writing does nothing, so no value text is produced for this property.
        /// </summary>
        public void Serialize(ref JsonWriter<byte> writer, decimal value)
        {
        }

        public void Serialize(ref JsonWriter<char> writer, decimal value)
        {
        }
    }
}

/*
 * Turns a Bybit kline, given as a UTF-8 JSON array of seven string elements, into a BybitKline by
 * reading the elements in a fixed order. Only the byte-reader Deserialize is implemented. The
 * char-reader overload and both Serialize overloads throw NotSupportedException. The static
 * constructor creates a shared Default instance.
 */
using SpanJson;
using System;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using System.Globalization;
using Braroro.Utils;
using Braroro.JSON;

namespace TradeApp.TradingSystem.Exchanges.Bybit.JsonFormatters
{
    internal sealed class BybitKlineFormatter : ICustomJsonFormatter<BybitKline>
    {
        public static readonly NumberFormatInfo DecimalFormatInfo;

        public static BybitKlineFormatter Default;

        private object _arguments;

        public object Arguments
        {
            get
            {
                return _arguments;
            }
            set
            {
                _arguments = value;
            }
        }

        /// <summary>
        /// Position decides the field: element 0 is the open time, followed by open, high, low,
        /// close, volume and turnover. Every element must be a JSON string, numbers included. For
        /// ["1700000000000","10.5","11","10","10.8","3","32.4"], openTime is 1700000000000 and
        /// close is 10.8. An eighth element makes ReadEndArrayOrThrow fail.
        /// </summary>
        public BybitKline Deserialize(ref JsonReader<byte> reader)
        {
            reader.ReadBeginArrayOrThrow();
            var span = reader.ReadUtf8StringSpan();
            var openTime = global::Braroro.JSON.SpanLongFromStringConverter.Parse(in span);

            // SkipNextSegment runs between each pair of reads, before the next element is read.
            reader.SkipNextSegment();

            span = reader.ReadUtf8StringSpan();
            var open = NumericUtility.ParseDecimal(ref span);

            reader.SkipNextSegment();

            span = reader.ReadUtf8StringSpan();
            var high = NumericUtility.ParseDecimal(ref span);

            reader.SkipNextSegment();

            span = reader.ReadUtf8StringSpan();
            var low = NumericUtility.ParseDecimal(ref span);

            reader.SkipNextSegment();

            span = reader.ReadUtf8StringSpan();
            var close = NumericUtility.ParseDecimal(ref span);

            reader.SkipNextSegment();

            span = reader.ReadUtf8StringSpan();
            var volume = NumericUtility.ParseDecimal(ref span);

            reader.SkipNextSegment();

            span = reader.ReadUtf8StringSpan();
            var turnover = NumericUtility.ParseDecimal(ref span);

            reader.ReadEndArrayOrThrow();

            return new BybitKline(openTime, open, high, low, close, volume, turnover);
        }

        public BybitKline Deserialize(ref JsonReader<char> reader) => throw new NotSupportedException();

        public void Serialize(ref JsonWriter<byte> writer, BybitKline value) => throw new NotSupportedException();

        public void Serialize(ref JsonWriter<char> writer, BybitKline value) => throw new NotSupportedException();


        /// <summary>
        /// DecimalFormatInfo, which uses "." as the decimal separator, is assigned before Default
        /// is created.
        /// </summary>
        static BybitKlineFormatter()
        {
            DecimalFormatInfo = new System.Globalization.NumberFormatInfo() { NumberDecimalSeparator = "." };
            Default = new BybitKlineFormatter();
        }
    }
}

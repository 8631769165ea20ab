/*
 * Turns a UTF-8 JSON array of kline rows into a BinanceAlphaKlineData. Only the byte reader is
 * supported; the char reader and both writers throw NotSupportedException. Each row is an array of
 * twelve values read in a fixed position order, and eight of them are kept in a
 * BinanceAlphaKlineItem.
 */
using SpanJson;
using System.Runtime.CompilerServices;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.Exceptions;
using TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.REST;
using Braroro.JSON;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha.JsonFormatters;

sealed class BinanceAlphaKlineDataFormatter : ICustomJsonFormatter<BinanceAlphaKlineData>
{
    /// <summary>
    /// Shared instance. The formatter keeps no parsing state between calls, only Arguments.
    /// </summary>
    public static readonly BinanceAlphaKlineDataFormatter Default = new();

    object arguments;

    public object Arguments
    {
        get => arguments;
        set => arguments = value;
    }

    public void Serialize(
        ref JsonWriter<byte> writer,
        BinanceAlphaKlineData value) => throw new NotSupportedException();

    public BinanceAlphaKlineData Deserialize(
        ref JsonReader<byte> reader)
    {
        // A JSON null yields null rather than an empty result, while an empty outer array yields a
        // result with no items.
        if (reader.ReadIsNull())
            return null;

        var result = new BinanceAlphaKlineData();
        var count = 0;

        reader.ReadBeginArrayOrThrow();
        // A parse error is passed on to the caller, so no partial list is returned.
        try
        {
            // The reader uses count to expect a comma before each row after the first. The loop
            // stops at the outer array's closing bracket.
            while (!reader.TryReadIsEndArrayOrValueSeparator(ref count))
            {
                reader.ReadBeginArrayOrThrow();

                // Every numeric field is expected as a JSON string and is parsed from its UTF-8
                // span.
                var span = reader.ReadUtf8StringSpan();
                var openTime = SpanLongFromStringConverter.Parse(in span);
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
                var closeTime = SpanLongFromStringConverter.Parse(in span);
                reader.SkipNextSegment();

                span = reader.ReadUtf8StringSpan();
                // The eighth value is parsed and its result dropped, and so are the tenth and
                // eleventh values below.
                NumericUtility.ParseDecimal(ref span);
                reader.SkipNextSegment();

                span = reader.ReadUtf8StringSpan();
                var tradesCount = SpanIntFromStringConverter.Parse(in span);
                reader.SkipNextSegment();

                span = reader.ReadUtf8StringSpan();
                NumericUtility.ParseDecimal(ref span);
                reader.SkipNextSegment();

                span = reader.ReadUtf8StringSpan();
                NumericUtility.ParseDecimal(ref span);
                reader.SkipNextSegment();

                // The twelfth value is read as a string and ignored. The row must then close, so a
                // row with more than twelve values throws.
                reader.ReadString();
                reader.ReadEndArrayOrThrow();

                // volume is passed last to match the item constructor's parameter order, not its
                // position in the row.
                result.KlineData.Add(new BinanceAlphaKlineItem(openTime, open, high, low, close, closeTime, tradesCount, volume));
            }
        }
        catch (JsonParserException)
        {
            throw;
        }

        return result;
    }

    public void Serialize(
        ref JsonWriter<char> writer,
        BinanceAlphaKlineData value) => throw new NotSupportedException();

    public BinanceAlphaKlineData Deserialize(
        ref JsonReader<char> reader) => throw new NotSupportedException();
}

/*
 * Reads a JSON array of kline rows into a BinanceKlineData, where each row is itself an array read
 * strictly by position; only the byte-reader Deserialize does work. Integers are read directly,
 * and quoted prices and volumes are parsed to decimal before each row becomes one
 * BinanceKlineItem.
 */
using System;
using System.Runtime.CompilerServices;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using Braroro.Utils;

namespace TradeApp.TradingSystem.Exchanges.Binance.JsonFormatters;

internal sealed class BinanceKlineDataFormatter : ICustomJsonFormatter<BinanceKlineData>
{
    public static readonly BinanceKlineDataFormatter Default = new();

    #region Implementation of ICustomJsonFormatter

    public object Arguments { get; set; }

    public void Serialize(ref JsonWriter<byte> writer, BinanceKlineData value) => throw new NotSupportedException();

    public BinanceKlineData Deserialize(ref JsonReader<byte> reader)
    {
        // A JSON null gives a null result, not an empty BinanceKlineData.
        if (reader.ReadIsNull())
            return null;

        var klines = new BinanceKlineData();
        var index = 0;

        reader.ReadBeginArrayOrThrow();

        try
        {
            // index is passed by reference so the reader can tell the first row from later ones;
            // an empty outer array yields an object with no items.
            while (!reader.TryReadIsEndArrayOrValueSeparator(ref index))
            {
                reader.ReadBeginArrayOrThrow();

                // The reads run open time, open, high, low, close, volume, close time, quote
                // volume, trade count, two more decimals and then a string, each after a
                // SkipNextSegment, so adding or reordering one read shifts every later field.
                var openTime = reader.ReadInt64();
                reader.SkipNextSegment();
                var byteSpan = reader.ReadUtf8StringSpan();
                // Prices arrive quoted, so a value such as "0.0150" is taken as its UTF-8 span and
                // parsed to 0.0150m.
                var open = NumericUtility.ParseDecimal(ref byteSpan);

                reader.SkipNextSegment();
                byteSpan = reader.ReadUtf8StringSpan();
                var high = NumericUtility.ParseDecimal(ref byteSpan);

                reader.SkipNextSegment();
                byteSpan = reader.ReadUtf8StringSpan();
                var low = NumericUtility.ParseDecimal(ref byteSpan);

                reader.SkipNextSegment();
                byteSpan = reader.ReadUtf8StringSpan();
                var close = NumericUtility.ParseDecimal(ref byteSpan);

                reader.SkipNextSegment();
                byteSpan = reader.ReadUtf8StringSpan();
                var volume = NumericUtility.ParseDecimal(ref byteSpan);

                reader.SkipNextSegment();
                var closeTime = reader.ReadInt64();

                reader.SkipNextSegment();
                byteSpan = reader.ReadUtf8StringSpan();
                var quoteVolume = NumericUtility.ParseDecimal(ref byteSpan);

                reader.SkipNextSegment();
                var tradesCount = reader.ReadInt32();

                reader.SkipNextSegment();
                byteSpan = reader.ReadUtf8StringSpan();
                var volumeBase = NumericUtility.ParseDecimal(ref byteSpan);

                reader.SkipNextSegment();
                byteSpan = reader.ReadUtf8StringSpan();
                var quoteVolumeBase = NumericUtility.ParseDecimal(ref byteSpan);

                reader.SkipNextSegment();
                // The twelfth element is read as a string and discarded, leaving
                // ReadEndArrayOrThrow at the row's closing bracket.
                reader.ReadString();

                reader.ReadEndArrayOrThrow();

                // Only these eight values reach the item, with volume passed last after
                // tradesCount.
                klines.KlineData.Add(new BinanceKlineItem(openTime, open, high, low, close, closeTime,
                    tradesCount, volume));
            }
        }
        catch (JsonParserException)
        {
            throw;
        }

        return klines;
    }

    public void Serialize(ref JsonWriter<char> writer, BinanceKlineData value) => throw new NotSupportedException();

    public BinanceKlineData Deserialize(ref JsonReader<char> reader) => throw new NotSupportedException();

    #endregion
}

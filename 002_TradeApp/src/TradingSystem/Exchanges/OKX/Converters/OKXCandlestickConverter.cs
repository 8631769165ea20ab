/*
 * Turns one OKX candlestick, sent as a JSON array of strings, into an OKXCandlestick for both
 * UTF-8 and UTF-16 readers; serialization is not supported. Each read overload first loads the
 * whole array as a string[] with the matching SpanJson formatter, and DeserializeArray then maps
 * positions to fields.
 */
using System;
using System.Globalization;
using SpanJson;
using Braroro.JSON;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

namespace TradeApp.TradingSystem.Exchanges.OKX.Converters;

internal sealed class OKXCandlestickConverter : ICustomJsonFormatter<OKXCandlestick>
{
    public static readonly OKXCandlestickConverter Default = new();
    public object Arguments { get; set; }

    public OKXCandlestick Deserialize(ref JsonReader<byte> reader)
        => DeserializeArray(SpanJson.Formatters.StringUtf8ArrayFormatter.Default.Deserialize(ref reader));

    public OKXCandlestick Deserialize(ref JsonReader<char> reader)
        => DeserializeArray(SpanJson.Formatters.StringUtf16ArrayFormatter.Default.Deserialize(ref reader));

    public void Serialize(ref JsonWriter<byte> writer, OKXCandlestick value)
        => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, OKXCandlestick value)
        => throw new NotSupportedException();

    /// <summary>
    /// Needs at least nine elements or indexing throws; any extra elements are ignored. Index 0 is
    /// parsed as an invariant-culture long, indexes 1 to 7 as decimals, and index 8 through
    /// SpanBoolFromStringConverter.
    /// </summary>
    private static OKXCandlestick DeserializeArray(string[] a) =>
        new(
            time: Convert.ToInt64(a[0], CultureInfo.InvariantCulture),
            openPrice: NumericUtility.ParseDecimal(a[1]),
            highPrice: NumericUtility.ParseDecimal(a[2]),
            lowPrice: NumericUtility.ParseDecimal(a[3]),
            closePrice: NumericUtility.ParseDecimal(a[4]),
            volume: NumericUtility.ParseDecimal(a[5]),
            volumeCurrency: NumericUtility.ParseDecimal(a[6]),
            volumeCurrencyQuote: NumericUtility.ParseDecimal(a[7]),
            confirm: SpanBoolFromStringConverter.Parse(a[8]));
}

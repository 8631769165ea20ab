/*
 * Turns a Bitget spot kline, sent as a JSON array of strings, into a BitgetKline for SpanJson.
 * Both UTF-8 and UTF-16 input are read with the library's string-array formatters and handed to
 * CreateModel. Writing is not supported, and both Serialize overloads throw NotSupportedException.
 */
using System;
using System.Globalization;
using SpanJson;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;

namespace TradeApp.TradingSystem.Exchanges.Bitget.Converters;

internal sealed class BitgetSpotKlineConverter : ICustomJsonFormatter<BitgetKline>
{
    public static readonly NumberFormatInfo DecimalFormatInfo = new()
    {
        NumberDecimalSeparator = ".",
    };

    public static BitgetSpotKlineConverter Default;
    public object Arguments { get; set; } = null!;

    public BitgetKline Deserialize(ref JsonReader<byte> reader) => CreateModel(SpanJson.Formatters.StringUtf8ArrayFormatter.Default.Deserialize(ref reader));

    public BitgetKline Deserialize(ref JsonReader<char> reader) => CreateModel(SpanJson.Formatters.StringUtf16ArrayFormatter.Default.Deserialize(ref reader));

    public void Serialize(ref JsonWriter<byte> writer, BitgetKline value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, BitgetKline value) => throw new NotSupportedException();

    /// <summary>
    /// Elements 0 to 6 go to the constructor in their array order. Any elements after the seventh
    /// are ignored, and an array with fewer than seven throws IndexOutOfRangeException.
    /// </summary>
    private static BitgetKline CreateModel(string[] values) => new(
        values[0],
        values[1],
        values[2],
        values[3],
        values[4],
        values[5],
        values[6]);

    static BitgetSpotKlineConverter() => Default = new BitgetSpotKlineConverter();
}

/*
 * Builds a GateIoSpotKline from a JSON array of strings in either UTF-8 or UTF-16. The array is
 * read with SpanJson's string-array formatters, and CreateModel reorders its elements to match the
 * constructor. Serialising throws NotSupportedException.
 */
using System;
using System.Globalization;
using SpanJson;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

namespace TradeApp.TradingSystem.Exchanges.GateIo.Converters;

internal sealed class GateIoSpotKlineConverter : ICustomJsonFormatter<GateIoSpotKline>
{
    public static readonly NumberFormatInfo DecimalFormatInfo = new()
    {
        NumberDecimalSeparator = ".",
    };

    public static GateIoSpotKlineConverter Default;
    public object Arguments { get; set; } = null!;

    public GateIoSpotKline Deserialize(ref JsonReader<byte> reader) => CreateModel(SpanJson.Formatters.StringUtf8ArrayFormatter.Default.Deserialize(ref reader));

    public GateIoSpotKline Deserialize(ref JsonReader<char> reader) => CreateModel(SpanJson.Formatters.StringUtf16ArrayFormatter.Default.Deserialize(ref reader));

    public void Serialize(ref JsonWriter<byte> writer, GateIoSpotKline value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, GateIoSpotKline value) => throw new NotSupportedException();

    /// <summary>
    /// The array order differs from the constructor's. For ["a","b","c","d","e","f","g","h"] the
    /// constructor receives a, f, d, e, c, g, b, h. At least eight elements are needed because
    /// index 7 is read, else IndexOutOfRangeException.
    /// </summary>
    private static GateIoSpotKline CreateModel(string[] values) => new(
        values[0],
        values[5],
        values[3],
        values[4],
        values[2],
        values[6],
        values[1],
        values[7]);

    static GateIoSpotKlineConverter() => Default = new GateIoSpotKlineConverter();
}

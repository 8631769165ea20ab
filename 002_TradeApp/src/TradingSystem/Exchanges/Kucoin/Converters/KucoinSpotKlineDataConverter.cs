/*
 * Converts a Kucoin spot kline, delivered as a JSON array of strings, into a KucoinSpotKlineData.
 * Both reader encodings collect the strings with SpanJson's string-array formatters and pass them
 * to CreateModel. Serialising throws NotSupportedException.
 */
using System;
using System.Globalization;
using SpanJson;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

namespace TradeApp.TradingSystem.Exchanges.Kucoin.Converters;

internal sealed class KucoinSpotKlineDataConverter : ICustomJsonFormatter<KucoinSpotKlineData>
{
    public static readonly NumberFormatInfo DecimalFormatInfo = new()
    {
        NumberDecimalSeparator = ".",
    };

    public static KucoinSpotKlineDataConverter Default;
    public object Arguments { get; set; } = null!;

    public KucoinSpotKlineData Deserialize(ref JsonReader<byte> reader) => CreateModel(SpanJson.Formatters.StringUtf8ArrayFormatter.Default.Deserialize(ref reader));

    public KucoinSpotKlineData Deserialize(ref JsonReader<char> reader) => CreateModel(SpanJson.Formatters.StringUtf16ArrayFormatter.Default.Deserialize(ref reader));

    public void Serialize(ref JsonWriter<byte> writer, KucoinSpotKlineData value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, KucoinSpotKlineData value) => throw new NotSupportedException();

    /// <summary>
    /// The first six elements map to the constructor in array order, and any further elements are
    /// ignored. An array shorter than six throws IndexOutOfRangeException.
    /// </summary>
    private static KucoinSpotKlineData CreateModel(string[] values) => new(
        values[0],
        values[1],
        values[2],
        values[3],
        values[4],
        values[5]);

    static KucoinSpotKlineDataConverter() => Default = new KucoinSpotKlineDataConverter();
}

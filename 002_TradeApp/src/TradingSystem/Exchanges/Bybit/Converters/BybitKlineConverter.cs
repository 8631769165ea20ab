/*
 * Builds a BybitKline from a JSON array of strings for SpanJson. UTF-8 and UTF-16 readers first
 * collect the array through the matching string-array formatter and then share CreateModel.
 * Serialising in either encoding throws NotSupportedException.
 */
using System;
using System.Globalization;
using SpanJson;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;

namespace TradeApp.TradingSystem.Exchanges.Bybit.Converters;

internal sealed class BybitKlineConverter : ICustomJsonFormatter<BybitKline>
{
    public static readonly NumberFormatInfo DecimalFormatInfo = new()
    {
        NumberDecimalSeparator = ".",
    };

    public static BybitKlineConverter Default;
    public object Arguments { get; set; } = null!;

    public BybitKline Deserialize(ref JsonReader<byte> reader) => CreateModel(SpanJson.Formatters.StringUtf8ArrayFormatter.Default.Deserialize(ref reader));

    public BybitKline Deserialize(ref JsonReader<char> reader) => CreateModel(SpanJson.Formatters.StringUtf16ArrayFormatter.Default.Deserialize(ref reader));

    public void Serialize(ref JsonWriter<byte> writer, BybitKline value) => throw new NotSupportedException();

    public void Serialize(ref JsonWriter<char> writer, BybitKline value) => throw new NotSupportedException();

    /// <summary>
    /// The constructor takes elements 0 to 6 unchanged and in order, so the array must hold at
    /// least seven strings or an IndexOutOfRangeException is thrown; surplus trailing elements are
    /// dropped.
    /// </summary>
    private static BybitKline CreateModel(string[] values) => new(
        values[0],
        values[1],
        values[2],
        values[3],
        values[4],
        values[5],
        values[6]);

    static BybitKlineConverter() => Default = new BybitKlineConverter();
}

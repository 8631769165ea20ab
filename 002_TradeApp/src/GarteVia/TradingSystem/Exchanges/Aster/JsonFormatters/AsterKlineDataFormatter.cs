using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using System;
using SpanJson;
using Braroro.Utils;

namespace GarteVia.TradingSystem.Exchanges.Aster.JsonFormatters;

/// <summary>
/// Высокопроизводительный форматтер для десериализации массива свечей Aster.
/// Формат: [[time, open, high, low, close, volume, ...], ...]
/// Не использует StreamReader/BufferedStream за ненадобностью и прямо парсит Span'ы.
/// </summary>
internal sealed class AsterKlineDataFormatter : ICustomJsonFormatter<AsterKlineData>
{
    public static readonly AsterKlineDataFormatter Default = new();

    private object? _arguments;
    public object? Arguments
    {
        get => _arguments;
        set => _arguments = value;
    }

    public void Serialize(ref JsonWriter<byte> writer, AsterKlineData value)
    {
        throw new NotSupportedException();
    }

    public AsterKlineData? Deserialize(ref JsonReader<byte> reader)
    {
        // A JSON null yields null rather than an empty result.
        if (reader.ReadIsNull())
            return null;

        var result = new AsterKlineData();
        int state = 0;

        reader.ReadBeginArrayOrThrow();
        try
        {
            // The state value tracks whether a comma or the closing bracket is expected between
            // candles; it must stay the same variable across iterations.
            while (!reader.TryReadIsEndArrayOrValueSeparator(ref state))
            {
                // Читаем начало массива свечи
                reader.ReadBeginArrayOrThrow();

                // Fields are read strictly by position, so the order of reads must match the array
                // layout; inserting or dropping a read shifts every later field.
                var time = reader.ReadInt64(); // 0
                reader.SkipNextSegment(); // Пропускаем запятую между time и open

                // Prices and volumes arrive as quoted strings, hence the span read followed by
                // decimal parsing rather than a numeric read.
                var openSpan = reader.ReadUtf8StringSpan(); // 1
                var open = NumericUtility.ParseDecimal(ref openSpan);

                reader.SkipNextSegment(); // Пропускаем запятую между open и high

                var highSpan = reader.ReadUtf8StringSpan(); // 2
                var high = NumericUtility.ParseDecimal(ref highSpan);

                reader.SkipNextSegment(); // Пропускаем запятую между high и low

                var lowSpan = reader.ReadUtf8StringSpan(); // 3
                var low = NumericUtility.ParseDecimal(ref lowSpan);

                reader.SkipNextSegment(); // Пропускаем запятую между low и close

                var closeSpan = reader.ReadUtf8StringSpan(); // 4
                var close = NumericUtility.ParseDecimal(ref closeSpan);

                reader.SkipNextSegment(); // Пропускаем запятую между close и volume

                var volumeSpan = reader.ReadUtf8StringSpan(); // 5
                var volume = NumericUtility.ParseDecimal(ref volumeSpan);

                reader.SkipNextSegment(); // Пропускаем запятую между volume и closeTime

                var closeTime = reader.ReadInt64(); // 6

                reader.SkipNextSegment(); // Пропускаем запятую между closeTime и quoteAssetVolume

                // Positions 7, 9 and 10 must still be read to move past them, but their values are
                // not kept.
                var quoteAssetVolumeSpan = reader.ReadUtf8StringSpan(); // 7 (не сохраняем)
                _ = NumericUtility.ParseDecimal(ref quoteAssetVolumeSpan);

                reader.SkipNextSegment(); // Пропускаем запятую между quoteAssetVolume и tradeCount

                var tradeCount = reader.ReadInt32(); // 8

                reader.SkipNextSegment(); // Пропускаем запятую между tradeCount и takerBuyVolume

                var takerBuyVolumeSpan = reader.ReadUtf8StringSpan(); // 9 (не сохраняем)
                _ = NumericUtility.ParseDecimal(ref takerBuyVolumeSpan);

                reader.SkipNextSegment(); // Пропускаем запятую между takerBuyVolume и takerBuyQuoteVolume

                var takerBuyQuoteVolumeSpan = reader.ReadUtf8StringSpan(); // 10 (не сохраняем)
                _ = NumericUtility.ParseDecimal(ref takerBuyQuoteVolumeSpan);

                reader.SkipNextSegment(); // Пропускаем запятую между takerBuyQuoteVolume и ignore

                // The last element is read as a string and dropped.
                _ = reader.ReadString(); // 11 (игнорируем)

                // Читаем конец массива свечи
                reader.ReadEndArrayOrThrow();

                // The constructor takes volume last, after close time and trade count, not in
                // array order.
                result.KlineData.Add(new AsterKlineItem(time, open, high, low, close, closeTime, tradeCount, volume));
            }
        }
        catch (JsonParserException)
        {
            throw;
        }

        return result;
    }

    public void Serialize(ref JsonWriter<char> writer, AsterKlineData value)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Only UTF-8 input is handled; the UTF-16 reader path is unsupported.
    /// </summary>
    public AsterKlineData? Deserialize(ref JsonReader<char> reader)
    {
        throw new NotSupportedException();
    }
}

/*
 * Holds one price level in the shape used for cloud config JSON, with each serialized property
 * mapped to a snake_case name and several sent through custom string converters. The internal
 * constructors copy an IPriceLevel into this shape, producing exactly one trigger price.
 * NormalizeLegacyDates then repairs dates and timestamps below LegacyTimestampFallback. It returns
 * either this instance or a copy made with a with-expression. IsClientUpdate is marked
 * IgnoreDataMember, so it is left out of serialization.
 */
using Avalonia.Media;
using SpanJson;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Core.Converters.JSON;
using TradeApp.Core.Interfaces;
using Braroro.JSON;


namespace TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;

[Serializable]
public sealed record BraroroPriceLevelConfig
{
    /// <summary>
    /// Strings start empty and the array starts with no elements, so an instance built through this
    /// constructor never begins with null in these three properties; the IPriceLevel constructor
    /// chains here first.
    /// </summary>
    public BraroroPriceLevelConfig()
    {
        Symbol = string.Empty;
        Exchange = string.Empty;
        TriggerPrices = [];
    }

    /// <summary>
    /// One second after the Unix epoch, in UTC; NormalizeLegacyDates treats any level or trigger
    /// date below this as unset, and FallbackDate never returns anything earlier.
    /// </summary>
    internal static readonly DateTime LegacyTimestampFallback = DateTime.UnixEpoch.AddSeconds(1);

    /// <summary>
    /// Для того что бы внутренняя синхронизация не перезаписывала облако при действиях локального юзера
    /// (в синхронизатор будет влетать сообщение-множество об изменениях)
    /// </summary>
    [IgnoreDataMember]
    public bool IsClientUpdate { get; init; }

    [DataMember(Name = "id")]
    [JsonCustomSerializer(typeof(SpanGuidFromStringConverter))]
    public Guid Id { get; set; }

    /// <summary>
    /// Timestamp генерирует клиент
    /// </summary>
    [DataMember(Name = "timestamp")]
    public long Timestamp { get; set; }

    [DataMember(Name = "symbol")]
    public string Symbol { get; set; }

    [DataMember(Name = "type")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BraroroSymbolType>))]
    public BraroroSymbolType SymbolType { get; set; }

    [DataMember(Name = "exchange")]
    public string Exchange { get; set; }

    [DataMember(Name = "level_date")]
    [JsonCustomSerializer(typeof(SpanCloudLevelDateTimeConverter))]
    public DateTime LevelDate { get; set; }

    [DataMember(Name = "trigger_price")]
    public BraroroPriceLevelTriggerPrice[] TriggerPrices { get; set; }

    [DataMember(Name = "color")]
    [JsonCustomSerializer(typeof(Braroro.JSON.SpanColorFromStringConverter))]
    public Color Color { get; set; }

    [DataMember(Name = "width")]
    public int Width { get; set; }

    [DataMember(Name = "line_type")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BraroroLineType>))]
    public BraroroLineType LineType { get; set; }

    [DataMember(Name = "source")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BraroroPriceLevelSource>))]
    public BraroroPriceLevelSource Source { get; set; }

    [DataMember(Name = "level_type")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BraroroPriceLevelType>))]
    public BraroroPriceLevelType LevelType { get; set; }

    [DataMember(Name = "trigger_type")]
    [JsonCustomSerializer(typeof(SpanCloudConfigEnumConverter<BraroroPriceLevelTriggerType>))]
    public BraroroPriceLevelTriggerType TriggerType { get; set; }

    [DataMember(Name = "drawing_type")]
    [JsonCustomSerializer(typeof(SpanNullableCloudDrawingTypeConverter))]
    public BraroroDrawingType? DrawingType { get; set; }

    [DataMember(Name = "repeatable")]
    public bool Repeatable { get; set; }

    [DataMember(Name = "triggered")]
    public bool Triggered { get; set; }

    /// <summary>
    /// A clone dated by the level's own timestamp.
    /// </summary>
    internal BraroroPriceLevelConfig(IPriceLevel level) : this(level, level.Timestamp.ToUniversalTime())
    {
    }

    /// <summary>
    /// Делает клон (не маппинг, а именно клон) <see cref="DefaultPriceLevelWrapper"/>, созданного на основе <see cref="IPriceLevel"/>
    /// </summary>
    /// <param name="date"></param>
    internal BraroroPriceLevelConfig(IPriceLevel level, DateTime date) : this()
    {
        Id = level.ID;

        // SpecifyKind relabels the date as UTC without shifting the clock value, so a Local or
        // Unspecified date is read as if it were already UTC; the result is in milliseconds.
        Timestamp = new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Utc), TimeSpan.Zero).ToUnixTimeMilliseconds();

        Symbol = level.SymbolName;

        SymbolType = BraroroEnumConverters.ConvertSymbolType(level.SymbolType);

        Exchange = Braroro.Utils.ExchangeTypeUtility.GetCloudLK(level.ExchangeType);

        LevelDate = date;

        // Мы не знаем ничего о том, есть ли у горизантального ценового уровня время, поэтому при HORRAY смотрим не на дату создания, а на timepoint (если есть)
        DrawingType = level.TimePoint <= 0 ? BraroroDrawingType.HORLINE : BraroroDrawingType.HORRAY;
        // A TimePoint of 0 or less gives HORLINE and the trigger uses date; a positive TimePoint
        // gives HORRAY and the trigger is dated by that many milliseconds after the epoch.
        var date2 = DrawingType == BraroroDrawingType.HORRAY
            ? DateTimeOffset.FromUnixTimeMilliseconds(level.TimePoint).UtcDateTime
            : date;
        TriggerPrices =
        [
            new BraroroPriceLevelTriggerPrice(date2, level.Price)
        ];

        Color = level.Color;
        Width = level.Thick;

        LineType = BraroroEnumConverters.ConvertDashStyle(level.DashStyle);
        // Source and TriggerType are fixed here and do not depend on the level.
        Source = BraroroPriceLevelSource.ALL;
        LevelType = BraroroEnumConverters.ConvertPriceLevelType(level.Type);
        TriggerType = BraroroPriceLevelTriggerType.CROSSING;

        Repeatable = level.IsRepeatable;
        Triggered = level.IsActivated;
    }

    /// <summary>
    /// Normalizes legacy scalar values that older .NET SpanJsonField could read as 0
    /// before persisting them or publishing them to the shared local cloud cache.
    /// </summary>
    internal BraroroPriceLevelConfig NormalizeLegacyDates()
    {
        // Example: LevelDate is unset and Timestamp is 500, so FallbackDate yields epoch plus 0.5
        // s, which is clamped up to the fallback; with Timestamp 5000 it yields epoch plus 5 s.
        var normalizedLevelDate = LevelDate < LegacyTimestampFallback
            ? FallbackDate(Timestamp)
            : LevelDate;

        var normalizedTimestamp = Timestamp;
        // Only a zero or negative timestamp is rebuilt, taken from the already normalized level
        // date.
        if (normalizedTimestamp <= 0)
        {
            normalizedTimestamp = new DateTimeOffset(ToUtc(normalizedLevelDate))
                .ToUnixTimeMilliseconds();

            // This can still happen when a Local level date moves to or before the epoch on
            // conversion to UTC; both values then use the fixed fallback, giving a timestamp of
            // 1000.
            if (normalizedTimestamp <= 0)
            {
                normalizedLevelDate = LegacyTimestampFallback;
                normalizedTimestamp = new DateTimeOffset(normalizedLevelDate)
                    .ToUnixTimeMilliseconds();
            }
        }

        var normalizedTriggerPrices = TriggerPrices;
        // A null array is kept through the loop and only becomes empty if the with-expression
        // below runs.
        if (normalizedTriggerPrices is not null)
        {
            for (var i = 0; i < normalizedTriggerPrices.Length; i++)
            {
                if (normalizedTriggerPrices[i].Date >= LegacyTimestampFallback) continue;

                // The array is cloned on the first entry that needs fixing, so the original is
                // never written to; the reference test further down uses this to detect change.
                if (ReferenceEquals(normalizedTriggerPrices, TriggerPrices))
                {
                    normalizedTriggerPrices = (BraroroPriceLevelTriggerPrice[])normalizedTriggerPrices.Clone();
                }

                // The struct is readonly, so a modified copy replaces the element, dated to the
                // normalized level date.
                normalizedTriggerPrices[i] = normalizedTriggerPrices[i] with { Date = normalizedLevelDate };
            }
        }

        if (normalizedTimestamp == Timestamp &&
            normalizedLevelDate == LevelDate &&
            ReferenceEquals(normalizedTriggerPrices, TriggerPrices))
        {
            // When nothing changed, no copy is made and the same instance comes back.
            return this;
        }

        // The copy keeps every other property, IsClientUpdate included.
        var normalized = this with
        {
            Timestamp = normalizedTimestamp,
            LevelDate = normalizedLevelDate,
            TriggerPrices = normalizedTriggerPrices ?? []
        };

        return normalized;

        static DateTime FallbackDate(long timestamp)
        {
            var fallback = timestamp > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime
                : LegacyTimestampFallback;

            // The clamp catches positive timestamps under 1000 ms.
            return fallback < LegacyTimestampFallback ? LegacyTimestampFallback : fallback;
        }

        static DateTime ToUtc(DateTime value)
        {
            // Local values are converted to UTC, while Unspecified and Utc values are relabelled
            // without shifting.
            return value.Kind == DateTimeKind.Local
                ? value.ToUniversalTime()
                : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }
}

/// <summary>
/// Из-за двойста требенаий - дата и цена - класс понадобился
/// Но, так как это массив, то десериализация придет без разными нюансами от теоретических (например, неизменяемые структуры)
/// </summary>
public readonly record struct BraroroPriceLevelTriggerPrice
{
    /// <summary>
    /// Leaves Date at DateTime.MinValue and Price at zero, which NormalizeLegacyDates treats as an
    /// unset date.
    /// </summary>
    public BraroroPriceLevelTriggerPrice()
    {
    }

    public BraroroPriceLevelTriggerPrice(DateTime date, decimal price)
    {
        Date = date;
        Price = price;
    }

    [DataMember(Name = "date")]
    [JsonCustomSerializer(typeof(SpanCloudLevelDateTimeConverter))]
    public DateTime Date { get; init; }

    [DataMember(Name = "value")]
    public decimal Price { get; init; }
}

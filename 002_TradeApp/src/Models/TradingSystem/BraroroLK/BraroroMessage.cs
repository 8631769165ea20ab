/*
 * Holds one message as read from JSON, with immutable properties. DataMember names map the
 * snake_case keys, and custom SpanJson converters parse the id and the creation time from their
 * string form.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.BraroroLK;

internal sealed record BraroroMessage
{
    [JsonCustomSerializer(typeof(SpanGuidFromStringConverter))]
    [DataMember(Name = "id")]
    public Guid ID { get; init; }

    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    [DataMember(Name = "record_created")]
    public DateTime Timestamp { get; init; }

    /// <summary>
    /// The initializer gives Content an empty string when nothing assigns it.
    /// </summary>
    [DataMember(Name = "content")]
    public string Content { get; init; } = string.Empty;

    [DataMember(Name = "level")]
    public BraroroMessageLevel Level { get; init; }
}

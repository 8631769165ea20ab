/*
 * Value-type record read from a settings response, holding only an optional block end time.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.BraroroLK.RMS;

internal record struct RMSSettingsResponse
{
    [DataMember(Name = "block_until")]
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromStringConverter))]
    public DateTime? BlockedUntil { get; set; }
}

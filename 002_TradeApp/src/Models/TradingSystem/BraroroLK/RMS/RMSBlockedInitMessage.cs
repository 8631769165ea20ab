/*
 * JSON data contract pairing an exchange with the time its block lasts until; the block_until text
 * is parsed into a DateTime by a custom converter.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.BraroroLK.RMS;

[DataContract]
internal sealed record RMSBlockedInitMessage
{
    /// <summary>
    /// Arrives as a string and is turned into a DateTime by the converter rather than the default
    /// date handling.
    /// </summary>
    [DataMember(Name = "block_until")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime BlockedUntil { get; set; }
    
    [DataMember(Name = "exchange")]
    public string Exchange { get; set; } = string.Empty;
}

/*
 * JSON data contract describing a block on one exchange: when it ends, and which features are
 * blocked, as enum values.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.BraroroLK.RMS;

[DataContract]
internal sealed record RMSBlockedMessage
{
    [DataMember(Name = "block_until")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime BlockedUntil { get; set; }

    [DataMember(Name = "exchange")]
    public string Exchange { get; set; } = string.Empty;
    
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    [DataMember(Name = "blocked_features")]
    public BraroroRmsBlockedFeatureType[] BlockedFeatures { get; set; } = [];
}

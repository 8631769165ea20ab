/*
 * Holds one team alert as it travels in JSON. Data-member names map the wire fields onto the
 * properties, and SpanJson custom converters read the date, the alert type and the decimals from
 * their wire forms.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.BraroroLK.Teams;

[DataContract]
internal sealed record BraroroTeamAlert : IEquatable<BraroroTeamAlert>
{
    /// <summary>
    /// The named converter reads this field instead of the default date handling.
    /// </summary>
    [DataMember(Name = "date")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime Date { get; set; }
    
    [DataMember(Name = "uuid")]
    public string Uuid { get; set; }
    
    [DataMember(Name = "team_uuid")]
    public string TeamUuid { get; set; }
    
    /// <summary>
    /// The wire field user_id fills SenderId, and likewise symbol fills SymbolTitle and name fills
    /// SymbolName.
    /// </summary>
    [DataMember(Name = "user_id")]
    public string SenderId { get; set; }
    
    [DataMember(Name = "content")]
    public string Content { get; set; }
    
    [DataMember(Name = "symbol")]
    public string SymbolTitle { get; set; }
    
    [DataMember(Name = "name")]
    public string SymbolName { get; set; }
    
    [DataMember(Name = "exchange")]
    public string Exchange { get; set; }
    
    [DataMember(Name = "section")]
    public string Section { get; set; }
    
    [DataMember(Name = "timeframe")]
    public string Timeframe { get; set; }
    
    [DataMember(Name = "type")]
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<BraroroTeamAlertType?>))]
    public BraroroTeamAlertType? Type { get; set; }
    
    [DataMember(Name = "price")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Price { get; set; }

    [DataMember(Name = "volume")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Volume { get; set; }
    
    [DataMember(Name = "volume_usd")]
    public bool? VolumeUsd { get; set; }
    
    /// <summary>
    /// Kept out of serialization, so only local code sets it. Record equality still compares it
    /// with every other property.
    /// </summary>
    [IgnoreDataMember]
    public bool Self { get; set; }

    /// <summary>
    /// A new instance starts with the local current time and empty strings, so the non-nullable
    /// string properties are not null until they are set.
    /// </summary>
    public BraroroTeamAlert()
    {
        Date = DateTime.Now;
        Uuid = string.Empty;
        TeamUuid = string.Empty;
        SenderId = string.Empty;
        Content = string.Empty;
    }
}

/*
 * Reads the serverTime JSON value through a custom converter into a DateTime.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

[DataContract]
internal sealed record AsterServerTime
{
    [DataMember(Name = "serverTime")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime ServerTime { get; set; }
}

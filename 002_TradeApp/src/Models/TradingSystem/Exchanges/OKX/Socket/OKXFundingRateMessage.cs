/*
 * Deserializes one funding rate update from the OKX socket. The instrument id goes through a
 * string pool converter, and the rate and funding time are read through nullable custom
 * converters, the time from a string.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed class OKXFundingRateMessage
{
    public OKXFundingRateMessage()
    {
        IntrumentId = string.Empty;
    }

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "instId")]
    public string IntrumentId { get; set; }

    [DataMember(Name = "fundingRate")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? FundingRate { get; set; }

    [DataMember(Name = "fundingTime")]
    [JsonCustomSerializer(typeof(SpanNullableLongFromStringConverter))]
    public long? NextFundingTime { get; set; }
}

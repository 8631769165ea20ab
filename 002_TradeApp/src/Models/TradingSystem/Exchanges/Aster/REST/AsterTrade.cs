/*
 * Trade message built on the socket message base, mapping single-letter JSON keys to symbol,
 * price, quantity, trade time and the buyer-maker flag; price and quantity use a RawDecimal
 * converter.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;
using Braroro;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

[DataContract]
internal sealed record AsterTrade : AsterSocketMessage
{
    /// <summary>
    /// Declared new, so it hides any inherited Symbol; code holding a base-typed reference does not
    /// read this value.
    /// </summary>
    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public new string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "p")]
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    public RawDecimal Price { get; set; }

    [DataMember(Name = "q")]
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    public RawDecimal Quantity { get; set; }

    [DataMember(Name = "T")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime TradeTime { get; set; }

    [DataMember(Name = "m")] public bool IsBuyerMarketMaker { get; set; }
}

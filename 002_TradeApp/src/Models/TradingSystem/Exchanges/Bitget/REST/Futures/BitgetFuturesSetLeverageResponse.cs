/*
 * Reads Bitget's set-leverage reply, keeping only crossMarginLeverage as a nullable int.
 */
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

internal sealed record BitgetFuturesSetLeverageResponse
{
    [DataMember(Name = "crossMarginLeverage")]
    [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    public int? Leverage { get; set; }
}

/*
 * Holds the per-order result of a place request. Exchange ids for normal and algo orders are
 * numeric strings parsed to long? and stay null when missing. Client-assigned ids stay as optional
 * strings. sCode and sMsg give the status code and message.
 */
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

internal sealed class OKXOrderPlace
{
    [JsonCustomSerializer(typeof(SpanNullableLongFromStringConverter))]
    [DataMember(Name = "ordId")]
    public long? OrderId { get; set; }
    [DataMember(Name = "clOrdId")]
    public string? ClientOrderId { get; set; }
    /// <summary>
    /// algoId uses the same nullable-long converter as ordId, so a response that carries only one
    /// of the two leaves the other null.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableLongFromStringConverter))]
    [DataMember(Name = "algoId")]
    public long? AlgoOrderId { get; set; }
    [DataMember(Name = "algoClOrdId")]
    public string? ClientAlgoOrderId { get; set; }
    [DataMember(Name = "sCode")]
    public string Code { get; set; } = string.Empty;
    [DataMember(Name = "sMsg")]
    public string Message { get; set; } = string.Empty;
}

/*
 * Holds the per-order result of a cancel request. The exchange order id is a numeric string read
 * as long?, while algoId is kept as a plain string defaulting to empty. sCode and sMsg give the
 * status code and message, both defaulting to empty strings.
 */
using SpanJson;
using System.Runtime.Serialization;

using Braroro.JSON;
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

internal sealed class OKXOrderCancel
{
    [JsonCustomSerializer(typeof(SpanNullableLongFromStringConverter))]
    [DataMember(Name = "ordId")]
    public long? OrderId { get; set; }
    [DataMember(Name = "algoId")]
    public string AlgoOrderId { get; set; } = string.Empty;
    [DataMember(Name = "sCode")]
    public string Code { get; set; } = string.Empty;
    [DataMember(Name = "sMsg")]
    public string Message { get; set; } = string.Empty;
}

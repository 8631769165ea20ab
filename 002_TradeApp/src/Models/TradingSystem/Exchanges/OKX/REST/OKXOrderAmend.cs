/*
 * Holds the per-order result of an amend request. The order is identified by its exchange id (a
 * numeric string read as long?) or by its client id. sCode and sMsg carry the status code and
 * message, and both default to empty strings.
 */
using SpanJson;
using System.Runtime.Serialization;

using Braroro.JSON;
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

internal sealed class OKXOrderAmend
{
    [JsonCustomSerializer(typeof(SpanNullableLongFromStringConverter))]
    [DataMember(Name = "ordId")]
    public long? OrderId { get; set; }
    [DataMember(Name = "clOrdId")]
    public string? ClientOrderId { get; set; }
    [DataMember(Name = "sCode")]
    public string Code { get; set; } = string.Empty;
    [DataMember(Name = "sMsg")]
    public string Message { get; set; } = string.Empty;
}

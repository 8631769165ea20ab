/*
 * Describes one order's result within a batch reply: the symbol, the exchange and client order
 * IDs, and an error message and code.
 */
using SpanJson;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot;

internal sealed record MexcSpotBatchResult
{

    /// <summary>
    /// The symbol is read through a pooling converter rather than as a plain string.
    /// </summary>
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    [DataMember(Name = "orderId")]
    public string OrderId { get; set; }

    [DataMember(Name = "clientOrderId")]
    public string ClientOrderId { get; set; }

    [DataMember(Name = "msg")]
    internal string ErrorMessage { get; set; }

    /// <summary>
    /// Nullable, so an entry with no code field stays null.
    /// </summary>
    [DataMember(Name = "code")]
    internal int? ErrorCode { get; set; }

}

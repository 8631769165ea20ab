/*
 * Holds one futures account balance update read by SpanJson, with each property bound to a JSON
 * key and parsed by its own custom converter.
 */
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;

internal sealed record KucoinFuturesAccountMessage
{
    [System.Runtime.Serialization.DataMember(Name = "currency"), JsonCustomSerializer(typeof(SpanStringPoolConverter))] public string Asset { get; set; } = string.Empty;
    [System.Runtime.Serialization.DataMember(Name = "availableBalance"), JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal AvailableBalance { get; set; }
    /// <summary>
    /// Filled from the walletBalance key, so renaming the property leaves the binding unchanged.
    /// </summary>
    [System.Runtime.Serialization.DataMember(Name = "walletBalance"), JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal TotalBalance { get; set; }
}

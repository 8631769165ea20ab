using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

/// <summary>
/// Binance Futures leverage bracket response
/// </summary>
internal sealed record BinanceFuturesRiskTiers
{
    /// <summary>
    /// Trading pair symbol
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public required string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Leverage brackets
    /// </summary>
    [DataMember(Name = "brackets")]
    public required List<BinanceFuturesRiskTier> Brackets { get; set; } = new();
}

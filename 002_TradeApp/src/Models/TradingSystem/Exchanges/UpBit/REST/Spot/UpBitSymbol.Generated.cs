/*
 * Record for one market entry; only the market code is read, and UpBitSymbolMapper splits it into
 * quote and base assets.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.REST.Spot
{
    internal sealed record UpBitSymbol
    {
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        [DataMember(Name = "market")]
        public string Symbol { get; set; } = string.Empty;
    }
}

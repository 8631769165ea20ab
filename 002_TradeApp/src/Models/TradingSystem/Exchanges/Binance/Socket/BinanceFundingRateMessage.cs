/*
 * Maps a funding-rate socket payload onto a record. Each short JSON key binds to a property
 * through DataMember. The symbol and the two decimals go through custom SpanJson serializers; the
 * funding time is read by the default path.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;

internal sealed record BinanceFundingRateMessage : BinanceSocketMessage
{
    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "p")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal MarkPrice { get; set; }

    [DataMember(Name = "r")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal FundingRate { get; set; }
    
    [DataMember(Name = "T")]
    public long NextFundingTime { get; set; }
}

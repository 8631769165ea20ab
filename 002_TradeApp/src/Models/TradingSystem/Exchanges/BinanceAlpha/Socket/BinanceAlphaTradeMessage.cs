/*
 * Aggregate trade event from the Binance Alpha socket, mapped from short JSON keys. Price and
 * quantity stay RawDecimal, and the trade time is converted from a numeric value to DateTime.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.BinanceAlpha.Socket;

using System.Runtime.Serialization;
using SpanJson;
using Braroro;
using Braroro.JSON;

[Serializable]
[DataContract]
internal sealed record BinanceAlphaTradeMessage : BinanceAlphaSocketMessage
{
    /// <summary>
    /// Both trade ids are nullable, so an event that lacks them still deserializes.
    /// </summary>
    [DataMember(Name = "a")]
    public long? AggregateTradeId { get; set; }

    [DataMember(Name = "l")]
    public long? LastTradeId { get; set; }

    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "p")]
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    public RawDecimal Price { get; set; }

    [DataMember(Name = "q")]
    [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
    public RawDecimal Quantity { get; set; }

    [DataMember(Name = "T")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime TradeTime { get; set; }

    /// <summary>
    /// True when the buyer was the maker side of the trade.
    /// </summary>
    [DataMember(Name = "m")]
    public bool IsBuyerMarketMaker { get; set; }
}

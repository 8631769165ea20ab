/*
 * Holds one spot ticker update read from socket JSON, with each DataMember name mapping a
 * snake_case key onto a property. Symbol is read through SpanStringPoolConverter, and every price
 * and volume field through SpanDecimalConverter.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot;

[DataContract]
internal sealed record GateIoSpotTickerMessage
{
    /// <summary>
    /// The empty-string default leaves Symbol non-null when a message omits currency_pair.
    /// </summary>
    [DataMember(Name = "currency_pair"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "last"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal LastPrice { get; set; }

    [DataMember(Name = "change_percentage"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal ChangePercentage24h { get; set; }

    [DataMember(Name = "quote_volume"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal QuoteVolume { get; set; }

    [DataMember(Name = "highest_bid"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal BestBidPrice { get; set; }

    [DataMember(Name = "lowest_ask"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal BestAskPrice { get; set; }
}

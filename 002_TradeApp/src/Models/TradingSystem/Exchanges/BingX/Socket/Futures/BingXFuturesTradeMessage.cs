/*
 * Maps one futures socket trade message onto named properties: symbol, price, quantity, trade time
 * and maker flag.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Futures;

internal sealed record BingXFuturesTradeMessage
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "p")]
    public decimal Price { get; set; }

    /// <summary>
    /// Here "q" means quantity, while in the ticker message the same key maps to turnover.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "q")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// The time arrives as a long and is turned into a DateTime by SpanDateTimeFromLongConverter.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    [DataMember(Name = "T")]
    public DateTime TradeTime { get; set; }

    /// <summary>
    /// It has no custom converter, so the default bool handling reads it.
    /// </summary>
    [DataMember(Name = "m")]
    public bool BuyerIsMaker { get; set; }
}

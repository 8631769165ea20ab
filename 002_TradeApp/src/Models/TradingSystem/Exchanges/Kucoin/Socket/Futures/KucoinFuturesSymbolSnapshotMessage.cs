/*
 * Carries a futures symbol's price snapshot from the socket feed: last price, price 24 hours
 * earlier, percent change and turnover.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures;

internal sealed record class KucoinFuturesSymbolSnapshotMessage
{
    /// <summary>
    /// These decimals have no custom converter, so SpanJson's default number handling reads them.
    /// </summary>
    [DataMember(Name = "lastPrice")]
    public decimal LastPrice { get; set; }

    [DataMember(Name = "price24HoursBefore")]
    public decimal Price24 { get; set; }

    [DataMember(Name = "priceChgPct")]
    public decimal ChangePricePercent { get; set; }

    [DataMember(Name = "symbol")]
    [JsonCustomSerializerAttribute(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "turnover")]
    public decimal Turnover { get; set; }
}

/*
 * Abstract order book snapshot: an update ID plus bid and ask lists of RawDecimal entries, decoded
 * by a custom Binance formatter.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Binance.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

[DataContract]
internal abstract record AsterOrderBook
{
    [DataMember(Name = "lastUpdateId")]
    public long LastUpdateId { get; set; }

    /// <summary>
    /// Bids and asks share one formatter, so both sides are read from the same JSON entry layout.
    /// </summary>
    [DataMember(Name = "bids")]
    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry> Bids { get; set; }

    [DataMember(Name = "asks")]
    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry> Asks { get; set; }
}

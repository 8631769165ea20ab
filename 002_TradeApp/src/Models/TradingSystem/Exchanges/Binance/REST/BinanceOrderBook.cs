/*
 * Abstract record for an order book snapshot: a last update id plus bid and ask lists. Both lists
 * are read and written by BinanceOrderBookEntryArrayFormatter instead of the default list
 * handling. Concrete order book types derive from it and extend the printing through the virtual
 * PrintMembers.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Binance.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST;

internal abstract record BinanceOrderBook
{
    private long _LastUpdateId;
    /// <summary>
    /// No constructor sets _Bids or _Asks, so they stay null until assigned.
    /// </summary>
    private List<RawDecimalOrderBookEntry> _Bids;
    private List<RawDecimalOrderBookEntry> _Asks;


    [DataMember(Name = "lastUpdateId")]
    public long LastUpdateId { get => _LastUpdateId; set => _LastUpdateId = value; }

    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    [DataMember(Name = "bids")]
    public List<RawDecimalOrderBookEntry> Bids { get => _Bids; set => _Bids = value; }

    [JsonCustomSerializer(typeof(BinanceOrderBookEntryArrayFormatter))]
    [DataMember(Name = "asks")]
    public List<RawDecimalOrderBookEntry> Asks { get => _Asks; set => _Asks = value; }
    
    /// <summary>
    /// The lists go through object ToString, so List&lt;T&gt; prints its type name, not its
    /// entries.
    /// </summary>
    protected virtual bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("LastUpdateId = "); builder.Append(this.LastUpdateId.ToString());
        builder.Append(", Bids = "); builder.Append((object?)this.Bids);
        builder.Append(", Asks = "); builder.Append((object?)this.Asks);
        return true;
    }
}

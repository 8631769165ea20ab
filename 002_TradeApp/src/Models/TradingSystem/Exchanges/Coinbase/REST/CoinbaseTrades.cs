/*
 * Wraps the REST trades response, and Trades starts as an empty array rather than null.
 */
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST;

[DataContract]
internal sealed record  CoinbaseTrades
{
    [DataMember(Name="trades")]
    public CoinbaseTrade[] Trades { get; set; }
    
    public CoinbaseTrades() => Trades = [];
}

/*
 * Adds to the shared socket event the trades key, read as an array of CoinbaseTrade.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;

#pragma warning disable CS0649

[DataContract]
internal sealed record CoinbaseTradesEvent : CoinbaseSocketEvent
{
	[DataMember(Name = "trades")]
	public CoinbaseTrade[] Trades { get; set; } = null!;
}

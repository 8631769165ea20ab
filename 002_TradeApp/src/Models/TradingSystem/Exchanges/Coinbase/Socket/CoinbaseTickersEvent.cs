/*
 * Adds to the shared socket event the tickers key, read as an array of CoinbaseTicker.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Socket;

#pragma warning disable CS0649

[DataContract]
internal sealed record CoinbaseTickersEvent : CoinbaseSocketEvent
{
	[DataMember(Name = "tickers")]
	public CoinbaseTicker[] Tickers { get; set; } = null!;
}

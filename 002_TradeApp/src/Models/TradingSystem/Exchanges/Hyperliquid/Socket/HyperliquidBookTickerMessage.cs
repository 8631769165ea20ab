/*
 * Maps a socket best bid/offer message: the coin name, read through a pooling string converter,
 * and a nullable array of book entries.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;

internal sealed record HyperliquidBookTickerMessage
{
	[DataMember(Name = "coin")]
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string SymbolName { get; set; } = string.Empty;

	[DataMember(Name = "bbo")]
	public HyperliquidOrderBookEntry[]? Entries { get; set; }
}

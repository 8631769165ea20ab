/*
 * Maps an order book socket message: the coin name through the pooling converter, time as a raw
 * long, and levels as a nullable jagged array of entries.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;

internal sealed record HyperliquidOrderBookMessage
{
	[DataMember(Name = "coin")]
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string Symbol { get; set; } = string.Empty;
	[DataMember(Name = "time")]
	public long Timestamp { get; set; }
	[DataMember(Name = "levels")]
	public HyperliquidOrderBookEntry[][]? Levels { get; set; }
}

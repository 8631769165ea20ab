/*
 * Maps one order book level from socket JSON: px and sz are parsed into RawDecimal through a span
 * converter, and n goes into Orders.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;

internal sealed record HyperliquidOrderBookEntry
{
	[DataMember(Name = "px")]
	[JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
	public RawDecimal Price { get; set; }
	[DataMember(Name = "sz")]
	[JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
	public RawDecimal Quantity { get; set; }
	[DataMember(Name = "n")]
	public int Orders { get; set; }
}

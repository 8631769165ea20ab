/*
 * One trade from a socket feed. It maps single-letter JSON keys to typed properties, and custom
 * converters read the time, symbol, quantity and price.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;

internal sealed record BybitTradeMessage
{
	[DataMember(Name = "T")]
	[JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
	public DateTime Timestamp { get; set; }

	/// <summary>
	/// The keys are case-sensitive: "s" fills Symbol, while "S" fills Side and "T" fills Timestamp.
	/// </summary>
	[DataMember(Name = "s")]
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string Symbol { get; set; } = string.Empty;

	[DataMember(Name = "S")]
	public BybitOrderSide Side { get; set; }

	[DataMember(Name = "v")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Quantity { get; set; }

	[DataMember(Name = "p")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Price { get; set; }
}

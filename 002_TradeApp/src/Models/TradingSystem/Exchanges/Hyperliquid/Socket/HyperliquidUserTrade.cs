#nullable disable
#pragma warning disable CS8618
#pragma warning disable CS8073

using System;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Enums;

using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket;

/// <summary>
/// A fill of the user's own order, read from the exchange socket. Record equality compares every
/// field, so two fills that differ only in TradeId are still different values.
/// </summary>
internal sealed record HyperliquidUserTrade
{
	/// <summary>
	/// Name of the asset.
	/// </summary>
	[DataMember(Name = "coin")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
	public string Symbol { get; set; }

	/// <summary>
	/// Exchange’s unique identification number for the executed order.
	/// </summary>
	[DataMember(Name = "oid")]
	public long Id { get; set; }

	/// <summary>
	/// Client-assigned identifier of the executed order.
	/// </summary>
	[DataMember(Name = "cloid")]
	public string ClientOrderId { get; set; } = string.Empty;

	/// <summary>
	/// Trade side. 
	/// </summary>
	[DataMember(Name = "side")]
	public HyperliquidOrderSide Side { get; set; }

	/// <summary>
	/// Execution price
	/// </summary>
	[DataMember(Name = "px")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
	public decimal Price { get; set; }

	/// <summary>
	/// Quantity traded in base asset terms.
	/// </summary>
	[DataMember(Name = "sz")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
	public decimal Quantity { get; set; }

	/// <summary>
	/// Fee for the trade.
	/// </summary>
	[DataMember(Name = "fee")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
	public decimal Fee { get; set; }

	/// <summary>
	/// Unix timestamp.
	/// </summary>
	[DataMember(Name = "time")]
	[JsonCustomSerializer(typeof(Braroro.JSON.SpanDateTimeFromLongConverter))]
	public DateTime Timestamp { get; set; }

	/// <summary>
	/// Unique identification number for the trade.
	/// </summary>
	[DataMember(Name = "tid")]
	public long TradeId { get; set; }

	/// <summary>
	/// Symbol and ClientOrderId start as empty strings, not null, so a message that leaves out
	/// "coin" or "cloid" still yields non-null strings.
	/// </summary>
	public HyperliquidUserTrade() => Symbol = ClientOrderId = string.Empty;
}

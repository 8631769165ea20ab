/*
 * Describes one spot stop-order update read from the KuCoin socket. It does not derive from the
 * base order message, so it declares its own orderId. SpanJson maps each property by its
 * DataMember name through the listed converters.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;

internal sealed record KucoinSpotStopOrderDataMessage
{
	[DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string Symbol { get; set; } = string.Empty;

	[DataMember(Name = "side"),]
	public KucoinOrderSide Side { get; set; }

	/// <summary>
	/// Read with no custom converter and defaulting to an empty string when the field is absent.
	/// </summary>
	[DataMember(Name = "orderId")]
	public string OrderID { get; set; } = string.Empty;

	/// <summary>
	/// Parsed into KucoinStopExecutionType, a separate enum from the one used for plain spot
	/// orders.
	/// </summary>
	[DataMember(Name = "type"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinStopExecutionType>))]
	public KucoinStopExecutionType ExecutionType { get; set; }

	[DataMember(Name = "orderType"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinOrderType>))]
	public KucoinOrderType OrderType { get; set; }

	[DataMember(Name = "size"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Quantity { get; set; }

	[DataMember(Name = "funds"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal FundsQuantity { get; set; }

	[DataMember(Name = "orderPrice"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Price { get; set; }

	[DataMember(Name = "stopPrice"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal StopPrice { get; set; }

	/// <summary>
	/// Maps the JSON key createdAt, read as a long, to CreateTime.
	/// </summary>
	[DataMember(Name = "createdAt"), JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
	public DateTime CreateTime { get; set; }

	/// <summary>
	/// Unlike Symbol and OrderID, Error has no default, so it stays null when the message has no
	/// error field.
	/// </summary>
	[DataMember(Name = "error")]
	public string Error { get; set; }
}

/*
 * Describes one spot order update received over the KuCoin socket, adding spot fields to
 * KucoinBaseOrderDataMessage. SpanJson binds each property by its DataMember name. The listed
 * custom serializers turn wire strings into enums, a long into a DateTime, and values into
 * decimals.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;

internal sealed record KucoinSpotOrderDataMessage : KucoinBaseOrderDataMessage
{
	/// <summary>
	/// Defaults to an empty string, so a message without symbol leaves it empty rather than null.
	/// </summary>
	[DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string Symbol { get; set; } = string.Empty;

	/// <summary>
	/// Unlike the other enums here, Side has no custom converter and relies on SpanJson's default
	/// enum handling.
	/// </summary>
	[DataMember(Name = "side"),]
	public KucoinOrderSide Side { get; set; }

	[DataMember(Name = "type"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinExecutionType>))]
	public KucoinExecutionType ExecutionType { get; set; }

	[DataMember(Name = "orderType"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinOrderType>))]
	public KucoinOrderType OrderType { get; set; }

	[DataMember(Name = "status"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinOrderStatus>))]
	public KucoinOrderStatus Status { get; set; }

	/// <summary>
	/// The JSON key orderTime is read as a long and stored under the name CreateTime.
	/// </summary>
	[DataMember(Name = "orderTime"), JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
	public DateTime CreateTime { get; set; }

	[DataMember(Name = "originSize"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Quantity { get; set; }

	/// <summary>
	/// The nullable converter lets filledSize be null, while Quantity and Price cannot be.
	/// </summary>
	[DataMember(Name = "filledSize"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	public decimal? ExecutedQuantity { get; set; }

	[DataMember(Name = "price"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Price { get; set; }

	/// <summary>
	/// matchSize and matchPrice are nullable too, so a message may leave them unset.
	/// </summary>
	[DataMember(Name = "matchSize"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	public decimal? TradeQuantity { get; set; }

	[DataMember(Name = "matchPrice"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
	public decimal? TradePrice { get; set; }
}

/*
 * Maps one futures order object from the exchange's JSON onto typed properties. Each DataMember
 * name gives the JSON key, which often differs from the property name. The custom converters read
 * the decimal, enum and DateTime fields. The string properties start as empty rather than null, so
 * they stay empty when their key is absent.
 */
using System;
using Braroro.JSON;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Futures;

internal sealed record BitgetFuturesOrder
{
	[DataMember(Name = "symbol")]
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public string Symbol { get; set; } = string.Empty;

	[DataMember(Name = "orderId")]
	public string Id { get; set; } = string.Empty;

	[DataMember(Name = "clientOid")]
	public string ClientOrderId { get; set; } = string.Empty;

	[DataMember(Name = "price")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Price { get; set; }

	/// <summary>
	/// The JSON key triggerPrice is stored as StopPrice.
	/// </summary>
	[DataMember(Name = "triggerPrice")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal StopPrice { get; set; }

	[DataMember(Name = "size")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal Quantity { get; set; }

	/// <summary>
	/// ExecutedQuantity reads the baseVolume key, while Quantity comes from size.
	/// </summary>
	[DataMember(Name = "baseVolume")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public decimal ExecutedQuantity { get; set; }

	[DataMember(Name = "orderType")]
	[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetOrderType>))]
	public BitgetOrderType Type { get; set; }

	/// <summary>
	/// Side has no custom converter, unlike Type, Status and TimeInForce, so it uses SpanJson's
	/// default enum handling.
	/// </summary>
	[DataMember(Name = "side")]
	public BitgetOrderSide Side { get; set; }

	[DataMember(Name = "status")]
	[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetOrderStatus>))]
	public BitgetOrderStatus Status { get; set; }

	/// <summary>
	/// The cTime and uTime keys are turned into DateTime by SpanDateTimeFromStringConverter.
	/// </summary>
	[DataMember(Name = "cTime")]
	[JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
	public DateTime CreateTime { get; set; }

	[DataMember(Name = "uTime")]
	[JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
	public DateTime UpdateTime { get; set; }

	[DataMember(Name = "force")]
	[JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetTimeInForce>))]
	public BitgetTimeInForce TimeInForce { get; set; }
}

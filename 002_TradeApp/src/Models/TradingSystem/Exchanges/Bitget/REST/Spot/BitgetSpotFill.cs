using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;

/// <summary>
/// Represents a fill (trade) executed for a spot order, decoded from the REST payload.
/// </summary>
internal sealed record BitgetSpotFill : BitgetFillMessage
{
	/// <summary>
	/// Gets or sets the exchange order ID.
	/// </summary>
	[DataMember(Name = "orderId")]
	public override string OrderID { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the exchange trade ID.
	/// </summary>
	[DataMember(Name = "tradeId")]
	public override string TradeID { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the trading symbol.
	/// </summary>
	[DataMember(Name = "symbol")]
	[JsonCustomSerializer(typeof(SpanStringPoolConverter))]
	public override string Symbol { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the order type (string from REST, e.g. "market", "limit").
	/// </summary>
	[DataMember(Name = "orderType")]
	public override string OrderType { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the average fill price.
	/// </summary>
	[DataMember(Name = "priceAvg")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public override decimal Price { get; set; }

	/// <summary>
	/// Gets or sets the fill side.
	/// </summary>
	[DataMember(Name = "side")]
	public override BitgetOrderSide Side { get; set; }

	/// <summary>
	/// Gets or sets the fill quantity.
	/// </summary>
	[DataMember(Name = "size")]
	[JsonCustomSerializer(typeof(SpanDecimalConverter))]
	public override decimal Quantity { get; set; }

	/// <summary>
	/// Gets or sets the fee detail for this fill, as the payload holds it.
	/// </summary>
	[DataMember(Name = "feeDetail")]
	public BitgetFeeDetailMessage? StoredFeeDetail { get; set; }

	/// <summary>
	/// Gets the fee detail for this fill.
	/// </summary>
	[IgnoreDataMember]
	public override BitgetFeeDetailMessage? FeeDetail => StoredFeeDetail;

	/// <summary>
	/// Gets or sets the fill creation time.
	/// </summary>
	[JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
	[DataMember(Name = "cTime")]
	public override DateTime CreateTime { get; set; }
}

/*
 * Holds one spot order update from the Bitget socket, mapped by SpanJson from the JSON keys in the
 * DataMember attributes. Symbol, the decimals, the times and the orderType, status and force enums
 * go through custom converters, while Side and PlanType use the serializer's default handling.
 * Besides the order fields it overrides from BitgetOrderMessage, it adds ExecutedQuantity,
 * AlternativeQuantity, PlanType and TimeInForce. Printing, hashing, equality and the copy
 * constructor each name the fields explicitly. Any new property must be added to all four places
 * to be compared, hashed and copied consistently.
 */
using System;
using System.Runtime.Serialization;

using SpanJson;
using SpanJson.Formatters;
using Braroro.JSON;

using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;

internal sealed record BitgetSpotOrderMessage : BitgetOrderMessage
{
	#region Variables
	//instId
	[DataMember(Name = "instId")]
	[JsonCustomSerializerAttribute(typeof(SpanStringPoolConverter))]
	public override string Symbol { get; set; }

	//orderId
	[DataMember(Name = "orderId")]
	public override string Id { get; set; }

	//clientOid
	[DataMember(Name = "clientOid")]
	public override string ClientOrderId { get; set; }

	//price
	[DataMember(Name = "price")]
	[JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
	public override decimal Price { get; set; }

	//triggerPrice
	[DataMember(Name = "triggerPrice")]
	[JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
	public override decimal StopPrice { get; set; }

	//size
	[DataMember(Name = "size")]
	[JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
	public override decimal Quantity { get; set; }

	//baseVolume
	[DataMember(Name = "baseVolume")]
	[JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
	public decimal ExecutedQuantity { get; set; }

	//newSize
	[DataMember(Name = "newSize")]
	[JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
	public decimal AlternativeQuantity { get; set; }

	//orderType
	[DataMember(Name = "orderType")]
	[JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<BitgetOrderType>))]
	public override BitgetOrderType Type { get; set; }

	//side
	[DataMember(Name = "side")]
	public override BitgetOrderSide Side { get; set; }

	//status
	[DataMember(Name = "status")]
	[JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<BitgetOrderStatus>))]
	public override BitgetOrderStatus Status { get; set; }

	//planType
	[DataMember(Name = "planType")]
	public BitgetSpotOrderPlanType PlanType { get; set; }

	//cTime
	[DataMember(Name = "cTime")]
	[JsonCustomSerializerAttribute(typeof(SpanDateTimeFromStringConverter))]
	public override DateTime CreateTime { get; set; }

	//uTime
	[DataMember(Name = "uTime")]
	[JsonCustomSerializerAttribute(typeof(SpanDateTimeFromStringConverter))]
	public override DateTime UpdateTime { get; set; }

	//force
	[DataMember(Name = "force")]
	[JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<BitgetTimeInForce>))]
	public BitgetTimeInForce TimeInForce { get; set; }
	#endregion

	#region ToString/HashCode/Equals
	/// <summary>
	/// Produces "BitgetSpotOrderMessage { ... }". PrintMembers always returns true, so a space is
	/// always placed before the closing brace.
	/// </summary>
	public override string ToString()
	{
		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		builder.Append(nameof(BitgetSpotOrderMessage));
		builder.Append(" { ");
		if (PrintMembers(builder))
		{
			builder.Append(' ');
		}
		builder.Append('}');
		return builder.ToString();
	}

	protected override bool PrintMembers(System.Text.StringBuilder builder)
	{
		// A comma separates this output from the base output only when the base printed something.
		if (base.PrintMembers(builder))
		{
			builder.Append(", ");
		}
		// Only the four properties declared solely in this record are written here, each through
		// ToString. Enums therefore print by name, or as a number when the value is undefined, and
		// decimals follow the current culture's formatting.
		builder.Append("ExecutedQuantity = ");
		builder.Append(this.ExecutedQuantity.ToString());
		builder.Append(", AlternativeQuantity = ");
		builder.Append(this.AlternativeQuantity.ToString());
		builder.Append(", PlanType = ");
		builder.Append(this.PlanType.ToString());
		builder.Append(", TimeInForce = ");
		builder.Append(this.TimeInForce.ToString());
		return true;
	}

	public override int GetHashCode()
	{
		// Mixes fifteen values into the base hash in declaration order, multiplying by the same
		// constant before each addition and letting overflow wrap. Reordering the fields changes
		// the hash value but not which objects are equal. Decimals hash by numeric value, so a
		// Quantity of 2 and one of 2.000 hash the same.
		return ((((((((((((((base.GetHashCode() * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Symbol)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Id)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.ClientOrderId)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.Price)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.StopPrice)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.Quantity)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.ExecutedQuantity)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.AlternativeQuantity)) * -1521134295 + System.Collections.Generic.EqualityComparer<BitgetOrderType>.Default.GetHashCode(this.Type)) * -1521134295 + System.Collections.Generic.EqualityComparer<BitgetOrderSide>.Default.GetHashCode(this.Side)) * -1521134295 + System.Collections.Generic.EqualityComparer<BitgetOrderStatus>.Default.GetHashCode(this.Status)) * -1521134295 + System.Collections.Generic.EqualityComparer<BitgetSpotOrderPlanType>.Default.GetHashCode(this.PlanType)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.DateTime>.Default.GetHashCode(this.CreateTime)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.DateTime>.Default.GetHashCode(this.UpdateTime)) * -1521134295 + System.Collections.Generic.EqualityComparer<BitgetTimeInForce>.Default.GetHashCode(this.TimeInForce);
	}

	/// <summary>
	/// Checks the same fifteen fields as GetHashCode, and the two must stay in step so that equal
	/// orders share a hash. A reference match short-circuits the field checks. Two updates of one
	/// order that differ only in UpdateTime or Status compare unequal.
	/// </summary>
	public bool Equals(BitgetSpotOrderMessage other) => (object)this == other || (base.Equals((BitgetOrderMessage)other) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Symbol, other.Symbol) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Id, other.Id) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.ClientOrderId, other.ClientOrderId) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.Price, other.Price) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.StopPrice, other.StopPrice) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.Quantity, other.Quantity) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.ExecutedQuantity, other.ExecutedQuantity) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.AlternativeQuantity, other.AlternativeQuantity) && System.Collections.Generic.EqualityComparer<BitgetOrderType>.Default.Equals(this.Type, other.Type) && System.Collections.Generic.EqualityComparer<BitgetOrderSide>.Default.Equals(this.Side, other.Side) && System.Collections.Generic.EqualityComparer<BitgetOrderStatus>.Default.Equals(this.Status, other.Status) && System.Collections.Generic.EqualityComparer<BitgetSpotOrderPlanType>.Default.Equals(this.PlanType, other.PlanType) && System.Collections.Generic.EqualityComparer<System.DateTime>.Default.Equals(this.CreateTime, other.CreateTime) && System.Collections.Generic.EqualityComparer<System.DateTime>.Default.Equals(this.UpdateTime, other.UpdateTime) && System.Collections.Generic.EqualityComparer<BitgetTimeInForce>.Default.Equals(this.TimeInForce, other.TimeInForce));

	#endregion

	#region Construct
	/// <summary>
	/// Reports this exact type so record equality can tell it apart from other records deriving
	/// from BitgetOrderMessage that hold identical values.
	/// </summary>
	protected override System.Type EqualityContract => typeof(BitgetSpotOrderMessage);

	/// <summary>
	/// Runs when a with-expression clones the record and copies every field. Every field is a
	/// string, decimal, enum or DateTime, so the clone shares no mutable state with the original.
	/// </summary>
	private BitgetSpotOrderMessage(BitgetSpotOrderMessage original) : base(original)
	{
		Symbol = original.Symbol;
		Id = original.Id;
		ClientOrderId = original.ClientOrderId;
		Price = original.Price;
		StopPrice = original.StopPrice;
		Quantity = original.Quantity;
		ExecutedQuantity = original.ExecutedQuantity;
		// Leaving this assignment out would reset AlternativeQuantity to 0 in every with-copy,
		// while equality would still compare it.
		AlternativeQuantity =	original.AlternativeQuantity;
		Type = original.Type;
		Side = original.Side;
		Status = original.Status;
		PlanType = original.PlanType;
		CreateTime = original.CreateTime;
		UpdateTime = original.UpdateTime;
		TimeInForce = original.TimeInForce;
	}

	/// <summary>
	/// Создает новый пустой объект типа "Order Message"
	/// </summary>
	public BitgetSpotOrderMessage()
	{
		// Only the three strings are set, so they read empty instead of null before
		// deserialization. Decimals stay 0, enums take their zero value and both times keep the
		// DateTime default.
		Symbol = string.Empty;
		Id = string.Empty;
		ClientOrderId = string.Empty;
	}
	#endregion
}

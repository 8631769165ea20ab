/*
 * Holds one spot fill pushed over the Bitget socket. SpanJson fills it from the JSON keys named in
 * each DataMember attribute, and Symbol, the decimals and cTime are read through custom
 * converters. It overrides the fill fields of BitgetFillMessage and adds a FeeDetails array, whose
 * first entry is exposed as FeeDetail. Printing, hashing, equality and the copy constructor each
 * name the fields by hand. A new property must be added to all of them before it is compared,
 * hashed and copied.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

using SpanJson;
using SpanJson.Formatters;

using Braroro.JSON;

using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket.Spot;

internal sealed record BitgetSpotFillMessage : BitgetFillMessage
{
	#region Variables
	//orderId
	[DataMember(Name = "orderId")]
	public override string OrderID { get; set; }

	//tradeId
	[DataMember(Name = "tradeId")]
	public override string TradeID { get; set; }

	//symbol
	[DataMember(Name = "symbol")]
	[JsonCustomSerializerAttribute(typeof(SpanStringPoolConverter))]
	public override string Symbol { get; set; }

	//orderType
	[DataMember(Name = "orderType")]
	public override string OrderType { get; set; }

	//priceAvg
	[JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
	[DataMember(Name = "priceAvg")]
	public override decimal Price { get; set; }

	//side
	[DataMember(Name = "side")]
	public override BitgetOrderSide Side { get; set; }

	//size
	[JsonCustomSerializerAttribute(typeof(SpanDecimalConverter))]
	[DataMember(Name = "size")]
	public override decimal Quantity { get; set; }

	//feeDetail
	[DataMember(Name = "feeDetail")]
	public BitgetFeeDetailMessage[] FeeDetails { get; set; }

	/// <summary>
	/// Returns null when the array is null or empty. Entries after the first are ignored here,
	/// though Equals and GetHashCode still look at the whole array reference.
	/// </summary>
	public override BitgetFeeDetailMessage FeeDetail => FeeDetails?.FirstOrDefault();

	//cTime
	[JsonCustomSerializerAttribute(typeof(SpanDateTimeFromStringConverter))]
	[DataMember(Name = "cTime")]
	public override DateTime CreateTime { get; set; }
	#endregion

	#region ToString/HashCode/Equals
	/// <summary>
	/// Produces text shaped like "BitgetSpotFillMessage { &lt;base members&gt;, FeeDetails = ...
	/// }". PrintMembers always returns true, so the space before the closing brace is always
	/// written.
	/// </summary>
	public override string ToString()
	{
		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		builder.Append(nameof(BitgetSpotFillMessage));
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
		// The comma is written only when the base reports that it printed something, so the output
		// never starts with a separator.
		if (base.PrintMembers(builder))
		{
			builder.Append(", ");
		}
		builder.Append("FeeDetails = ");
		// Appended as an object, so an array shows its type name rather than its entries, and a
		// null array appends nothing.
		builder.Append((object)this.FeeDetails);
		return true;
	}

	public override int GetHashCode()
	{
		// Folds nine values into the base hash. Each step multiplies the running value by the same
		// constant and adds the next field's hash, letting int overflow wrap. Decimal hashes
		// ignore trailing zeros, so a Price of 1.0 and one of 1.00 hash alike. FeeDetails hashes
		// by array reference.
		return ((((((((base.GetHashCode() * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.OrderID)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.TradeID)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Symbol)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.OrderType)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.Price)) * -1521134295 + System.Collections.Generic.EqualityComparer<BitgetOrderSide>.Default.GetHashCode(this.Side)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.Quantity)) * -1521134295 + System.Collections.Generic.EqualityComparer<BitgetFeeDetailMessage[]>.Default.GetHashCode(this.FeeDetails)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.DateTime>.Default.GetHashCode(this.CreateTime);
	}

	/// <summary>
	/// Compares the same nine fields as GetHashCode, which keeps equal objects equal-hashed. Arrays
	/// compare by reference, so two fills holding separate FeeDetails arrays with identical entries
	/// are not equal.
	/// </summary>
	public bool Equals(BitgetSpotFillMessage other) => (object)this == other || (base.Equals((BitgetFillMessage)other) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.OrderID, other.OrderID) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.TradeID, other.TradeID) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Symbol, other.Symbol) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.OrderType, other.OrderType) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.Price, other.Price) && System.Collections.Generic.EqualityComparer<BitgetOrderSide>.Default.Equals(this.Side, other.Side) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.Quantity, other.Quantity) && System.Collections.Generic.EqualityComparer<BitgetFeeDetailMessage[]>.Default.Equals(this.FeeDetails, other.FeeDetails) && System.Collections.Generic.EqualityComparer<System.DateTime>.Default.Equals(this.CreateTime, other.CreateTime));
	#endregion

	#region Construct
	/// <summary>
	/// Reports this exact type so record equality can tell it apart from other records deriving
	/// from BitgetFillMessage that hold the same values.
	/// </summary>
	protected override System.Type EqualityContract => typeof(BitgetSpotFillMessage);
	/// <summary>
	/// Runs when a with-expression clones the record. The FeeDetails array is shared with the
	/// original rather than duplicated, so changing its elements shows through both objects.
	/// </summary>
	private BitgetSpotFillMessage(BitgetSpotFillMessage original) : base(original)
	{
		OrderID = original.OrderID;
		TradeID = original.TradeID;
		Symbol = original.Symbol;
		OrderType = original.OrderType;
		Price = original.Price;
		Side = original.Side;
		Quantity = original.Quantity;
		FeeDetails = original.FeeDetails;
		CreateTime = original.CreateTime;
	}

	/// <summary>
	/// Создает новый пустой объект типа "Fill Message"
	/// </summary>
	public BitgetSpotFillMessage()
	{
		// Strings start empty instead of null, so equality and printing see empty values before
		// deserialization. Numbers, Side and CreateTime keep their defaults, and FeeDetails stays
		// null, which makes FeeDetail null.
		OrderID = string.Empty;
		TradeID = string.Empty;
		Symbol = string.Empty;
		OrderType = string.Empty;
	}
	#endregion
}

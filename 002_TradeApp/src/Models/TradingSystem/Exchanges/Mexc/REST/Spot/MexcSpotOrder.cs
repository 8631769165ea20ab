/*
 * Holds one MEXC spot order read from JSON, with each property mapped to a field by its DataMember
 * name and most numeric, enum and time values read through SpanJson custom converters. Equals,
 * GetHashCode, PrintMembers and the copy constructor behind Clone all go over the same twelve
 * properties, so a new property must be added to each of them. The public constructor sets Symbol
 * and OrderId to empty strings, so neither is null before deserialization fills them.
 */
using System;
using System.Collections.Generic;
using TradeApp.Models.TradingSystem.Exchanges.Mexc.Enums;
using Braroro.JSON;
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Spot
{
	internal sealed class MexcSpotOrder : IEquatable<MexcSpotOrder>
	{
		/// <summary>
		/// Equality needs a matching type as well as matching properties; the class is sealed, so
		/// this is always MexcSpotOrder.
		/// </summary>
		private Type EqualityContract => typeof(MexcSpotOrder);

		[DataMember(Name = "symbol")] [JsonCustomSerializer(typeof(SpanStringPoolConverter))] public string Symbol { get; set; }
		[DataMember(Name = "orderId")] public string OrderId { get; set; }
		[DataMember(Name = "price")] [JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal Price { get; set; }
		[DataMember(Name = "origQty")] [JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal Quantity { get; set; }
		[DataMember(Name = "executedQty")] [JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal QuantityFilled { get; set; }
		/// <summary>
		/// Side has no converter attribute, unlike OrderType and Status, so the serializer's
		/// default enum handling reads it.
		/// </summary>
		[DataMember(Name = "side")] public MexcOrderSide Side { get; set; }
		[DataMember(Name = "type")] [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<MexcOrderType>))] public MexcOrderType OrderType { get; set; }
		[DataMember(Name = "status")] [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<MexcOrderStatus>))] public MexcOrderStatus Status { get; set; }
		/// <summary>
		/// transactTime arrives as a number and becomes a DateTime; updateTime and stopPrice go
		/// through nullable converters, so either one can stay null.
		/// </summary>
		[DataMember(Name = "transactTime")] [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))] public DateTime Timestamp { get; set; }
		[DataMember(Name = "updateTime")] [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))] public DateTime? UpdateTime { get; set; }
		[DataMember(Name = "clientOrderId")] public string? ClientOrderId { get; set; }
		[DataMember(Name = "stopPrice")] [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))] public decimal? StopPrice { get; set; }

		/// <summary>
		/// Gives text such as "MexcSpotOrder { Symbol = X, ... StopPrice = }"; PrintMembers always
		/// returns true, so a space always comes before the closing brace.
		/// </summary>
		public override string ToString()
		{
			var builder = new System.Text.StringBuilder();
			builder.Append("MexcSpotOrder");
			builder.Append(" { ");
			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}
			builder.Append('}');
			return builder.ToString();
		}

		private bool PrintMembers(System.Text.StringBuilder builder)
		{
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Symbol = ");
			// The cast to object picks the Append(object) overload, which appends nothing when the
			// value is null.
			builder.Append((object?)Symbol);
			builder.Append(", OrderId = ");
			builder.Append((object?)OrderId);
			builder.Append(", Price = ");
			builder.Append(Price.ToString());
			builder.Append(", Quantity = ");
			builder.Append(Quantity.ToString());
			builder.Append(", QuantityFilled = ");
			builder.Append(QuantityFilled.ToString());
			builder.Append(", Side = ");
			builder.Append(Side.ToString());
			builder.Append(", OrderType = ");
			builder.Append(OrderType.ToString());
			builder.Append(", Status = ");
			builder.Append(Status.ToString());
			builder.Append(", Timestamp = ");
			builder.Append(Timestamp.ToString());
			builder.Append(", UpdateTime = ");
			// A null UpdateTime appends nothing, and a null StopPrice gives an empty string from
			// ToString, so a missing value shows as nothing after the equals sign.
			builder.Append(UpdateTime);
			builder.Append(", ClientOrderId = ");
			builder.Append((object?)ClientOrderId);
			builder.Append(", StopPrice = ");
			builder.Append(StopPrice.ToString());
			return true;
		}

		public static bool operator !=(MexcSpotOrder? left, MexcSpotOrder? right)
		{
			return !(left == right);
		}

		public static bool operator ==(MexcSpotOrder? left, MexcSpotOrder? right)
		{
			// A null left side equals only a null right side; otherwise Equals(MexcSpotOrder?)
			// decides, and it returns false for a null right side.
			return left is null ? right is null : left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Starts from the hash of EqualityContract and folds in the twelve properties in
			// declaration order, multiplying by one constant and adding each hash; null strings
			// and null nullable values hash without throwing.
			return (((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Symbol)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(OrderId)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Price)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Quantity)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(QuantityFilled)) * -1521134295 + EqualityComparer<MexcOrderSide>.Default.GetHashCode(Side)) * -1521134295 + EqualityComparer<MexcOrderType>.Default.GetHashCode(OrderType)) * -1521134295 + EqualityComparer<MexcOrderStatus>.Default.GetHashCode(Status)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(Timestamp)) * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(UpdateTime)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(ClientOrderId)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(StopPrice);
		}

		public override bool Equals(object? obj)
		{
			// Anything that is not a MexcSpotOrder, null included, becomes null through the as
			// cast and compares unequal.
			return Equals(obj as MexcSpotOrder);
		}

		public bool Equals(MexcSpotOrder? other)
		{
			// Strings compare by ordinal content, and nullable properties are equal when both are
			// null or both hold equal values.
			return ReferenceEquals(this, other) || (other is not null && (EqualityContract == other.EqualityContract) && EqualityComparer<string?>.Default.Equals(Symbol, other.Symbol) && EqualityComparer<string?>.Default.Equals(OrderId, other.OrderId) && EqualityComparer<decimal>.Default.Equals(Price, other.Price) && EqualityComparer<decimal>.Default.Equals(Quantity, other.Quantity) && EqualityComparer<decimal>.Default.Equals(QuantityFilled, other.QuantityFilled) && EqualityComparer<MexcOrderSide>.Default.Equals(Side, other.Side) && EqualityComparer<MexcOrderType>.Default.Equals(OrderType, other.OrderType) && EqualityComparer<MexcOrderStatus>.Default.Equals(Status, other.Status) && EqualityComparer<DateTime>.Default.Equals(Timestamp, other.Timestamp) && EqualityComparer<DateTime?>.Default.Equals(UpdateTime, other.UpdateTime) && EqualityComparer<string?>.Default.Equals(ClientOrderId, other.ClientOrderId) && EqualityComparer<decimal?>.Default.Equals(StopPrice, other.StopPrice));
		}

		/// <summary>
		/// The copy shares the string references, which cannot change, so a setter called later on
		/// either instance leaves the other unchanged.
		/// </summary>
		public MexcSpotOrder Clone()
		{
			return new MexcSpotOrder(this);
		}

		private MexcSpotOrder(MexcSpotOrder original)
		{
			Symbol = original.Symbol;
			OrderId = original.OrderId;
			Price = original.Price;
			Quantity = original.Quantity;
			QuantityFilled = original.QuantityFilled;
			Side = original.Side;
			OrderType = original.OrderType;
			Status = original.Status;
			Timestamp = original.Timestamp;
			UpdateTime = original.UpdateTime;
			ClientOrderId = original.ClientOrderId;
			StopPrice = original.StopPrice;
		}

		public MexcSpotOrder()
		{
			// ClientOrderId and the nullable values stay null, the numbers start at zero and
			// Timestamp starts at DateTime.MinValue.
			Symbol = string.Empty;
			OrderId = string.Empty;
		}
	}
}

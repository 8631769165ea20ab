/*
 * Holds one futures fill from the user trades REST response, with commission, price and quantity
 * parsed as decimals and the trade time parsed from a long. Equality and hashing cover all seven
 * properties by value. Decimal comparison is numeric, so 1.0 and 1.00 count as equal and hash
 * alike. Clone returns a new instance with every property value copied.
 */
using System;
using System.Text;
using System.Buffers.Text;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Linq;
using SpanJson;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;
using System.Net.Http;
using System.IO.MemoryMappedFiles;
using System.Runtime.Serialization;
using System.Net.Http.Json;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using System.Net.Http.Headers;
using MessagePack;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures
{
	/// <summary />
	internal sealed class AsterUserTrade : IEquatable<AsterUserTrade>
	{
		/// <summary>
		/// Type token mixed into equality and hashing; sealed, so always the same type.
		/// </summary>
		private System.Type EqualityContract
		{
			get { return typeof(AsterUserTrade); }
		}

		/// <summary />
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
		[System.Runtime.Serialization.DataMember(Name = "commission")]
		public decimal Commission { get; set; }

		/// <summary />
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
		[System.Runtime.Serialization.DataMember(Name = "price")]
		public decimal Price { get; set; }

		/// <summary />
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
		[System.Runtime.Serialization.DataMember(Name = "qty")]
		public decimal Qty { get; set; }

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "side")]
		public AsterOrderSide Side { get; set; }

		/// <summary />
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
		[System.Runtime.Serialization.DataMember(Name = "symbol")]
		public string Symbol { get; set; }

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "time")]
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDateTimeFromLongConverter))]
		public System.DateTime DateTime { get; set; }

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "id")]
		public long? TradeId { get; set; }

		/// <summary />
		//Takes properties names from record's properties: Commission, Price, Qty, Side, Symbol, DateTime and TradeId
		public override string ToString()
		{
			// Wraps PrintMembers' output as "AsterUserTrade { ... }".
			var stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("AsterUserTrade");
			stringBuilder.Append(" { ");
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		/// <summary />
		//Takes properties names from record's properties: Commission, Price, Qty, Side, Symbol, DateTime and TradeId
		private bool PrintMembers(System.Text.StringBuilder builder)
		{
			// Throws InsufficientExecutionStackException rather than overflowing when the stack is
			// nearly exhausted.
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Commission = ");
			builder.Append(Commission);
			builder.Append(", Price = ");
			builder.Append(Price);
			builder.Append(", Qty = ");
			builder.Append(Qty);
			builder.Append(", Side = ");
			builder.Append(Side);
			builder.Append(", Symbol = ");
			builder.Append(Symbol);
			builder.Append(", DateTime = ");
			// DateTime is formatted with the current culture, so this text differs between
			// machines and is not a stable format for parsing.
			builder.Append(DateTime);
			builder.Append(", TradeId = ");
			// A null TradeId appends nothing, leaving "TradeId = " at the end of the members.
			builder.Append(TradeId);
			return true;
		}

		/// <summary />
		public static bool operator !=(AsterUserTrade left, AsterUserTrade right)
		{
			return !(left == right);
		}

		/// <summary />
		public static bool operator ==(AsterUserTrade left, AsterUserTrade right)
		{
			// The reference check handles both null; a null left with a non-null right is false.
			return (object)left == right || ((object)left != null && left.Equals(right));
		}

		/// <summary />
		public override int GetHashCode()
		{
			// Folds eight hashes, each multiplying the running total by -1521134295 and adding the
			// next, wrapping on overflow; equal decimals such as 2.5 and 2.50 give the same hash,
			// so they agree with Equals.
			return ((((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(Commission)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(Price)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(Qty)) * -1521134295 + System.Collections.Generic.EqualityComparer<AsterOrderSide>.Default.GetHashCode(Side)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.DateTime>.Default.GetHashCode(DateTime)) * -1521134295 + System.Collections.Generic.EqualityComparer<long?>.Default.GetHashCode(TradeId);
		}

		/// <summary />
		public override bool Equals(object? obj)
		{
			// Objects of other types become null through the cast and compare unequal.
			return Equals(obj as AsterUserTrade);
		}

		/// <summary />
		public bool Equals(AsterUserTrade? other)
		{
			// Every member compares by value, so two trades parsed from the same JSON are equal
			// even as separate instances.
			return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(Commission, other.Commission) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(Price, other.Price) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(Qty, other.Qty) && System.Collections.Generic.EqualityComparer<AsterOrderSide>.Default.Equals(Side, other.Side) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) && System.Collections.Generic.EqualityComparer<System.DateTime>.Default.Equals(DateTime, other.DateTime) && System.Collections.Generic.EqualityComparer<long?>.Default.Equals(TradeId, other.TradeId));
		}

		/// <summary />
		public AsterUserTrade Clone()
		{
			// All members are values or strings, so the copy shares nothing mutable with the
			// source.
			return new AsterUserTrade(this);
		}

		private AsterUserTrade(AsterUserTrade original)
		{
			Commission = original.Commission;
			Price = original.Price;
			Qty = original.Qty;
			Side = original.Side;
			Symbol = original.Symbol;
			DateTime = original.DateTime;
			TradeId = original.TradeId;
		}

		public AsterUserTrade()
		{
			// Only Symbol needs a starting value; the decimals default to 0, Side to its default,
			// DateTime to its minimum and TradeId to null.
			Symbol = string.Empty;
		}
	}
}

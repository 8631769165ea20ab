/*
 * Describes one futures symbol's exchange metadata as read from REST JSON. Status and ContractType
 * are parsed from strings by enum converters, and the onboard time is parsed from a long into a
 * nullable DateTime. Symbol name and asset names go through a pooled-string converter. Equality
 * and hashing cover all eight properties, but the TimeInForce and Filters arrays compare by
 * reference. Clone copies the property values into a new instance that shares those arrays.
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
	internal sealed class AsterFuturesSymbol : IEquatable<AsterFuturesSymbol>
	{
		/// <summary>
		/// Type token mixed into equality and hashing; the class is sealed, so it never differs
		/// between instances.
		/// </summary>
		private System.Type EqualityContract
		{
			get { return typeof(AsterFuturesSymbol); }
		}

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "status")]
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanEnumFromStringConverter<AsterSymbolStatus>))]
		public AsterSymbolStatus Status { get; set; }

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "onboardDate")]
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableDateTimeFromLongConverter))]
		public System.DateTime? ListingTime { get; set; }

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "baseAsset")]
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
		public string BaseAsset { get; set; }

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "quoteAsset")]
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
		public string QuoteAsset { get; set; }

		/// <summary />
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
		[System.Runtime.Serialization.DataMember(Name = "symbol")]
		public string Name { get; set; }

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "timeInForce")]
		public AsterTimeInForce[] TimeInForce { get; set; }

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "filters")]
		public AsterFilterModel[] Filters { get; set; }

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "contractType")]
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableEnumFromStringConverter<AsterContractType?>))]
		public AsterContractType? ContractType { get; set; }

		/// <summary />
		//Takes properties names from record's properties: Status, ListingTime, BaseAsset, QuoteAsset, Name, TimeInForce, Filters and ContractType
		public override string ToString()
		{
			// Wraps PrintMembers' output as "AsterFuturesSymbol { ... }".
			var stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("AsterFuturesSymbol");
			stringBuilder.Append(" { ");
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		/// <summary />
		//Takes properties names from record's properties: Status, ListingTime, BaseAsset, QuoteAsset, Name, TimeInForce, Filters and ContractType
		private bool PrintMembers(System.Text.StringBuilder builder)
		{
			// Guards against stack overflow by throwing InsufficientExecutionStackException when
			// little stack remains.
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Status = ");
			builder.Append(Status);
			builder.Append(", ListingTime = ");
			// A null ListingTime boxes to null, and StringBuilder appends nothing for it, leaving
			// "ListingTime = ," in the output.
			builder.Append(ListingTime);
			builder.Append(", BaseAsset = ");
			builder.Append(BaseAsset);
			builder.Append(", QuoteAsset = ");
			builder.Append(QuoteAsset);
			builder.Append(", Name = ");
			builder.Append(Name);
			builder.Append(", TimeInForce = ");
			// Arrays format as their type name, so the time-in-force values and filters are not
			// listed in the text.
			builder.Append(TimeInForce);
			builder.Append(", Filters = ");
			builder.Append(Filters);
			builder.Append(", ContractType = ");
			// A null ContractType appends nothing, the same as ListingTime.
			builder.Append(ContractType);
			return true;
		}

		/// <summary />
		public static bool operator !=(AsterFuturesSymbol left, AsterFuturesSymbol right)
		{
			return !(left == right);
		}

		/// <summary />
		public static bool operator ==(AsterFuturesSymbol left, AsterFuturesSymbol right)
		{
			// Both null gives true through the reference check; only a non-null left reaches
			// Equals.
			return (object)left == right || ((object)left != null && left.Equals(right));
		}

		/// <summary />
		public override int GetHashCode()
		{
			// Nine member hashes are folded in order, each multiplying the running total by
			// -1521134295 with wraparound; the arrays contribute reference hashes, so equal
			// contents in separate arrays usually hash differently.
			return (((((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<AsterSymbolStatus>.Default.GetHashCode(Status)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.GetHashCode(ListingTime)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(BaseAsset)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(QuoteAsset)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Name)) * -1521134295 + System.Collections.Generic.EqualityComparer<AsterTimeInForce[]>.Default.GetHashCode(TimeInForce)) * -1521134295 + System.Collections.Generic.EqualityComparer<AsterFilterModel[]>.Default.GetHashCode(Filters)) * -1521134295 + System.Collections.Generic.EqualityComparer<AsterContractType?>.Default.GetHashCode(ContractType);
		}

		/// <summary />
		public override bool Equals(object? obj)
		{
			// The cast turns objects of other types into null, which the typed overload treats as
			// unequal.
			return Equals(obj as AsterFuturesSymbol);
		}

		/// <summary />
		public bool Equals(AsterFuturesSymbol? other)
		{
			// Strings and enums compare by value, but TimeInForce and Filters compare by array
			// reference; two symbols parsed separately from identical JSON are therefore not
			// equal.
			return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<AsterSymbolStatus>.Default.Equals(Status, other.Status) && System.Collections.Generic.EqualityComparer<System.DateTime?>.Default.Equals(ListingTime, other.ListingTime) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(BaseAsset, other.BaseAsset) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(QuoteAsset, other.QuoteAsset) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(Name, other.Name) && System.Collections.Generic.EqualityComparer<AsterTimeInForce[]>.Default.Equals(TimeInForce, other.TimeInForce) && System.Collections.Generic.EqualityComparer<AsterFilterModel[]>.Default.Equals(Filters, other.Filters) && System.Collections.Generic.EqualityComparer<AsterContractType?>.Default.Equals(ContractType, other.ContractType));
		}

		/// <summary />
		public AsterFuturesSymbol Clone()
		{
			// Shallow copy: the clone shares the TimeInForce and Filters arrays with the source.
			return new AsterFuturesSymbol(this);
		}

		private AsterFuturesSymbol(AsterFuturesSymbol original)
		{
			Status = original.Status;
			ListingTime = original.ListingTime;
			BaseAsset = original.BaseAsset;
			QuoteAsset = original.QuoteAsset;
			Name = original.Name;
			// Array references are copied, so writing into an element is visible through both
			// instances.
			TimeInForce = original.TimeInForce;
			Filters = original.Filters;
			ContractType = original.ContractType;
		}

		/// <summary>
		/// Status keeps its default and ListingTime and ContractType stay null; only the strings
		/// and arrays get non-null starting values.
		/// </summary>
		public AsterFuturesSymbol()
		{
			BaseAsset = string.Empty;
			QuoteAsset = string.Empty;
			Name = string.Empty;
			// Array.Empty returns a shared instance, so default instances hold the same empty
			// arrays.
			TimeInForce = System.Array.Empty<AsterTimeInForce>();
			Filters = System.Array.Empty<AsterFilterModel>();
		}
	}
}

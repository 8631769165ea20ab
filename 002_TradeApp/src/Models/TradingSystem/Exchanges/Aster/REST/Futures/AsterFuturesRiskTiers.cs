/*
 * Holds one futures symbol's bracket list as read from REST JSON ("symbol", "brackets"), with
 * value equality, formatting and copying written out by hand. Equality and hashing combine a type
 * token, the symbol string and the Brackets list. The default comparer compares List instances by
 * reference, so two objects with equal but separate bracket lists are not equal. Clone makes a
 * shallow copy that shares the same list.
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
	internal sealed class AsterFuturesRiskTiers : IEquatable<AsterFuturesRiskTiers>
	{
		/// <summary>
		/// Type token included in both Equals and GetHashCode; the class is sealed, so this is
		/// always the same type.
		/// </summary>
		private System.Type EqualityContract
		{
			get { return typeof(AsterFuturesRiskTiers); }
		}

		/// <summary />
		[SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
		[System.Runtime.Serialization.DataMember(Name = "symbol")]
		public string Symbol { get; set; }

		/// <summary />
		[System.Runtime.Serialization.DataMember(Name = "brackets")]
		public System.Collections.Generic.List<AsterFuturesRiskTier> Brackets { get; set; }

		/// <summary />
		//Takes properties names from record's properties: Symbol and Brackets
		public override string ToString()
		{
			// Produces text like "AsterFuturesRiskTiers { Symbol = X, Brackets = ... }".
			var stringBuilder = new System.Text.StringBuilder();
			stringBuilder.Append("AsterFuturesRiskTiers");
			stringBuilder.Append(" { ");
			// PrintMembers always returns true, so the space before the closing brace is always
			// added.
			if (PrintMembers(stringBuilder))
			{
				stringBuilder.Append(' ');
			}
			stringBuilder.Append('}');
			return stringBuilder.ToString();
		}

		/// <summary />
		//Takes properties names from record's properties: Symbol and Brackets
		private bool PrintMembers(System.Text.StringBuilder builder)
		{
			// Throws InsufficientExecutionStackException when the stack is nearly exhausted
			// instead of overflowing during nested formatting.
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("Symbol = ");
			builder.Append(Symbol);
			builder.Append(", Brackets = ");
			// List<T>.ToString returns the type name, so the brackets' contents are not printed.
			builder.Append(Brackets);
			return true;
		}

		/// <summary />
		public static bool operator !=(AsterFuturesRiskTiers left, AsterFuturesRiskTiers right)
		{
			return !(left == right);
		}

		/// <summary />
		public static bool operator ==(AsterFuturesRiskTiers left, AsterFuturesRiskTiers right)
		{
			// The reference check covers both sides being null; a null left with a non-null right
			// gives false without calling Equals.
			return (object)left == right || ((object)left != null && left.Equals(right));
		}

		/// <summary />
		public override int GetHashCode()
		{
			// Each step multiplies the running hash by -1521134295 and adds the next member's
			// hash, wrapping on overflow; a null Symbol hashes as 0, and Brackets hashes by list
			// reference.
			return (System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<AsterFuturesRiskTier>>.Default.GetHashCode(Brackets);
		}

		/// <summary />
		public override bool Equals(object? obj)
		{
			// A non-matching or null object becomes null through the cast, and the typed Equals
			// then returns false.
			return Equals(obj as AsterFuturesRiskTiers);
		}

		/// <summary />
		public bool Equals(AsterFuturesRiskTiers? other)
		{
			// Symbol is compared by string value and Brackets by reference, matching how
			// GetHashCode treats them.
			return (object)this == other || ((object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) && System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<AsterFuturesRiskTier>>.Default.Equals(Brackets, other.Brackets));
		}

		/// <summary />
		public AsterFuturesRiskTiers Clone()
		{
			// Shallow copy: the clone and the source share one Brackets list, so changes to its
			// items show in both.
			return new AsterFuturesRiskTiers(this);
		}

		private AsterFuturesRiskTiers(AsterFuturesRiskTiers original)
		{
			Symbol = original.Symbol;
			// The list reference is copied, not the list.
			Brackets = original.Brackets;
		}

		public AsterFuturesRiskTiers()
		{
			// Starts non-null so an instance that is never filled by deserialization still formats
			// and compares without null members.
			Symbol = string.Empty;
			Brackets = new System.Collections.Generic.List<AsterFuturesRiskTier>();
		}
	}
}

/*
 * Holds four optional byte values read from the JSON keys LONG, SHORT, BOTH and HEDGE, and gives
 * the type value semantics. Equality and hashing compare all four values plus the fixed class
 * type, ToString prints them in a fixed order, and Clone copies them through a private copy
 * constructor. A new instance starts with all four values null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures
{
	internal sealed class BinanceAdlRankValues : IEquatable<BinanceAdlRankValues>
	{
		/// <summary>
		/// Mixed into hashing and equality; because the class is sealed it always yields the same
		/// Type, so it never makes two instances unequal.
		/// </summary>
		private Type _actualType { get { return typeof( BinanceAdlRankValues ); } }
		
		[DataMember( Name = "LONG" )]
		public byte? Long
		{
			get;
			set;
		}

		[DataMember( Name = "SHORT" )]
		public byte? Short
		{
			get;
			set;
		}

		[DataMember( Name = "BOTH" )]
		public byte? Both
		{
			get;
			set;
		}

		[DataMember( Name = "HEDGE" )]
		public byte? Hedge
		{
			get;
			set;
		}

		public BinanceAdlRankValues()
		{
		}


		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append( nameof( BinanceAdlRankValues ) );
			sb.Append( " { " );
			// BuildToString always returns true, so a space always precedes the closing brace;
			// with Long = 3 and the rest null the result is "BinanceAdlRankValues { Long = 3,
			// Short = , Both = , Hedge =  }", since a null byte? prints as an empty string.
			if( BuildToString( sb ) )
				sb.Append( ' ' );
			sb.Append( '}' );
			return sb.ToString();
		}

		private bool BuildToString( StringBuilder sb )
		{
			// Throws InsufficientExecutionStackException when the stack is nearly exhausted,
			// instead of overflowing it.
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			sb.Append( "Long = " );
			sb.Append( this.Long.ToString() );
			sb.Append( ", Short = " );
			sb.Append( this.Short.ToString() );
			sb.Append( ", Both = " );
			sb.Append( this.Both.ToString() );
			sb.Append( ", Hedge = " );
			sb.Append( this.Hedge.ToString() );
			return true;
		}

		public static bool operator != ( BinanceAdlRankValues left, BinanceAdlRankValues right )
		{
			return !( left == right );
		}

		public static bool operator == ( BinanceAdlRankValues left, BinanceAdlRankValues right )
		{
			// The reference check covers both-null and same-instance; a null left with a non-null
			// right yields false, otherwise the typed Equals decides.
			return ( object ) left == ( object ) right || ( ( ( object ) left != null ) && left.Equals( right ) );
		}

		public override int GetHashCode()
		{
			// Multiplies the running hash by a fixed constant and adds the next field's hash, in
			// declaration order; int overflow wraps in an unchecked context.
			return ( ( ( ( EqualityComparer<Type>.Default.GetHashCode( this._actualType ) * -1521134295 + EqualityComparer<byte?>.Default.GetHashCode( this.Long ) ) * -1521134295 + EqualityComparer<byte?>.Default.GetHashCode( this.Short ) ) * -1521134295 + EqualityComparer<byte?>.Default.GetHashCode( this.Both ) ) * -1521134295 + EqualityComparer<byte?>.Default.GetHashCode( this.Hedge ) );
		}
		public override bool Equals( object obj )
		{
			return this.Equals( obj as BinanceAdlRankValues );
		}
		public bool Equals( BinanceAdlRankValues other )
		{
			return ( object ) this == ( object ) other || null != ( object ) other
				&& this._actualType == other._actualType
							&& EqualityComparer<byte?>.Default.Equals( this.Long, other.Long )
							&& EqualityComparer<byte?>.Default.Equals( this.Short, other.Short )
							&& EqualityComparer<byte?>.Default.Equals( this.Both, other.Both )
							&& EqualityComparer<byte?>.Default.Equals( this.Hedge, other.Hedge );
		}

		public BinanceAdlRankValues Clone()
		{
			return new BinanceAdlRankValues( this );
		}

		/// <summary>
		/// All four values are nullable bytes, so the copy shares no state with the original.
		/// </summary>
		private BinanceAdlRankValues( BinanceAdlRankValues original )
		{
			this.Long = original.Long;
			this.Short = original.Short;
			this.Both = original.Both;
			this.Hedge = original.Hedge;
		}
	}
}
